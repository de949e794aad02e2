/*
 * Declares the user32 DDEML functions and ddeml.h constants used by the DDE client, and wraps the
 * two calls that copy text out of native handles. ReadDataString pairs DdeAccessData with
 * DdeUnaccessData. QueryString sizes a buffer with a first call and fills it with a second.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DDE.Api;

/// <summary>user32.dll 的 DDEML 呼叫與 ddeml.h 常數；字串一律走 ANSI 入口（CP_WINANSI）。</summary>
internal static class DdeNative
{
    /// <summary>
    /// Codes as returned by DdeGetLastError: DMLERR_NO_ERROR is 0, and the others lie in the 0x4000
    /// range.
    /// </summary>
    public const int DMLERR_NO_ERROR = 0;
    public const int DMLERR_ADVACKTIMEOUT = 0x4000;
    public const int DMLERR_BUSY = 0x4001;
    public const int DMLERR_DATAACKTIMEOUT = 0x4002;
    public const int DMLERR_DLL_NOT_INITIALIZED = 0x4003;
    public const int DMLERR_EXECACKTIMEOUT = 0x4005;
    public const int DMLERR_INVALIDPARAMETER = 0x4006;
    public const int DMLERR_LOW_MEMORY = 0x4007;
    public const int DMLERR_MEMORY_ERROR = 0x4008;
    public const int DMLERR_NO_CONV_ESTABLISHED = 0x400A;
    public const int DMLERR_POKEACKTIMEOUT = 0x400B;
    public const int DMLERR_POSTMSG_FAILED = 0x400C;
    public const int DMLERR_REENTRANCY = 0x400D;
    public const int DMLERR_SERVER_DIED = 0x400E;
    public const int DMLERR_SYS_ERROR = 0x400F;
    public const int DMLERR_UNADVACKTIMEOUT = 0x4010;
    public const int DMLERR_UNFOUND_QUEUE_ID = 0x4011;

    /// <summary>
    /// Flag for DdeInitialize that sets up the instance as a client only.
    /// </summary>
    public const int APPCMD_CLIENTONLY = 0x00000010;
    /// <summary>
    /// Code page passed with every string handle and query, so text is handled as ANSI.
    /// </summary>
    public const int CP_WINANSI = 1004;
    public const int CF_TEXT = 1;
    public const int DDE_FACK = 0x8000;

    public const int XTYP_ADVSTART = 0x1030;
    public const int XTYP_REQUEST = 0x20B0;
    public const int XTYP_ADVDATA = 0x4010;
    public const int XTYP_DISCONNECT = 0x80C2;
    public const int XTYP_MASK = 0x00F0;

    /// <summary>
    /// The DDE instance keeps only a native function pointer to this callback, so the delegate must
    /// stay referenced for as long as the instance is initialized.
    /// </summary>
    public delegate nint DdeCallback(int uType, int uFmt, nint hConv, nint hsz1, nint hsz2, nint hData, nint dwData1, nint dwData2);

    [DllImport("user32.dll", EntryPoint = "DdeInitializeA")]
    public static extern int DdeInitialize(ref int pidInst, DdeCallback pfnCallback, int afCmd, int ulRes);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DdeUninitialize(int idInst);

    [DllImport("user32.dll", EntryPoint = "DdeCreateStringHandleA", CharSet = CharSet.Ansi)]
    public static extern nint DdeCreateStringHandle(int idInst, string psz, int iCodePage);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DdeFreeStringHandle(int idInst, nint hsz);

    [DllImport("user32.dll")]
    public static extern nint DdeConnect(int idInst, nint hszService, nint hszTopic, nint pCC);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DdeDisconnect(nint hConv);

    [DllImport("user32.dll")]
    public static extern nint DdeClientTransaction(nint pData, int cbData, nint hConv, nint hszItem, int wFmt, int wType, int dwTimeout, nint pdwResult);

    [DllImport("user32.dll")]
    public static extern int DdeGetLastError(int idInst);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DdeFreeDataHandle(nint hData);

    [DllImport("user32.dll")]
    private static extern nint DdeAccessData(nint hData, out int pcbDataSize);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DdeUnaccessData(nint hData);

    [DllImport("user32.dll", EntryPoint = "DdeQueryStringA", CharSet = CharSet.Ansi)]
    private static extern int DdeQueryString(int idInst, nint hsz, StringBuilder? psz, int cchMax, int iCodePage);

    /// <summary>讀出 data handle 的 CF_TEXT 文字，去掉結尾的 NUL。</summary>
    public static string ReadDataString(nint dataHandle)
    {
        // size is the byte length of the data, which for CF_TEXT includes the terminating NUL; a
        // zero pointer means the handle could not be accessed, and an empty string is returned.
        var data = DdeAccessData(dataHandle, out var size);
        if (data == nint.Zero) return "";
        try
        {
            // Reads exactly size bytes, so the terminator ends up inside the string and is trimmed
            // here.
            return (Marshal.PtrToStringAnsi(data, size) ?? "").TrimEnd('\0');
        }
        finally
        {
            // Each successful DdeAccessData is matched with DdeUnaccessData, even if the read
            // throws.
            DdeUnaccessData(dataHandle);
        }
    }

    public static string QueryString(int instanceId, nint stringHandle)
    {
        // A null buffer with length 0 returns the string length without its terminator; 0 or less
        // is treated as an empty name.
        var length = DdeQueryString(instanceId, stringHandle, null, 0, CP_WINANSI);
        if (length <= 0) return "";
        // One extra character leaves room for the terminator, so a 5-character name gets capacity
        // 6.
        var buffer = new StringBuilder(length + 1);
        DdeQueryString(instanceId, stringHandle, buffer, buffer.Capacity, CP_WINANSI);
        return buffer.ToString();
    }
}
