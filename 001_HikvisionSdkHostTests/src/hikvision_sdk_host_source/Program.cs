/*
 * Runs one host request: it builds a JSON request from the first argument plus optional stdin
 * JSON, dispatches it through Session.Run, and writes one JSON object to stdout. A HostException
 * becomes a JSON error object with exit code 2. "sdk-probe" runs without a device session; every
 * other command opens an NvrSession, disposed when Run returns. Channel name, display channel and
 * SDK channel come from the request first, then environment variables, then built-in defaults.
 * SdkProbe checks that the SDK libraries resolve and that NET_DVR_Init succeeds, then cleans up.
 */
using System;
using System.Linq;
using System.Text;
using HikvisionSdkHost;

internal class Program
{
    private static void Main(string[] args)
    {
        // Registers code-page encodings so Encoding.GetEncoding can supply legacy encodings;
        // UTF8Encoding(false) keeps a byte-order mark out of the console streams, so stdout stays
        // parseable JSON.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);

        try
        {
            var request = ReadRequest(args);
            var json = Session.Run(request);
            Console.Out.WriteLine(json.ToJsonString());
        }
        catch (HostException ex)
        {
            // Only HostException is caught here; any other exception escapes with the runtime's
            // default handling instead of a JSON reply.
            Console.Out.WriteLine(ex.ToJson().ToJsonString());
            Environment.ExitCode = 2;
        }
    }

    internal static System.Text.Json.Nodes.JsonObject ReadRequest(string[] args)
    {
        // The argument is only a default: a "cmd" key in stdin JSON overrides it, e.g. args
        // ["time"] with stdin {"cmd":"channels"} runs "channels".
        var fallbackCmd = args.Length > 0 ? args[0] : "run";
        var request = new System.Text.Json.Nodes.JsonObject { ["cmd"] = fallbackCmd };
        if (Console.IsInputRedirected)
        {
            var text = Console.In.ReadToEnd();
            if (!string.IsNullOrWhiteSpace(text))
            {
                System.Text.Json.Nodes.JsonObject? parsed;
                try
                {
                    // Valid JSON that is not an object, such as an array or a number, also becomes
                    // null through the as-cast, so both cases raise JSON_INVALID.
                    parsed = System.Text.Json.Nodes.JsonNode.Parse(text) as System.Text.Json.Nodes.JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                    parsed = null;
                }
                if (parsed == null)
                    throw new HostException("JSON_INVALID", "stdin is not a JSON object.");
                foreach (var kv in parsed)
                    request[kv.Key] = kv.Value?.DeepClone();
            }
        }

        // Restores the fallback when stdin set "cmd" to JSON null.
        request["cmd"] ??= fallbackCmd;
        return request;
    }
}

internal static class Session
{
    public static System.Text.Json.Nodes.JsonObject Run(System.Text.Json.Nodes.JsonObject request)
    {
        // GetValue<string> throws if "cmd" is present but not a JSON string, e.g. a number.
        var cmd = request["cmd"]?.GetValue<string>() ?? "run";
        if (cmd == "sdk-probe")
            return SdkProbe();

        // Since sdk-probe returned above, only device commands open a session; using disposes it
        // after the switch result is built.
        using var nvr = NvrSession.Open();
        return cmd switch
        {
            "login" or "device-info" => nvr.DeviceInfoJson(),
            "time" => nvr.TimeJson(),
            "channels" => nvr.ChannelsJson(TargetName(request), DisplayChannel(request)),
            "preview" => nvr.PreviewJson(RequiredSdkChannel(request, nvr, TargetName(request), DisplayChannel(request))),
            "snapshot" => nvr.SnapshotJson(RequiredSdkChannel(request, nvr, TargetName(request), DisplayChannel(request))),
            "search" => nvr.SearchJson(RequiredSdkChannel(request, nvr, TargetName(request), DisplayChannel(request)), request),
            "download" => nvr.DownloadJson(RequiredSdkChannel(request, nvr, TargetName(request), DisplayChannel(request)), request),
            "run" => nvr.RunH2(request),
            _ => throw new HostException("CMD_UNKNOWN", $"Unsupported cmd '{cmd}'.")
        };
    }

    private static string TargetName(System.Text.Json.Nodes.JsonObject request) =>
        request["targetName"]?.GetValue<string>() ?? Env("HIKVISION_NVR_CHANNEL_NAME") ?? "退件开箱视频";

    private static string DisplayChannel(System.Text.Json.Nodes.JsonObject request) =>
        request["displayChannel"]?.GetValue<string>() ?? Env("HIKVISION_NVR_CHANNEL") ?? "D9";

    private static int RequiredSdkChannel(System.Text.Json.Nodes.JsonObject request, NvrSession nvr, string targetName, string displayChannel)
    {
        // A positive integer sdkChannel skips name resolution; zero, negative or non-integer
        // values fall through to ResolveSdkChannel.
        if (request["sdkChannel"] is System.Text.Json.Nodes.JsonValue jv &&
            jv.TryGetValue<int>(out var sdk) && sdk > 0)
            return sdk;
        var resolved = nvr.ResolveSdkChannel(targetName, displayChannel);
        // The display channel label is never parsed into a number, so without a positive resolved
        // id the request fails.
        if (resolved.SdkChannel <= 0)
            throw new HostException(
                "CHANNEL_MAP_UNKNOWN",
                $"Display channel {displayChannel} has no official SDK id from name '{targetName}'. Do not coerce D9 to 9.");
        return resolved.SdkChannel;
    }

    public static string? Env(string name)
    {
        // Blank or whitespace-only variables count as unset so the caller's next default applies.
        var v = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(v))
            return v.Trim();
        return null;
    }

    public static System.Text.Json.Nodes.JsonObject SdkProbe()
    {
        var layout = SdkLayout.Resolve(Env("HIKVISION_SDK_PATH"));
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["ok"] = layout.Missing.Count == 0 && layout.LibDir != null,
            ["libDir"] = layout.LibDir,
            ["hcnetSdk"] = layout.HcnetSdk,
            ["missing"] = new System.Text.Json.Nodes.JsonArray(layout.Missing.Select(item => System.Text.Json.Nodes.JsonValue.Create(item)).ToArray()),
            ["searchedRoots"] = new System.Text.Json.Nodes.JsonArray(layout.SearchedRoots
                .Select(item => System.Text.Json.Nodes.JsonValue.Create(item)).ToArray()),
            ["initOk"] = false,
            ["verified"] = false
        };

        if (layout.Missing.Count > 0 || layout.LibDir == null)
        {
            o["errorCode"] = "SDK_DLL_MISSING";
            o["message"] = "缺少: " + string.Join("; ", layout.Missing);
            return o;
        }

        // The DLL search directory is set before the first NET_DVR call so the native library and
        // its dependencies load from LibDir.
        if (!OfficialBindings.SetDllDirectory(layout.LibDir))
        {
            o["errorCode"] = "SDK_DLL_PATH";
            o["message"] = $"SetDllDirectory failed for {layout.LibDir}";
            return o;
        }

        if (!OfficialBindings.NET_DVR_Init())
        {
            o["errorCode"] = "NET_DVR_Init";
            o["message"] = $"NET_DVR_Init failed after loading {layout.HcnetSdk}";
            // Cleanup runs on both the failure and success paths, so the probe never leaves the
            // SDK initialized.
            OfficialBindings.NET_DVR_Cleanup();
            return o;
        }

        OfficialBindings.NET_DVR_Cleanup();
        o["initOk"] = true;
        o["message"] = "HCNetSDK.dll 及运行依赖已加载";
        return o;
    }
}
