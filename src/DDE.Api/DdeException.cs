/*
 * Reports DDEML failures as an exception that carries the numeric error code, and turns codes into
 * readable names for messages and status text.
 */
namespace DDE.Api;

/// <summary>
/// The message always ends with the formatted code, such as " (DDE error: DMLERR_BUSY)".
/// </summary>
public sealed class DdeException(string message, int errorCode) : Exception(message + " (DDE error: " + FormatError(errorCode) + ")")
{
    public int ErrorCode { get; } = errorCode;

    /// <summary>
    /// Known DMLERR codes map to their constant names. Any other value becomes eight uppercase hex
    /// digits, so 42 gives "0x0000002A".
    /// </summary>
    public static string FormatError(int errorCode)
    {
        return errorCode switch
        {
            DdeNative.DMLERR_NO_ERROR => "DMLERR_NO_ERROR",
            DdeNative.DMLERR_ADVACKTIMEOUT => "DMLERR_ADVACKTIMEOUT",
            DdeNative.DMLERR_BUSY => "DMLERR_BUSY",
            DdeNative.DMLERR_DATAACKTIMEOUT => "DMLERR_DATAACKTIMEOUT",
            DdeNative.DMLERR_DLL_NOT_INITIALIZED => "DMLERR_DLL_NOT_INITIALIZED",
            DdeNative.DMLERR_EXECACKTIMEOUT => "DMLERR_EXECACKTIMEOUT",
            DdeNative.DMLERR_INVALIDPARAMETER => "DMLERR_INVALIDPARAMETER",
            DdeNative.DMLERR_LOW_MEMORY => "DMLERR_LOW_MEMORY",
            DdeNative.DMLERR_MEMORY_ERROR => "DMLERR_MEMORY_ERROR",
            DdeNative.DMLERR_NO_CONV_ESTABLISHED => "DMLERR_NO_CONV_ESTABLISHED",
            DdeNative.DMLERR_POKEACKTIMEOUT => "DMLERR_POKEACKTIMEOUT",
            DdeNative.DMLERR_POSTMSG_FAILED => "DMLERR_POSTMSG_FAILED",
            DdeNative.DMLERR_REENTRANCY => "DMLERR_REENTRANCY",
            DdeNative.DMLERR_SERVER_DIED => "DMLERR_SERVER_DIED",
            DdeNative.DMLERR_SYS_ERROR => "DMLERR_SYS_ERROR",
            DdeNative.DMLERR_UNADVACKTIMEOUT => "DMLERR_UNADVACKTIMEOUT",
            DdeNative.DMLERR_UNFOUND_QUEUE_ID => "DMLERR_UNFOUND_QUEUE_ID",
            _ => "0x" + errorCode.ToString("X8"),
        };
    }
}
