/*
 * Each test starts HikvisionSdkHost.dll with dotnet, writes one JSON request to its stdin, and
 * checks the exit code, the JSON object on stdout and, for downloads, progress lines on stderr.
 * The environment points the host at the SDK libraries built under stubs/build and at a temporary
 * NVR folder. That folder's device.conf and channels/34 files decide what the SDK reports, so
 * every expected value traces back to MakeNvr. Root is found once from the solution file and is
 * shared with EdgeServiceTests.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

// HikvisionSdkHost run as its callers run it: one JSON request on stdin, one JSON answer on stdout,
// against the stand-in SDK and an NVR folder that each test makes (stubs/, built by `make -C stubs`).
public class SdkHostTests
{
    /// <summary>
    /// Static fields initialize in textual order, so Root is set before Stubs uses it.
    /// </summary>
    internal static readonly string Root = FindRoot();
    private static readonly string Stubs = Path.Combine(Root, "stubs", "build");
    private static readonly byte[] Picture = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9];
    /// <summary>
    /// A one-minute window at -06:00 from 10:00:30 to 10:01:30, covering the second half of the
    /// first recording and the first half of the second.
    /// </summary>
    private const string Window = "\"start\":\"2026-12-10T10:00:30-06:00\",\"end\":\"2026-12-10T10:01:30-06:00\"";

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ObnofenOpsTrace.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    // An NVR whose digital slots start at 33; channel 34 has two one-minute recordings and a picture.
    private static string MakeNvr(params string[] slots)
    {
        // Slot lines map in order to channels 33, 34, 35 and 36, so the default list puts 退件开箱视频
        // on 34 and the bare 0 0 entry on 35.
        if (slots.Length == 0)
            slots = ["1 1 大门入口", "2 1 退件开箱视频", "0 0", "3 0 月台"];
        var dir = Directory.CreateTempSubdirectory("nvr-").FullName;
        File.WriteAllLines(Path.Combine(dir, "device.conf"),
            ["address 127.0.0.1", "port 8000", "user obnofen_opstrace pass-1", "name 测试NVR", "serial DS-TEST-SERIAL-0042",
             "version 4.71", "build 00230815", "recycle 1", "disks 3", "analog 0", "start-digital 33",
             .. slots.Select(slot => "slot " + slot)]);
        var channel = Directory.CreateDirectory(Path.Combine(dir, "channels", "34")).FullName;
        File.WriteAllBytes(Path.Combine(channel, "picture.jpg"), Picture);
        // Each file holds 60 characters for its one minute, one per second: the first has 30 a
        // then 30 b, the second 30 c then 30 d.
        File.WriteAllText(Path.Combine(channel, "20261210100000-20261210100100.mp4"), new string('a', 30) + new string('b', 30));
        File.WriteAllText(Path.Combine(channel, "20261210100100-20261210100200.mp4"), new string('c', 30) + new string('d', 30));
        return dir;
    }

    private static (int Exit, JsonObject Json, string Stderr) Host(string request, string? nvr = null,
        params (string Name, string Value)[] settings)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HikvisionSdkHost.dll"));
        // Inherited HIKVISION_ variables are removed so a developer's settings cannot change the
        // result; ToList copies the keys first because removing entries during enumeration would
        // throw.
        foreach (var name in psi.Environment.Keys.Where(key => key.StartsWith("HIKVISION_")).ToList())
            psi.Environment.Remove(name);
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "lib");
        psi.Environment["HIKVISION_SDK_PATH"] = Path.Combine(Stubs, "sdk");
        psi.Environment["HIKVISION_STUB_NVR_DIR"] = nvr ?? MakeNvr();
        psi.Environment["HIKVISION_NVR_HOST"] = "127.0.0.1";
        psi.Environment["HIKVISION_NVR_PASSWORD"] = "pass-1";
        psi.Environment["HIKVISION_SDK_LOG_DIR"] = Directory.CreateTempSubdirectory("sdk-logs-").FullName;
        // Applied last, so a test setting overrides the defaults above; an empty value sets the
        // variable to empty rather than removing it.
        foreach (var (name, value) in settings)
            psi.Environment[name] = value;
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(request);
        process.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // block the host before it exits.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonNode.Parse(stdout)!.AsObject(), stderr.Result);
    }

    [Fact]
    public void SdkProbeWithoutSdkReportsWhatIsMissing()
    {
        var empty = Directory.CreateTempSubdirectory("no-sdk-").FullName;
        var (_, json, _) = Host("{\"cmd\":\"sdk-probe\"}", settings: ("HIKVISION_SDK_PATH", empty));
        Assert.False((bool)json["ok"]!);
        Assert.Equal("SDK_DLL_MISSING", (string?)json["errorCode"]);
        // An empty SDK folder makes the probe fail with SDK_DLL_MISSING and list that folder among
        // the roots it searched.
        Assert.Contains(empty, json["searchedRoots"]!.AsArray().Select(root => (string?)root));
    }

    [Fact]
    public void RefusalsBeforeTheSdkLoads()
    {
        (string Request, string Code, (string, string)[] Settings)[] cases =
        [
            ("[1]", "JSON_INVALID", []),
            ("{\"cmd\":\"run\"", "JSON_INVALID", []),
            ("{\"cmd\":\"device-info\"}", "ADMIN_FORBIDDEN", [("HIKVISION_NVR_USERNAME", "Admin")]),
            ("{\"cmd\":\"device-info\"}", "CREDENTIALS_MISSING", [("HIKVISION_NVR_PASSWORD", "")]),
            ("{\"cmd\":\"device-info\"}", "CAMERA_DIRECT_FORBIDDEN", [("HIKVISION_NVR_HOST", "192.168.2.6")]),
        ];
        // Each case must exit with 2 and its own code: a non-object request, truncated JSON, the
        // Admin user name, an empty password, and a host refused as a camera.
        foreach (var (request, code, settings) in cases)
        {
            var (exit, json, _) = Host(request, settings: settings);
            Assert.Equal((2, code), (exit, (string?)json["errorCode"]));
        }
    }

    [Fact]
    public void SdkProbeLoadsTheSdk()
    {
        var (exit, json, _) = Host("{\"cmd\":\"sdk-probe\"}");
        Assert.Equal(0, exit);
        Assert.True((bool)json["initOk"]!);
        Assert.Empty(json["missing"]!.AsArray());
    }

    [Fact]
    public void DeviceInfoReportsTheNvr()
    {
        var (_, json, _) = Host("{\"cmd\":\"device-info\"}");
        // Each value comes from device.conf: four slot lines, start-digital 33, disks 3, the last
        // four serial characters, V plus version and build joined by a dot, and recycle 1.
        Assert.Equal(4, (int)json["digitalChannelCount"]!);
        Assert.Equal(33, (int)json["startDChanLogin"]!);
        Assert.Equal(3, (int)json["diskCount"]!);
        Assert.Equal("0042", (string?)json["serialSuffix"]);
        Assert.Equal("测试NVR", (string?)json["deviceName"]);
        Assert.Equal("V4.71.00230815", (string?)json["firmware"]);
        Assert.Equal(1, (int)json["recycleRecord"]!);
    }

    [Fact]
    public void TimeIsTheNvrClockInItsZone()
    {
        var (_, json, _) = Host("{\"cmd\":\"time\"}");
        var nvr = DateTimeOffset.Parse((string)json["nvrTime"]!);
        Assert.Equal(TimeSpan.FromHours(-6), nvr.Offset);
        // The NVR time must carry the -06:00 offset and differ from the host's UTC reading by at
        // most 3 seconds.
        Assert.InRange((nvr - DateTimeOffset.Parse((string)json["hostUtc"]!)).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void ChannelsResolveByNameThenBySingleConfiguredSlot()
    {
        var (_, byName, _) = Host("{\"cmd\":\"channels\"}");
        // The default NVR resolves channel 34 by name with full permission; slot 2 shows the bare
        // 0 0 entry as channel 35, offline, unconfigured and unnamed.
        Assert.Equal((34, "name", false), ((int)byName["sdkChannel"]!, (string?)byName["match"], (bool)byName["permissionLimited"]!));
        var slots = byName["channels"]!.AsArray();
        Assert.Equal((35, false, false, null), ((int)slots[2]!["sdkChannel"]!, (bool)slots[2]!["online"]!,
            (bool)slots[2]!["configured"]!, (string?)slots[2]!["name"]));
        Assert.Equal("月台", (string?)slots[3]!["name"]);

        var (_, single, _) = Host("{\"cmd\":\"channels\"}", MakeNvr("0 0", "7 1 收货区"));
        // With a single named slot, at 34, the host picks it as single-authorized and marks
        // permission as limited.
        Assert.Equal((34, "single-authorized", true), ((int)single["sdkChannel"]!, (string?)single["match"], (bool)single["permissionLimited"]!));

        var (_, none, _) = Host("{\"cmd\":\"channels\"}", MakeNvr("1 1 大门入口", "2 1 收货区"));
        // Two named slots, neither chosen by name, leave no channel to pick, and preview and run
        // refuse with exit 2 for the same reason.
        Assert.Equal("CHANNEL_MAP_UNKNOWN", (string?)none["errorCode"]);
        foreach (var cmd in new[] { "preview", "run" })
        {
            var (exit, refused, _) = Host("{\"cmd\":\"" + cmd + "\"}", MakeNvr("1 1 大门入口", "2 1 收货区"));
            Assert.Equal((2, "CHANNEL_MAP_UNKNOWN"), (exit, (string?)refused["errorCode"]));
        }
    }

    [Fact]
    public void PreviewReceivesTheLiveStream()
    {
        var (_, json, _) = Host("{\"cmd\":\"preview\"}");
        Assert.True((bool)json["previewStarted"]!);
        Assert.True((long)json["bytesReceived"]! > 0);
    }

    [Fact]
    public void SnapshotReturnsTheChannelsPicture()
    {
        var (_, json, _) = Host("{\"cmd\":\"snapshot\"}");
        // The JPEG must come back byte for byte through base64, with its 10-byte length.
        Assert.Equal(Picture, Convert.FromBase64String((string)json["jpegBase64"]!));
        Assert.Equal(Picture.Length, (int)json["bytes"]!);
    }

    [Fact]
    public void SearchFindsTheRecordingsInTheWindowOnly()
    {
        var (_, json, _) = Host("{\"cmd\":\"search\"," + Window + "}");
        Assert.True((bool)json["found"]!);
        // Only the two recordings overlapping the window come back, with start times at the NVR's
        // -06:00 offset.
        Assert.Equal(["2026-12-10T10:00:00-06:00", "2026-12-10T10:01:00-06:00"],
            json["segments"]!.AsArray().Select(segment => (string)segment!["start"]!));

        // 16:10Z to 16:20Z is 10:10 to 10:20 at -06:00, after both recordings, so nothing is found
        // and the index is reported as pending.
        var (_, empty, _) = Host("{\"cmd\":\"search\",\"start\":\"2026-12-10T16:10:00Z\",\"end\":\"2026-12-10T16:20:00Z\"}");
        Assert.Equal((false, true), ((bool)empty["found"]!, (bool)empty["indexPending"]!));
        Assert.Empty(empty["segments"]!.AsArray());
    }

    [Fact]
    public void DownloadWritesTheWindowsBytes()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("download-").FullName, "clip.mp4");
        var (_, json, stderr) = Host("{\"cmd\":\"download\"," + Window + ",\"outputPath\":\"" + output + "\"}");
        // At one character per second, the window skips the first 30 seconds of the first file and
        // stops 30 seconds into the second, giving 30 b then 30 c, or 60 bytes.
        Assert.Equal(new string('b', 30) + new string('c', 30), File.ReadAllText(output));
        Assert.Equal(60, (long)json["fileSize"]!);
        Assert.Contains("PROGRESS 100", stderr);
    }

    [Fact]
    public void RunDoesTheWholeFlow()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("run-").FullName, "h2.mp4");
        // A single run request returns the channels, preview, search and download results, each
        // nested under its own key.
        var (exit, json, _) = Host("{\"cmd\":\"run\"," + Window + ",\"outputPath\":\"" + output + "\"}");
        Assert.Equal(0, exit);
        Assert.Equal(34, (int)json["channels"]!["sdkChannel"]!);
        Assert.True((bool)json["preview"]!["previewStarted"]!);
        Assert.Equal(2, json["search"]!["segments"]!.AsArray().Count);
        Assert.Equal(60, (long)json["download"]!["fileSize"]!);
    }

    [Fact]
    public void NvrRefusalsComeBackAsErrors()
    {
        var (exit, wrong, _) = Host("{\"cmd\":\"device-info\"}", settings: ("HIKVISION_NVR_PASSWORD", "wrong"));
        // A wrong password comes back as NET_DVR_ERROR, carrying the SDK's error number and its
        // name.
        Assert.Equal((2, "NET_DVR_ERROR", 1u, "NET_DVR_PASSWORD_ERROR"),
            (exit, (string?)wrong["errorCode"], (uint)wrong["sdkError"]!, (string?)wrong["sdkErrorMeaning"]));

        var (_, unknown, _) = Host("{\"cmd\":\"reboot\"}");
        Assert.Equal("CMD_UNKNOWN", (string?)unknown["errorCode"]);
    }
}
