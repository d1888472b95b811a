/*
 * Declares the native entry points and struct layouts the host uses to drive an NVR: start and
 * stop the SDK, log in, read the IP channel configuration, stream live data to a callback, capture
 * JPEGs, search recordings by time and download a time range to a file. The calls are linked by
 * the int handles the SDK returns. The user ID from NET_DVR_Login_V40 feeds every per-device call,
 * and the find, real-play and download handles feed their own next, control and stop calls. Each
 * struct is marshaled with sequential layout, so field order, types and array sizes fix every byte
 * offset the SDK sees.
 */
using System.Runtime.InteropServices;

namespace HikvisionSdkHost;

// P/Invoke binding of the official Hikvision Device Network SDK (HCNetSDK.dll) and kernel32's SetDllDirectory:
// only what NvrSession and Program call. Struct layouts follow HCNetSDK.h (64-bit Windows); fields no line
// reads or sets are folded into reserved byte arrays of the same size.
internal static class OfficialBindings
{
    private const string HcNetSdk = "HCNetSDK.dll";

    /// <summary>
    /// CharSet.Unicode binds the wide SetDllDirectoryW entry point, and SetLastError keeps the
    /// Win32 error so a false return can be explained through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// The SDK expects NET_DVR_Init before any other NET_DVR call and NET_DVR_Cleanup after the
    /// last one; a bool return is marshaled as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_Init();

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_Cleanup();

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_SetLogToFile(int nLogLevel, string strLogDir, bool bAutoDel);

    /// <summary>
    /// Returns the user ID that later per-device calls take, or -1 when login fails, in which case
    /// NET_DVR_GetLastError gives the reason.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_Login_V40(ref NET_DVR_USER_LOGIN_INFO pLoginInfo, ref NET_DVR_DEVICEINFO_V40 lpDeviceInfo);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_Logout(int lUserID);

    [DllImport(HcNetSdk)]
    public static extern uint NET_DVR_GetLastError();

    /// <summary>
    /// The output buffer is unmanaged memory of dwOutBufferSize bytes, so a struct such as
    /// NET_DVR_IPPARACFG_V40 must be laid into it and read back from it with Marshal;
    /// lpBytesReturned receives the count written.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_GetDVRConfig(int lUserID, uint dwCommand, int lChannel, IntPtr lpOutBuffer, uint dwOutBufferSize, ref uint lpBytesReturned);

    /// <summary>
    /// The SDK calls this from its own threads with each block of stream data. The delegate passed
    /// in must stay referenced until the real-play handle is stopped, or the garbage collector may
    /// free it while native code still calls it.
    /// </summary>
    public delegate void REALDATACALLBACK(int lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr pUser);

    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_RealPlay_V40(int lUserID, ref NET_DVR_PREVIEWINFO lpPreviewInfo, REALDATACALLBACK fRealDataCallBack_V30, IntPtr pUser);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_StopRealPlay(int lRealHandle);

    /// <summary>
    /// The managed byte array is pinned for the call and filled in place; dwPicSize gives its
    /// capacity and lpSizeReturned the length of the JPEG actually written.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_CaptureJPEGPicture_NEW(int lUserID, int lChannel, ref NET_DVR_JPEGPARA lpJpegPara, byte[] sJpegPicBuffer, uint dwPicSize, ref uint lpSizeReturned);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_CaptureJPEGPicture(int lUserID, int lChannel, ref NET_DVR_JPEGPARA lpJpegPara, string sPicFileName);

    /// <summary>
    /// Searching is a three-step cycle: FindFile_V40 opens a handle, FindNextFile_V30 is polled
    /// with it for each file or status, and FindClose_V30 releases it.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_FindFile_V40(int lUserID, ref NET_DVR_FILECOND_V40 pFindCond);

    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_FindNextFile_V30(int lFindHandle, ref NET_DVR_FINDDATA_V30 lpFindData);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_FindClose_V30(int lFindHandle);

    /// <summary>
    /// Returns a download handle; NET_DVR_GetDownloadPos on that handle reports progress as a
    /// percentage, and NET_DVR_StopGetFile ends the transfer and releases it.
    /// </summary>
    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_GetFileByTime_V40(int lUserID, string sSavedFileName, ref NET_DVR_PLAYCOND pDownloadCond);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_PlayBackControl_V40(int lPlayHandle, uint dwControlCode, IntPtr lpInBuffer, uint dwInLen, IntPtr lpOutBuffer, ref uint lpOutLen);

    [DllImport(HcNetSdk)]
    public static extern int NET_DVR_GetDownloadPos(int lFileHandle);

    [DllImport(HcNetSdk)]
    public static extern bool NET_DVR_StopGetFile(int lFileHandle);

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_TIME
    {
        /// <summary>
        /// Each part of the date and time is a separate 32-bit value, so the struct is 24 bytes
        /// rather than a packed timestamp.
        /// </summary>
        public uint dwYear;
        public uint dwMonth;
        public uint dwDay;
        public uint dwHour;
        public uint dwMinute;
        public uint dwSecond;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_USER_LOGIN_INFO
    {
        /// <summary>
        /// ByValArray fields are copied inline at their SizeConst length, and a managed array
        /// shorter than that makes marshaling throw. Each array must therefore be allocated at full
        /// size, with its text NUL-terminated inside it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
        public byte[] sDeviceAddress;
        public byte byUseTransport;
        /// <summary>
        /// Default packing aligns each field naturally, which matches the C layout: 129 + 1 bytes
        /// put wPort at offset 130, the two name buffers end at 260, and cbLoginResult is padded to
        /// 264 on 64-bit.
        /// </summary>
        public ushort wPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] sUserName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] sPassword;
        public IntPtr cbLoginResult;
        public IntPtr pUser;
        /// <summary>
        /// A C# bool inside a struct marshals as a 4-byte BOOL, which matches the header's field
        /// size.
        /// </summary>
        public bool bUseAsynLogin;
        public byte byProxyType;
        public byte byUseUTCTime;
        public byte byLoginMode;
        public byte byHttps;
        public int iProxyID;
        public byte byVerifyMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 119)]
        public byte[] byRes3;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_DEVICEINFO_V30
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] sSerialNumber;
        public byte byAlarmInPortNum;
        public byte byAlarmOutPortNum;
        public byte byDiskNum;
        public byte byDVRType;
        public byte byChanNum;
        public byte byStartChan;
        public byte byAudioChanNum;
        public byte byIPChanNum;
        public byte byZeroChanNum;
        public byte byMainProto;
        public byte bySubProto;
        public byte bySupport;
        public byte bySupport1;
        public byte bySupport2;
        public ushort wDevType;
        public byte bySupport3;
        public byte byMultiStreamProto;
        public byte byStartDChan;
        public byte byStartDTalkChan;
        /// <summary>
        /// Holds the high byte of the digital channel count, so the full count is byIPChanNum + 256
        /// × byHighDChanNum; for 4 channels these are 4 and 0.
        /// </summary>
        public byte byHighDChanNum;
        public byte bySupport4;
        public byte byLanguageType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public byte[] byRes2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_DEVICEINFO_V40
    {
        public NET_DVR_DEVICEINFO_V30 struDeviceV30;
        public byte bySupportLock;
        public byte byRetryLoginTime;
        public byte byPasswordLevel;
        public byte byProxyType;
        public uint dwSurplusLockTime;
        public byte byCharEncodeType;
        public byte bySupportDev5;
        public byte bySupport;
        public byte byLoginMode;
        public uint dwOEMCode;
        public int iResidualValidity;
        public byte byResidualValidity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 243)]
        public byte[] byRes2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_GET_STREAM_UNION
    {
        /// <summary>
        /// A C union kept as raw bytes; which view applies depends on byGetStreamType in
        /// NET_DVR_STREAM_MODE.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 492)]
        public byte[] byUnion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_STREAM_MODE
    {
        public byte byGetStreamType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] byRes;
        public NET_DVR_GET_STREAM_UNION uGetStream;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_IPPARACFG_V40
    {
        public uint dwSize;
        public uint dwGroupNum;
        public uint dwAChanNum;
        public uint dwDChanNum;
        public uint dwStartDChan;
        // byAnalogChanEnable[64] and struIPDevInfo[64] (NET_DVR_IPDEVINFO_V31, 296 bytes each).
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64 + 64 * 296)]
        public byte[] byAnalogChanEnableAndIPDevInfo;
        /// <summary>
        /// Each element is 1 + 3 + 492 = 496 bytes with no padding. With the fields above, the
        /// whole struct is 20 + 19008 + 31744 + 20 = 50792 bytes, which is the size a GetDVRConfig
        /// buffer for it must have.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public NET_DVR_STREAM_MODE[] struStreamMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] byRes2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_PREVIEWINFO
    {
        public int lChannel;
        public uint dwStreamType;
        public uint dwLinkMode;
        /// <summary>
        /// Sits at offset 16, not 12, because of 8-byte alignment on 64-bit, giving a 288-byte
        /// struct; a zero handle asks the SDK not to render into a window.
        /// </summary>
        public IntPtr hPlayWnd;
        public bool bBlocked;
        public bool bPassbackRecord;
        public byte byPreviewMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] byStreamID;
        public byte byProtoType;
        public byte byRes1;
        public byte byVideoCodingType;
        public uint dwDisplayBufNum;
        public byte byNPQMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 215)]
        public byte[] byRes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_JPEGPARA
    {
        public ushort wPicSize;
        public ushort wPicQuality;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_SPECIAL_FINDINFO_UNION
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] byLenth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_FILECOND_V40
    {
        public int lChannel;
        public uint dwFileType;
        public uint dwIsLocked;
        public uint dwUseCardNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] sCardNumber;
        public NET_DVR_TIME struStartTime;
        public NET_DVR_TIME struStopTime;
        public byte byDrawFrame;
        public byte byFindType;
        public byte byQuickSearch;
        public byte bySpecialFindInfoType;
        public uint dwVolumeNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] byWorkingDeviceGUID;
        public NET_DVR_SPECIAL_FINDINFO_UNION uSpecialFindInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] byRes2;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_DVR_FINDDATA_V30
    {
        /// <summary>
        /// ByValTStr keeps a fixed 100-byte ANSI buffer inline. SizeConst counts the terminating
        /// NUL, so at most 99 characters come back, and the text stops at the first NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string sFileName;
        public NET_DVR_TIME struStartTime;
        public NET_DVR_TIME struStopTime;
        public uint dwFileSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] sCardNum;
        public byte byLocked;
        public byte byFileType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] byRes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DVR_PLAYCOND
    {
        public uint dwChannel;
        public NET_DVR_TIME struStartTime;
        public NET_DVR_TIME struStopTime;
        public byte byDrawFrame;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 63)]
        public byte[] byRes;
    }
}
