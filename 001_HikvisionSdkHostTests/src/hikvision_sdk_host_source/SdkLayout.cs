using System;
using System.Collections.Generic;
using System.IO;

namespace HikvisionSdkHost;

// Discovery of the official HikVision SDK runtime directory (HcNetSDKCom lives in a subfolder
// of the shipped LibDir, not a sibling of the install tree root).

internal sealed record SdkLayoutResult(
    string? LibDir,
    string? HcnetSdk,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> SearchedRoots);

/// <summary>
/// Picks the directory holding HCNetSDK.dll whose neighbouring SDK files are most complete, and
/// lists every required file still missing from it.
/// </summary>
internal static class SdkLayout
{
    public static readonly string[] RequiredBeside =
    {
        "HCNetSDK.dll", "HCCore.dll", "hpr.dll", "hlog.dll"
    };

    public static readonly string[] RequiredCom =
    {
        "HCPreview.dll", "HCPlayBack.dll", "HCGeneralCfgMgr.dll", "HCAlarm.dll",
        "HCDisplay.dll", "HCCoreDevCfg.dll", "StreamTransClient.dll", "SystemTransform.dll"
    };

    public static SdkLayoutResult Resolve(string? configuredRoot)
    {
        var roots = new List<string>();
        // Roots are trimmed, blanks dropped and duplicates compared case-insensitively, so each
        // root is searched once in the order added.
        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var trimmed = value.Trim();
            if (!roots.Exists(item => string.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase)))
                roots.Add(trimmed);
        }

        Add(configuredRoot);
        Add(Session.Env("HIKVISION_SDK_PATH"));
        // Default install location.
        Add(@"C:\HikvisionSDK");

        var searched = new List<string>();
        var bestScore = -1;
        string? bestLib = null;
        string? bestHcnetSdk = null;

        foreach (var root in roots)
        {
            searched.Add(root);
            if (!Directory.Exists(root)) continue;

            // Skip the copies bundled with the client demo.
            foreach (var candidate in SafeEnumerate(root, "HCNetSDK.dll"))
            {
                if (candidate.Contains($"{Path.DirectorySeparatorChar}ClientDemoDll{Path.DirectorySeparatorChar}",
                        StringComparison.OrdinalIgnoreCase)) continue;
                var dir = Path.GetDirectoryName(candidate);
                if (string.IsNullOrEmpty(dir)) continue;

                var score = Score(dir);
                // Strictly greater, so on a tie the first candidate found keeps the win, which
                // favours earlier roots.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestLib = dir;
                    bestHcnetSdk = candidate;
                }
            }
        }

        var missing = new List<string>();
        // With no candidate at all, the expected lib\HCNetSDK.dll under each root is reported, so
        // Missing is never empty here.
        if (bestLib is null || bestHcnetSdk is null)
        {
            foreach (var root in roots)
                missing.Add(Path.Combine(root, "lib", "HCNetSDK.dll"));
            return new SdkLayoutResult(null, null, missing, searched);
        }

        foreach (var name in RequiredBeside)
        {
            var full = Path.Combine(bestLib, name);
            if (!File.Exists(full)) missing.Add(full);
        }

        var com = Path.Combine(bestLib, "HCNetSDKCom");
        foreach (var name in RequiredCom)
        {
            var full = Path.Combine(com, name);
            if (!File.Exists(full)) missing.Add(full);
        }

        return new SdkLayoutResult(bestLib, bestHcnetSdk, missing, searched);
    }

    /// <summary>
    /// Each required beside-file weighs 2 and each HCNetSDKCom file 1, for a maximum of 4*2 + 8 =
    /// 16.
    /// </summary>
    private static int Score(string libDir)
    {
        var score = 0;
        foreach (var name in RequiredBeside)
            if (File.Exists(Path.Combine(libDir, name))) score += 2;
        foreach (var name in RequiredCom)
            if (File.Exists(Path.Combine(libDir, "HCNetSDKCom", name))) score++;
        return score;
    }

    /// <summary>
    /// Iterative depth-first walk. A directory that cannot be listed adds nothing but does not stop
    /// the walk.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string root, string pattern)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files = Array.Empty<string>();
            string[] children = Array.Empty<string>();
            try { files = Directory.GetFiles(dir, pattern); } catch { /* access denied / path too long */ }
            try { children = Directory.GetDirectories(dir); } catch { /* access denied / path too long */ }
            foreach (var file in files) yield return file;
            foreach (var child in children) pending.Push(child);
        }
    }
}
