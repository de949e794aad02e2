/*
 * Default native layer for the conversation core. Each call passes straight to the DdeNative
 * wrappers, filling in the arguments the core never varies.
 */
namespace DDE.Api;

internal sealed class Win32DdeConversationNative : IDdeConversationNative
{
    public int Initialize(ref int instanceId, DdeNative.DdeCallback callback)
    {
        // APPCMD_CLIENTONLY registers the instance as a client only, so its callback gets client
        // transactions and no server requests.
        return DdeNative.DdeInitialize(ref instanceId, callback, DdeNative.APPCMD_CLIENTONLY, 0);
    }

    public bool Uninitialize(int instanceId) => DdeNative.DdeUninitialize(instanceId);

    public nint CreateStringHandle(int instanceId, string value)
    {
        // Strings are created with the CP_WINANSI code page, and the same code page applies to
        // service, topic and item names.
        return DdeNative.DdeCreateStringHandle(instanceId, value, DdeNative.CP_WINANSI);
    }

    public bool FreeStringHandle(int instanceId, nint handle) => DdeNative.DdeFreeStringHandle(instanceId, handle);

    public nint Connect(int instanceId, nint serviceHandle, nint topicHandle)
    {
        // A zero context asks DDEML to use its default conversation settings.
        return DdeNative.DdeConnect(instanceId, serviceHandle, topicHandle, nint.Zero);
    }

    public bool Disconnect(nint conversationHandle) => DdeNative.DdeDisconnect(conversationHandle);

    public nint ClientTransaction(nint data, int dataLength, nint conversationHandle, nint itemHandle, int format, int transactionType, int timeoutMilliseconds)
    {
        // The zero result pointer makes the transaction synchronous: the call waits up to the
        // timeout and returns the data handle, or zero on failure.
        return DdeNative.DdeClientTransaction(data, dataLength, conversationHandle, itemHandle, format, transactionType, timeoutMilliseconds, nint.Zero);
    }

    public string ReadDataString(nint dataHandle) => DdeNative.ReadDataString(dataHandle);
    public int GetLastError(int instanceId) => DdeNative.DdeGetLastError(instanceId);
}
