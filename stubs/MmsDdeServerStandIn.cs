// Stand-in, not the real thing: the MMSDDE DDE server of the 精誠 quote software together with
// Windows' DDEML (user32.dll), neither of which exists on Linux. It implements IDdeConversationNative
// so that DdeConversationCore runs against it. It holds no quote values of its own: every value
// comes from its caller through Publish, as the quote software would push it.
using DDE.Api;

namespace DDE.Stubs;

/// <summary>
/// Imitates the DDEML client calls against an in-memory server: Publish stores a value and pushes
/// XTYP_ADVDATA to the callback of conversations advised on that item, StopServer drops every
/// conversation with XTYP_DISCONNECT, and Connect succeeds only for the service and topics given
/// while running.
/// </summary>
internal sealed class MmsDdeServerStandIn : IDdeConversationNative
{
    private const string Service = "MMSDDE";
    private readonly HashSet<string> _topics;
    private readonly Dictionary<int, Instance> _instances = [];
    private readonly Dictionary<nint, Conversation> _conversations = [];
    private readonly Dictionary<(string Topic, string Item), string> _values = [];
    private readonly Dictionary<nint, string> _data = [];
    private int _nextInstanceId;
    private nint _nextHandle;
    private bool _running = true;

    public MmsDdeServerStandIn(params string[] topics)
    {
        _topics = new HashSet<string>(topics, StringComparer.OrdinalIgnoreCase);
    }

    // ---- server side: what the quote software does ----

    public void Publish(string topic, string item, string value)
    {
        _values[(topic.ToUpperInvariant(), item.ToUpperInvariant())] = value;
        foreach (var conversation in _conversations.Values.ToArray())
        {
            if (!string.Equals(conversation.Topic, topic, StringComparison.OrdinalIgnoreCase) || !conversation.Advised.Contains(item))
            {
                continue;
            }

            var instance = _instances[conversation.InstanceId];
            instance.Callback(DdeNative.XTYP_ADVDATA, DdeNative.CF_TEXT, conversation.Handle, instance.Handle(conversation.Topic, ref _nextHandle), instance.Handle(item, ref _nextHandle), NewData(value), 0, 0);
        }
    }

    public void StopServer()
    {
        _running = false;
        foreach (var conversation in _conversations.Values.ToArray())
        {
            _conversations.Remove(conversation.Handle);
            _instances[conversation.InstanceId].Callback(DdeNative.XTYP_DISCONNECT, 0, conversation.Handle, 0, 0, 0, 0, 0);
        }
    }

    public void StartServer() => _running = true;

    // ---- client side: DDEML ----

    public int Initialize(ref int instanceId, DdeNative.DdeCallback callback)
    {
        instanceId = ++_nextInstanceId;
        _instances[instanceId] = new Instance(callback);
        return DdeNative.DMLERR_NO_ERROR;
    }

    public bool Uninitialize(int instanceId)
    {
        foreach (var conversation in _conversations.Values.Where(item => item.InstanceId == instanceId).ToArray())
        {
            _conversations.Remove(conversation.Handle);
        }

        return _instances.Remove(instanceId);
    }

    public nint CreateStringHandle(int instanceId, string value) => _instances[instanceId].Handle(value, ref _nextHandle);

    /// <summary>
    /// Frees nothing in this stub and only reports whether the instance holds the handle, unlike
    /// DdeFreeStringHandle, which releases the string handle.
    /// </summary>
    public bool FreeStringHandle(int instanceId, nint handle) => _instances.TryGetValue(instanceId, out var instance) && instance.Strings.ContainsValue(handle);

    public nint Connect(int instanceId, nint serviceHandle, nint topicHandle)
    {
        var instance = _instances[instanceId];
        var service = instance.Text(serviceHandle);
        var topic = instance.Text(topicHandle);
        if (!_running || !string.Equals(service, Service, StringComparison.OrdinalIgnoreCase) || topic is null || !_topics.Contains(topic))
        {
            instance.LastError = DdeNative.DMLERR_NO_CONV_ESTABLISHED;
            return 0;
        }

        var conversation = new Conversation(++_nextHandle, instanceId, topic);
        _conversations.Add(conversation.Handle, conversation);
        return conversation.Handle;
    }

    public bool Disconnect(nint conversationHandle) => _conversations.Remove(conversationHandle);

    /// <summary>
    /// The data, dataLength and timeoutMilliseconds arguments are ignored here, whereas
    /// DdeClientTransaction uses them and waits up to the timeout.
    /// </summary>
    public nint ClientTransaction(nint data, int dataLength, nint conversationHandle, nint itemHandle, int format, int transactionType, int timeoutMilliseconds)
    {
        if (!_conversations.TryGetValue(conversationHandle, out var conversation))
        {
            return 0;
        }

        var instance = _instances[conversation.InstanceId];
        var item = instance.Text(itemHandle);
        if (item is null || format != DdeNative.CF_TEXT)
        {
            instance.LastError = DdeNative.DMLERR_INVALIDPARAMETER;
            return 0;
        }

        if (transactionType == DdeNative.XTYP_ADVSTART)
        {
            conversation.Advised.Add(item);
            return 1;
        }

        if (transactionType == DdeNative.XTYP_REQUEST && _values.TryGetValue((conversation.Topic.ToUpperInvariant(), item.ToUpperInvariant()), out var value))
        {
            return NewData(value);
        }

        return 0;
    }

    public string ReadDataString(nint dataHandle) => _data.TryGetValue(dataHandle, out var value) ? value : "";

    /// <summary>
    /// The error is left in place here, unlike DdeGetLastError, which resets it to DMLERR_NO_ERROR
    /// after returning it.
    /// </summary>
    public int GetLastError(int instanceId) => _instances.TryGetValue(instanceId, out var instance) ? instance.LastError : DdeNative.DMLERR_DLL_NOT_INITIALIZED;

    private nint NewData(string value)
    {
        var handle = ++_nextHandle;
        _data[handle] = value;
        return handle;
    }

    private sealed class Instance(DdeNative.DdeCallback callback)
    {
        public DdeNative.DdeCallback Callback { get; } = callback;
        public Dictionary<string, nint> Strings { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int LastError { get; set; }

        public nint Handle(string value, ref nint nextHandle)
        {
            if (!Strings.TryGetValue(value, out var handle))
            {
                handle = ++nextHandle;
                Strings.Add(value, handle);
            }

            return handle;
        }

        public string? Text(nint handle) => Strings.FirstOrDefault(pair => pair.Value == handle).Key;
    }

    private sealed record Conversation(nint Handle, int InstanceId, string Topic)
    {
        public HashSet<string> Advised { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
