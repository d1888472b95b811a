/*
 * Opens a logged-in session to a network video recorder through the native NET_DVR SDK and turns
 * recorder queries into JSON objects: device details, a channel map, a live-stream probe, a JPEG
 * snapshot, a recording search, a recording download and the recorder clock. Open reads its
 * settings from the environment, points native library loading at the resolved SDK folder,
 * initializes the SDK and logs in, in that order. Every later call passes the user id from that
 * login, and Dispose logs out and releases the SDK. RunH2 chains channel resolution, preview,
 * search and an optional download into one response.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using static HikvisionSdkHost.OfficialBindings;

namespace HikvisionSdkHost;

/// <summary>
/// Each instance owns one SDK login, so it must be disposed to release that login and the SDK
/// initialization made by Open.
/// </summary>
internal sealed class NvrSession : IDisposable
{
    /// <summary>
    /// Login handle from NET_DVR_Login_V40, non-negative once Open succeeds; every SDK query and
    /// Dispose's logout use it.
    /// </summary>
    private readonly int _userId;
    /// <summary>
    /// Device description filled in by the login call; DeviceInfoJson reads its channel, disk and
    /// serial fields without asking the recorder again.
    /// </summary>
    private readonly NET_DVR_DEVICEINFO_V40 _device;
    /// <summary>
    /// Makes a second Dispose call a no-op, so logout and cleanup run at most once.
    /// </summary>
    private bool _disposed;

    private NvrSession(int userId, NET_DVR_DEVICEINFO_V40 device)
    {
        _userId = userId;
        _device = device;
    }

    public static NvrSession Open()
    {
        // Environment values win over the fallbacks; the admin name is refused whatever its letter
        // case.
        var username = Session.Env("HIKVISION_NVR_USERNAME") ?? "obnofen_opstrace";
        if (string.Equals(username, "admin", StringComparison.OrdinalIgnoreCase))
        {
            throw new HostException("ADMIN_FORBIDDEN", "Integration account must not be admin.");
        }

        var password = Environment.GetEnvironmentVariable("HIKVISION_NVR_PASSWORD");
        if (string.IsNullOrEmpty(password))
        {
            throw new HostException("CREDENTIALS_MISSING", "HIKVISION_NVR_PASSWORD is not set (use gitignored .env.local).");
        }

        // One fixed host value is refused outright, so that host can never be the login target.
        var host = Session.Env("HIKVISION_NVR_HOST") ?? "192.168.0.105";
        if (host == "192.168.2.6")
        {
            throw new HostException("CAMERA_DIRECT_FORBIDDEN", "Recordings must come from the NVR, not the camera IP.");
        }

        // A missing or unparsable value, such as "70000", which does not fit a ushort, falls back
        // to port 8000.
        ushort port = ushort.TryParse(Session.Env("HIKVISION_NVR_SDK_PORT"), out var parsedPort) ? parsedPort : (ushort)8000;

        // Resolution must yield both a library folder and an empty missing list; otherwise the
        // message lists every missing item joined by semicolons.
        var resolved = SdkLayout.Resolve(Session.Env("HIKVISION_SDK_PATH"));
        if (resolved.LibDir is null || resolved.Missing.Count > 0)
        {
            throw new HostException("SDK_DLL_MISSING", $"缺少: {string.Join("; ", resolved.Missing)}");
        }

        // The folder is added to the native DLL search path before the first NET_DVR call, so the
        // SDK library and its dependencies load from the resolved folder.
        if (!OfficialBindings.SetDllDirectory(resolved.LibDir))
        {
            throw new HostException("SDK_DLL_PATH", $"SetDllDirectory failed for {resolved.LibDir}.");
        }

        if (!OfficialBindings.NET_DVR_Init())
        {
            throw SdkFail("NET_DVR_Init");
        }

        // The log folder is created first; the trailing separator marks the argument as a
        // directory, and a failed log setup is ignored so it cannot block login.
        var logDir = Session.Env("HIKVISION_SDK_LOG_DIR") ?? Path.Combine("data", "hikvision-h2", "sdk-logs");
        Directory.CreateDirectory(logDir);
        _ = OfficialBindings.NET_DVR_SetLogToFile(3, logDir + Path.DirectorySeparatorChar, true);

        // The byte arrays are sized to the fixed fields of the marshalled struct and start
        // zero-filled, so a shorter copied value stays NUL-terminated; a value longer than its
        // array makes Array.Copy throw.
        var info = new NET_DVR_USER_LOGIN_INFO
        {
            sDeviceAddress = new byte[129],
            sUserName = new byte[64],
            sPassword = new byte[64],
            byRes3 = new byte[119],
            wPort = port,
            bUseAsynLogin = false,
        };
        var ipBytes = Encoding.ASCII.GetBytes(host);
        Array.Copy(ipBytes, info.sDeviceAddress, ipBytes.Length);
        var userBytes = Encoding.ASCII.GetBytes(username);
        Array.Copy(userBytes, info.sUserName, userBytes.Length);
        var passBytes = Encoding.Default.GetBytes(password);
        Array.Copy(passBytes, info.sPassword, passBytes.Length);

        // Nested arrays are pre-sized so the struct can be marshalled by reference and filled by
        // the SDK during login.
        var device = new NET_DVR_DEVICEINFO_V40
        {
            struDeviceV30 = new NET_DVR_DEVICEINFO_V30
            {
                sSerialNumber = new byte[48],
                byRes2 = new byte[9],
            },
            byRes2 = new byte[243],
        };

        var userId = OfficialBindings.NET_DVR_Login_V40(ref info, ref device);
        // The password bytes are wiped as soon as the login call returns, whether it succeeded or
        // not.
        Array.Clear(info.sPassword);
        if (userId < 0)
        {
            // The error code is read before Cleanup runs, so the code reported in the exception
            // belongs to the login call.
            var error = OfficialBindings.NET_DVR_GetLastError();
            // No session object exists yet to Dispose, so the SDK initialization is released here
            // on a failed login.
            _ = OfficialBindings.NET_DVR_Cleanup();
            throw SdkFail("NET_DVR_Login_V40", error);
        }

        return new NvrSession(userId, device);
    }

    /// <summary>
    /// Combines the login-time device struct with an optional device-config read; when that read
    /// fails, the name, firmware and recycle fields are null.
    /// </summary>
    public JsonObject DeviceInfoJson()
    {
        var v30 = _device.struDeviceV30;
        var analog = v30.byChanNum;
        // The digital channel count is split across a low byte and a high byte: byIPChanNum 32
        // with byHighDChanNum 1 gives 32 + 256 = 288.
        var digital = v30.byIPChanNum + (v30.byHighDChanNum * 256);

        var extra = TryReadDeviceCfg();

        // Host and port are read again from the environment with the same defaults as Open, not
        // from the session; a non-numeric port variable makes int.Parse throw here.
        return new JsonObject
        {
            ["ok"] = true,
            ["host"] = Session.Env("HIKVISION_NVR_HOST") ?? "192.168.0.105",
            ["sdkPort"] = int.Parse(Session.Env("HIKVISION_NVR_SDK_PORT") ?? "8000"),
            ["dvrType"] = v30.byDVRType,
            ["devTypeCode"] = v30.wDevType,
            ["startChan"] = v30.byStartChan,
            ["startDChanLogin"] = v30.byStartDChan,
            ["analogChannelCount"] = analog,
            ["digitalChannelCount"] = digital,
            ["diskCount"] = v30.byDiskNum,
            ["charEncodeType"] = _device.byCharEncodeType,
            ["serialSuffix"] = SerialSuffix(v30.sSerialNumber),
            ["deviceName"] = extra.DeviceName,
            ["firmware"] = extra.Firmware,
            ["recycleRecord"] = extra.RecycleRecord,
        };
    }

    /// <summary>
    /// Returns the full slot listing plus the chosen id; an unresolved channel still returns ok
    /// true, but with an error code and message in place of the channel id fields.
    /// </summary>
    public JsonObject ChannelsJson(string targetName, string displayChannel)
    {
        var resolution = ResolveSdkChannel(targetName, displayChannel);

        var result = new JsonObject
        {
            ["ok"] = true,
            ["displayChannel"] = displayChannel,
            ["targetName"] = targetName,
            ["startDChan"] = resolution.StartDChan,
            ["analogChannelCount"] = resolution.AnalogCount,
            ["digitalChannelCount"] = resolution.DigitalCount,
            ["match"] = resolution.Match,
            ["permissionLimited"] = resolution.PermissionLimited,
            ["channels"] = resolution.Channels,
        };

        if (resolution.SdkChannel > 0)
        {
            result["officialChannelId"] = resolution.SdkChannel.ToString();
            result["sdkChannel"] = resolution.SdkChannel;
        }
        else
        {
            result["errorCode"] = "CHANNEL_MAP_UNKNOWN";
            result["message"] = $"Display channel {displayChannel} has no official SDK id from name '{targetName}'. Do not coerce D9 to 9.";
        }

        return result;
    }

    /// <summary>
    /// Shows whether live data arrives: a stream is opened on the channel with no window, and the
    /// callback totals the payload bytes for up to five seconds.
    /// </summary>
    public JsonObject PreviewJson(int sdkChannel)
    {
        long received = 0;
        // The SDK calls this delegate on its own thread, so the counter is updated with
        // Interlocked, and only positive sizes are added.
        REALDATACALLBACK callback = (_, _, _, size, _) =>
        {
            if (size > 0)
            {
                _ = Interlocked.Add(ref received, size);
            }
        };

        var preview = new NET_DVR_PREVIEWINFO
        {
            lChannel = sdkChannel,
            dwStreamType = 0, // main
            dwLinkMode = 0, // TCP
            hPlayWnd = IntPtr.Zero,
            bBlocked = true,
            byStreamID = new byte[32],
            byRes = new byte[215],
        };

        var realHandle = OfficialBindings.NET_DVR_RealPlay_V40(_userId, ref preview, callback, IntPtr.Zero);
        if (realHandle < 0)
        {
            throw SdkFail("NET_DVR_RealPlay_V40");
        }

        // Polls every 50 ms and stops on the first received bytes or at the five-second deadline;
        // a timeout is not an error and reports previewStarted false.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Interlocked.Read(ref received) == 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        _ = OfficialBindings.NET_DVR_StopRealPlay(realHandle);
        // Keeps the delegate reachable until after StopRealPlay, so the garbage collector cannot
        // reclaim it while native code may still call it.
        GC.KeepAlive(callback);

        return new JsonObject
        {
            ["ok"] = true,
            ["sdkChannel"] = sdkChannel,
            ["bytesReceived"] = Interlocked.Read(ref received),
            ["previewStarted"] = Interlocked.Read(ref received) > 0,
        };
    }

    /// <summary>
    /// Tries an in-memory capture first and falls back to a capture written to a file; only a
    /// failed fallback throws.
    /// </summary>
    public JsonObject SnapshotJson(int sdkChannel)
    {
        var jpegPara = new NET_DVR_JPEGPARA
        {
            wPicSize = 255,
            wPicQuality = 0,
        };

        // The 4 MiB buffer bounds the in-memory image; a failed call or a zero byte count sends
        // control to the file-based capture.
        var buffer = new byte[4 * 1024 * 1024];
        uint bytes = 0;

        if (OfficialBindings.NET_DVR_CaptureJPEGPicture_NEW(_userId, sdkChannel, ref jpegPara, buffer, (uint)buffer.Length, ref bytes) && bytes > 0)
        {
            return SnapshotResult(sdkChannel, buffer, (int)bytes);
        }

        // A new GUID in the name keeps parallel captures on the same channel from sharing a temp
        // file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"obnofen-nvr-{sdkChannel}-{Guid.NewGuid():N}.jpg");
        try
        {
            if (!OfficialBindings.NET_DVR_CaptureJPEGPicture(_userId, sdkChannel, ref jpegPara, tempPath) || !File.Exists(tempPath))
            {
                throw SdkFail("NET_DVR_CaptureJPEGPicture");
            }

            var data = File.ReadAllBytes(tempPath);
            return SnapshotResult(sdkChannel, data, data.Length);
        }
        finally
        {
            // The temp file is removed on success and on failure; delete errors are swallowed so
            // they cannot replace the result or the original exception.
            try { File.Delete(tempPath); } catch { }
        }
    }

    private static JsonObject SnapshotResult(int sdkChannel, byte[] buffer, int length)
    {
        return new JsonObject
        {
            ["ok"] = true,
            ["sdkChannel"] = sdkChannel,
            ["bytes"] = length,
            ["jpegBase64"] = Convert.ToBase64String(buffer, 0, length),
        };
    }

    /// <summary>
    /// No matching segments is reported as found false with indexPending true, not as an error;
    /// times come back in the recorder's fixed offset format.
    /// </summary>
    public JsonObject SearchJson(int sdkChannel, JsonObject request)
    {
        var (start, stop) = ResolveWindow(request);
        var found = Search(sdkChannel, start, stop);

        return new JsonObject
        {
            ["ok"] = true,
            ["sdkChannel"] = sdkChannel,
            ["start"] = FormatTime(start),
            ["end"] = FormatTime(stop),
            ["found"] = found.Count > 0,
            ["indexPending"] = found.Count == 0,
            ["segments"] = new JsonArray(found.Select(file => new JsonObject
            {
                ["fileName"] = file.Name,
                ["start"] = FormatTime(file.Start),
                ["end"] = FormatTime(file.Stop),
                ["size"] = file.Size,
            }).ToArray()),
        };
    }

    /// <summary>
    /// Downloads the requested window into a file, printing progress on stderr, and returns once
    /// the SDK reports 100 percent.
    /// </summary>
    public JsonObject DownloadJson(int sdkChannel, JsonObject request)
    {
        var (start, stop) = ResolveWindow(request);
        // Without an outputPath the file gets a UTC timestamp name under the data folder, so
        // repeated runs in different seconds do not collide.
        var outputPath = request["outputPath"]?.GetValue<string>()
            ?? Path.Combine("data", "hikvision-h2", $"h2-{DateTime.UtcNow:yyyyMMddHHmmss}.mp4");

        // The full path is resolved first so a bare file name still yields a parent directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        var cond = new NET_DVR_PLAYCOND
        {
            dwChannel = (uint)sdkChannel,
            struStartTime = start,
            struStopTime = stop,
            byRes = new byte[63],
        };

        var downloadHandle = OfficialBindings.NET_DVR_GetFileByTime_V40(_userId, outputPath, ref cond);
        if (downloadHandle < 0)
        {
            throw SdkFail("NET_DVR_GetFileByTime_V40");
        }

        // A download handle transfers nothing until this start command is sent; if the start
        // fails, the handle is closed before throwing.
        const uint NET_DVR_PLAYSTART = 1;
        uint outLength = 0;
        if (!OfficialBindings.NET_DVR_PlayBackControl_V40(downloadHandle, NET_DVR_PLAYSTART, IntPtr.Zero, 0, IntPtr.Zero, ref outLength))
        {
            _ = OfficialBindings.NET_DVR_StopGetFile(downloadHandle);
            throw SdkFail("NET_DVR_PLAYSTART");
        }

        // Polls every 400 ms for up to eight minutes; a progress line is printed only when the
        // value is within 0 to 100 and differs from the last one printed.
        var deadline = DateTime.UtcNow.AddMinutes(8);
        var last = 0;
        var lastReported = -1;

        while (DateTime.UtcNow < deadline)
        {
            last = OfficialBindings.NET_DVR_GetDownloadPos(downloadHandle);
            if (last >= 0 && last <= 100 && last != lastReported)
            {
                lastReported = last;
                Console.Error.WriteLine($"PROGRESS {last}");
            }

            // 100 means done and 200 means a network fault; any other value above 100 keeps the
            // loop polling until the deadline.
            if (last == 100)
            {
                _ = OfficialBindings.NET_DVR_StopGetFile(downloadHandle);
                break;
            }

            if (last == 200)
            {
                _ = OfficialBindings.NET_DVR_StopGetFile(downloadHandle);
                throw new HostException("DOWNLOAD_NETWORK", "NET_DVR_GetDownloadPos returned 200 (network abnormal).");
            }

            if (last < 0)
            {
                _ = OfficialBindings.NET_DVR_StopGetFile(downloadHandle);
                throw SdkFail("NET_DVR_GetDownloadPos");
            }

            Thread.Sleep(400);
        }

        // Reaching here without 100 means the deadline passed, so the handle is closed and a
        // timeout is raised.
        if (last != 100)
        {
            _ = OfficialBindings.NET_DVR_StopGetFile(downloadHandle);
            throw new HostException("DOWNLOAD_TIMEOUT", "Download did not reach 100 within 8 minutes.");
        }

        // A missing output file reports a size of 0 rather than throwing.
        var info = new FileInfo(outputPath);
        return new JsonObject
        {
            ["ok"] = true,
            ["sdkChannel"] = sdkChannel,
            ["outputPath"] = outputPath,
            ["fileSize"] = info.Exists ? info.Length : 0,
            ["start"] = FormatTime(start),
            ["end"] = FormatTime(stop),
            ["cancelled"] = false,
        };
    }

    /// <summary>
    /// Request fields take precedence over environment variables, which take precedence over fixed
    /// defaults, for both the name and the display channel.
    /// </summary>
    public JsonObject RunH2(JsonObject request)
    {
        var targetName = request["targetName"]?.GetValue<string>() ?? Session.Env("HIKVISION_NVR_CHANNEL_NAME") ?? "退件开箱视频";
        var displayChannel = request["displayChannel"]?.GetValue<string>() ?? Session.Env("HIKVISION_NVR_CHANNEL") ?? "D9";

        var resolution = ResolveSdkChannel(targetName, displayChannel);
        // An unresolved channel stops the whole run before any stream or search is attempted.
        if (resolution.SdkChannel <= 0)
        {
            throw new HostException("CHANNEL_MAP_UNKNOWN", $"Display channel {displayChannel} has no official SDK id from name '{targetName}'. Do not coerce D9 to 9.");
        }

        // The preview runs before the search, and the download runs only when the search found at
        // least one segment; otherwise download is null.
        var preview = PreviewJson(resolution.SdkChannel);
        var search = SearchJson(resolution.SdkChannel, request);
        JsonObject? download = null;
        if (search["found"]?.GetValue<bool>() == true)
        {
            download = DownloadJson(resolution.SdkChannel, request);
        }

        // ChannelsJson resolves the channel again, so the recorder's channel configuration is read
        // twice in one run.
        return new JsonObject
        {
            ["ok"] = true,
            ["device"] = DeviceInfoJson(),
            ["channels"] = ChannelsJson(targetName, displayChannel),
            ["preview"] = preview,
            ["search"] = search,
            ["download"] = download,
        };
    }

    /// <summary>
    /// Builds a per-slot listing of digital channels and chooses one SDK channel id, first by name
    /// and then by a single configured slot; an id of 0 means no choice.
    /// </summary>
    public ChannelResolution ResolveSdkChannel(string targetName, string displayChannel)
    {
        var ipPara = ReadIpPara();
        var analog = (int)ipPara.dwAChanNum;
        var digital = (int)ipPara.dwDChanNum;
        var startD = (int)ipPara.dwStartDChan;

        var channels = new JsonArray();
        var nameMatches = new List<int>();
        var configured = new List<int>();

        // At most 64 slots are scanned even when the recorder reports more digital channels.
        var switchSlots = Math.Min(digital, 64);
        for (var slot = 0; slot < switchSlots; slot++)
        {
            // SDK ids start at the recorder's first digital channel: with startD 33, slot 8
            // becomes id 41 and digitalIndex 9.
            var sdkId = slot + startD;
            // A missing stream-mode array or entry leaves the stream type at 0xFF and the slot
            // offline and unconfigured.
            var mode = ipPara.struStreamMode?[slot];

            byte online = 0;
            var conState = 0;
            var streamType = mode?.byGetStreamType ?? 0xFF;
            var union = mode?.uGetStream.byUnion;
            // Only stream types 0 and 6 are decoded; for any other type, online and configured
            // stay false.
            if (union is not null && union.Length > 0)
            {
                if (streamType == 0)
                {
                    online = union[0];
                    // For type 0, bytes 1 and 3 form the connection state as low and high byte: 5
                    // and 1 give 5 + 256 = 261.
                    conState = union[1] + (union[3] * 256);
                }
                else if (streamType == 6)
                {
                    online = union[0];
                    // For type 6, the connection state is read as a 16-bit value starting at byte
                    // 2.
                    conState = BitConverter.ToUInt16(union, 2);
                }
            }

            var name = TryReadChannelName(sdkId);
            channels.Add(new JsonObject
            {
                ["digitalIndex"] = slot + 1,
                ["sdkChannel"] = sdkId,
                ["streamType"] = streamType,
                ["online"] = online == 1,
                ["configured"] = conState != 0,
                ["name"] = name,
            });

            if (conState != 0)
            {
                configured.Add(sdkId);
            }

            // Names are matched by ordinal substring, so a target contained anywhere in the
            // channel name counts.
            if (!string.IsNullOrWhiteSpace(name) && name.Contains(targetName, StringComparison.Ordinal))
            {
                nameMatches.Add(sdkId);
            }
        }

        var permissionLimited = false;
        string match;
        int chosen;

        // An ambiguous or absent name match falls through to the configured-slot rule, and two or
        // more configured slots give no choice at all.
        if (nameMatches.Count == 1)
        {
            match = "name";
            chosen = nameMatches[0];
        }
        else if (configured.Count == 1)
        {
            // Non-admin accounts often see limited/empty channel names; a single live switch channel is safe.
            match = "single-authorized";
            chosen = configured[0];
            permissionLimited = true;
        }
        else
        {
            // A zero channel id with match "none" signals callers to report CHANNEL_MAP_UNKNOWN.
            return new ChannelResolution(0, startD, analog, digital, "none", false, channels);
        }

        return new ChannelResolution(chosen, startD, analog, digital, match, permissionLimited, channels);
    }

    /// <summary>
    /// Reads the IP channel configuration into unmanaged memory sized to the struct and copies it
    /// out; the buffer is freed even when the call throws.
    /// </summary>
    private NET_DVR_IPPARACFG_V40 ReadIpPara()
    {
        const uint NET_DVR_GET_IPPARACFG_V40 = 1062;
        var size = (uint)Marshal.SizeOf<NET_DVR_IPPARACFG_V40>();
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            uint returned = 0;
            if (!OfficialBindings.NET_DVR_GetDVRConfig(_userId, NET_DVR_GET_IPPARACFG_V40, 0, buffer, size, ref returned))
            {
                throw SdkFail("NET_DVR_GET_IPPARACFG_V40");
            }

            return Marshal.PtrToStructure<NET_DVR_IPPARACFG_V40>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Tries three config commands in turn, each with its own buffer size; the first non-blank name
    /// wins, and null means none produced a name.
    /// </summary>
    private string? TryReadChannelName(int sdkChannel)
    {
        const uint NET_DVR_GET_PICCFG_V40 = 1002;
        const uint NET_DVR_GET_PICCFG_EX = 104;
        const uint NET_DVR_GET_CIF_CFG = 6179;

        foreach (var (command, bufferSize) in new[]
        {
            (NET_DVR_GET_PICCFG_V40, 16384),
            (NET_DVR_GET_PICCFG_EX, 8192),
            (NET_DVR_GET_CIF_CFG, 0x200000),
        })
        {
            var result = TryReadChannelName(sdkChannel, command, bufferSize);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Failures return null instead of throwing, so one unreadable channel does not stop the slot
    /// listing.
    /// </summary>
    private string? TryReadChannelName(int sdkChannel, uint command, int bufferSize)
    {
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            uint returned = 0;
            if (!OfficialBindings.NET_DVR_GetDVRConfig(_userId, command, sdkChannel, buffer, (uint)bufferSize, ref returned))
            {
                return null;
            }

            var nameBytes = new byte[32];
            // The name is taken as the 32 bytes at offset 4 of the returned block, for every
            // command.
            Marshal.Copy(buffer + 4, nameBytes, 0, 32);
            return DecodeName(nameBytes);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the recorder clock and pairs it with a host UTC time taken at the midpoint of the
    /// call.
    /// </summary>
    public JsonObject TimeJson()
    {
        const uint NET_DVR_GET_TIMECFG = 118;
        var size = (uint)Marshal.SizeOf<NET_DVR_TIME>();
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            uint returned = 0;
            var before = DateTime.UtcNow;
            if (!OfficialBindings.NET_DVR_GetDVRConfig(_userId, NET_DVR_GET_TIMECFG, 0, buffer, size, ref returned))
            {
                throw SdkFail("NET_DVR_GetDVRConfig(TIMECFG)");
            }
            var after = DateTime.UtcNow;
            var time = Marshal.PtrToStructure<NET_DVR_TIME>(buffer);
            // The midpoint offsets half the round trip: before at 10:00:00.000 and after at
            // 10:00:00.200 give 10:00:00.100.
            var hostUtc = before.AddTicks((after - before).Ticks / 2);
            return new JsonObject
            {
                ["ok"] = true,
                ["nvrTime"] = FormatTime(time),
                ["hostUtc"] = hostUtc.ToString("o"),
            };
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the device config block and pulls fields from fixed byte offsets; when the call fails,
    /// all three values are null.
    /// </summary>
    private (string? DeviceName, string? Firmware, int? RecycleRecord) TryReadDeviceCfg()
    {
        const uint NET_DVR_GET_DEVICECFG_V40 = 1100;
        var buffer = Marshal.AllocHGlobal(65536);
        try
        {
            var size = (uint)65536;
            uint returned = 0;
            if (!OfficialBindings.NET_DVR_GetDVRConfig(_userId, NET_DVR_GET_DEVICECFG_V40, 0, buffer, size, ref returned))
            {
                return (null, null, null);
            }

            var nameBytes = new byte[32];
            Marshal.Copy(buffer + 4, nameBytes, 0, 32);
            var moduleProd = Marshal.ReadInt32(buffer, 92);
            var moduleSystem = (uint)Marshal.ReadInt32(buffer, 96);
            // The recycle value sits after the 4-byte prefix, the 32-byte name and another 4
            // bytes, at offset 40.
            var recycle = Marshal.ReadInt32(buffer, 4 + 32 + 4);

            // The unsigned shift keeps the top bit from spreading: 0x0004001E gives major 4 and
            // minor 30, shown as V4.30 followed by the eight-hex-digit system value.
            var major = (uint)(moduleProd >>> 16);
            var minor = (uint)(moduleProd & 0xFFFF);
            var firmware = $"V{major}.{minor:D2}.{moduleSystem:X8}";

            return (DecodeName(nameBytes), firmware, recycle);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Runs an SDK file search over the window and collects each match until the SDK stops
    /// returning files or 20 seconds pass.
    /// </summary>
    private List<FoundFile> Search(int sdkChannel, NET_DVR_TIME start, NET_DVR_TIME stop)
    {
        const int NET_DVR_FILE_SUCCESS = 1000;
        const int NET_DVR_ISFINDING = 1002;

        var cond = new NET_DVR_FILECOND_V40
        {
            lChannel = sdkChannel,
            dwFileType = 0xFF,
            dwIsLocked = 0xFF,
            sCardNumber = new byte[32],
            struStartTime = start,
            struStopTime = stop,
            byWorkingDeviceGUID = new byte[16],
            uSpecialFindInfo = new NET_DVR_SPECIAL_FINDINFO_UNION { byLenth = new byte[8] },
            byRes2 = new byte[32],
        };

        // A failed search start throws, while a failure later in the loop just ends the listing
        // with what was already collected.
        var findHandle = OfficialBindings.NET_DVR_FindFile_V40(_userId, ref cond);
        if (findHandle < 0)
        {
            throw SdkFail("NET_DVR_FindFile_V40");
        }

        var found = new List<FoundFile>();
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                var data = default(NET_DVR_FINDDATA_V30);
                var status = OfficialBindings.NET_DVR_FindNextFile_V30(findHandle, ref data);
                // The busy status means results are not ready yet, so the loop sleeps 80 ms and
                // asks again; any status other than busy or success ends the loop.
                if (status == NET_DVR_ISFINDING)
                {
                    Thread.Sleep(80);
                    continue;
                }
                if (status != NET_DVR_FILE_SUCCESS)
                {
                    break;
                }
                found.Add(new FoundFile(data.sFileName, data.struStartTime, data.struStopTime, data.dwFileSize));
            }
        }
        finally
        {
            // The find handle is closed even when collecting the results throws.
            _ = OfficialBindings.NET_DVR_FindClose_V30(findHandle);
        }

        return found;
    }

    /// <summary>
    /// Turns the request window into recorder wall-clock times at a fixed UTC-6 offset, with no
    /// daylight rules.
    /// </summary>
    private static (NET_DVR_TIME Start, NET_DVR_TIME Stop) ResolveWindow(JsonObject request)
    {
        var nvrZone = TimeZoneInfo.CreateCustomTimeZone("NVR-GMT-06", TimeSpan.FromHours(-6), "NVR", "NVR");
        var startRaw = request["start"] as JsonValue;
        var endRaw = request["end"] as JsonValue;

        DateTime start;
        DateTime stop;

        // Both bounds must be present; with either missing, the window is the last three minutes
        // ending now.
        if (startRaw is not null && endRaw is not null)
        {
            // Strings carrying an offset or Z are converted exactly, so 18:00Z becomes 12:00; a
            // string without an offset is read as host-local time before conversion.
            start = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(startRaw.GetValue<string>(), null, DateTimeStyles.RoundtripKind).ToUniversalTime(), nvrZone);
            stop = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(endRaw.GetValue<string>(), null, DateTimeStyles.RoundtripKind).ToUniversalTime(), nvrZone);
        }
        else
        {
            stop = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, nvrZone);
            start = stop.AddMinutes(-3);
        }

        return (ToSdkTime(start), ToSdkTime(stop));
    }

    /// <summary>
    /// Fractions of a second and the DateTime kind are dropped; only the calendar fields reach the
    /// SDK.
    /// </summary>
    private static NET_DVR_TIME ToSdkTime(DateTime value) => new()
    {
        dwYear = (uint)value.Year,
        dwMonth = (uint)value.Month,
        dwDay = (uint)value.Day,
        dwHour = (uint)value.Hour,
        dwMinute = (uint)value.Minute,
        dwSecond = (uint)value.Second,
    };

    /// <summary>
    /// No conversion is done: the fields are printed as they are and labelled with the same fixed
    /// -06:00 offset that ResolveWindow uses.
    /// </summary>
    private static string FormatTime(NET_DVR_TIME time) =>
        $"{time.dwYear:D4}-{time.dwMonth:D2}-{time.dwDay:D2}T{time.dwHour:D2}:{time.dwMinute:D2}:{time.dwSecond:D2}-06:00";

    /// <summary>
    /// Decodes with code page 936 first and keeps that text only if it contains a non-ASCII
    /// character; otherwise UTF-8 is used, and a blank result becomes null.
    /// </summary>
    private static string? DecodeName(byte[] raw)
    {
        var gbk = Encoding.GetEncoding(936).GetString(raw).TrimEnd('\0', ' ', '\r', '\n');
        if (!string.IsNullOrWhiteSpace(gbk) && gbk.Any(ch => ch > 127))
        {
            return gbk;
        }

        var utf8 = Encoding.UTF8.GetString(raw).TrimEnd('\0', ' ', '\r', '\n');
        return string.IsNullOrWhiteSpace(utf8) ? null : utf8;
    }

    /// <summary>
    /// Returns only the last four characters of the serial, such as "2345" for "ABC12345"; shorter
    /// serials come back whole and a null serial gives an empty string.
    /// </summary>
    private static string SerialSuffix(byte[]? serial)
    {
        if (serial is null)
        {
            return "";
        }

        var text = Encoding.ASCII.GetString(serial).TrimEnd('\0');
        return text.Length <= 4 ? text : text[^4..];
    }

    /// <summary>
    /// A code passed in wins over the SDK's current last error, which lets Open report the login
    /// error it captured before Cleanup.
    /// </summary>
    private static HostException SdkFail(string api, uint? code = null)
    {
        var errorCode = code ?? OfficialBindings.NET_DVR_GetLastError();
        var meaning = SdkErrorMeaning(errorCode);
        return new HostException("NET_DVR_ERROR", $"{api} failed.", errorCode, meaning);
    }

    /// <summary>
    /// Only a few common codes have names; every other code gets the generic pointer text.
    /// </summary>
    private static string SdkErrorMeaning(uint code) => code switch
    {
        0 => "NET_DVR_NOERROR",
        1 => "NET_DVR_PASSWORD_ERROR",
        2 => "NET_DVR_NOENOUGHPRI",
        3 => "NET_DVR_NOINIT",
        4 => "NET_DVR_CHANNEL_ERROR",
        7 => "NET_DVR_NETWORK_FAIL_CONNECT",
        10 => "NET_DVR_NETWORK_RECV_TIMEOUT",
        13 => "NET_DVR_OPERNOPERMIT",
        17 => "NET_DVR_PARAMETER_ERROR",
        23 => "NET_DVR_NOSUPPORT",
        47 => "NET_DVR_USERNOTEXIST",
        _ => "see Device Network SDK Programming Manual",
    };

    /// <summary>
    /// The logout runs only for a valid login, while Cleanup always runs once to balance the Init
    /// call made by Open.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_userId >= 0)
        {
            _ = OfficialBindings.NET_DVR_Logout(_userId);
        }

        _ = OfficialBindings.NET_DVR_Cleanup();
    }
}
