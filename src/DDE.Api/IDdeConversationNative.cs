/*
 * Abstracts the DDEML calls that the shared conversation makes, so the conversation can run
 * against any implementation, as the tests do. Members correspond to the DdeNative calls of
 * similar names.
 */
namespace DDE.Api;

/// <summary>DdeConversationCore 所用的 DDEML 呼叫；正式環境由 Win32DdeConversationNative 實作。</summary>
internal interface IDdeConversationNative
{
    int Initialize(ref int instanceId, DdeNative.DdeCallback callback);
    bool Uninitialize(int instanceId);
    nint CreateStringHandle(int instanceId, string value);
    bool FreeStringHandle(int instanceId, nint handle);
    nint Connect(int instanceId, nint serviceHandle, nint topicHandle);
    bool Disconnect(nint conversationHandle);
    nint ClientTransaction(nint data, int dataLength, nint conversationHandle, nint itemHandle, int format, int transactionType, int timeoutMilliseconds);
    string ReadDataString(nint dataHandle);
    int GetLastError(int instanceId);
}
