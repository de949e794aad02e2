/*
 * Keeps one DDE client conversation with a single service and topic alive on the thread that built
 * it, and manages a set of advise links keyed by item name. Start creates the DDEML instance and
 * string handles and connects at once. A failed connect or a server disconnect moves the state to
 * WaitingToConnect with a next attempt 10 seconds later, and the caller's periodic Tick retries
 * it. Once connected, the caller activates hotlinks one per call; each activation starts an advise
 * loop and asks for one snapshot. Pushed values come back through the native callback, which finds
 * the hotlink by its item string handle and calls that hotlink's delegate.
 */
namespace DDE.Api;

internal sealed class DdeConversationCore : IDisposable
{
    private readonly IDdeConversationNative _native;
    private readonly TimeProvider _timeProvider;
    private readonly string _service;
    private readonly string _topic;
    /// <summary>
    /// Held in a field so the delegate given to Initialize stays reachable for as long as this
    /// object lives, while DDEML may still call it.
    /// </summary>
    private readonly DdeNative.DdeCallback _callback;
    /// <summary>
    /// Captured in the constructor; public entry points and the callback compare against it, so the
    /// object must be created on the thread that will drive it.
    /// </summary>
    private readonly int _ownerThreadId;
    /// <summary>
    /// Item lookup ignores case, so registering "abc" after "ABC" returns the first hotlink.
    /// </summary>
    private readonly Dictionary<string, DdeConversationHotlink> _hotlinksByItem = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the item string handle passed to XTYP_ADVSTART, because advise callbacks identify
    /// the item only by that handle in hsz2.
    /// </summary>
    private readonly Dictionary<nint, DdeConversationHotlink> _hotlinksByHandle = [];
    /// <summary>
    /// Round-robin cursor into the hotlink array, so repeated activation calls move past items that
    /// were just tried.
    /// </summary>
    private int _nextActivationIndex;
    private nint _serviceHandle;
    private nint _topicHandle;
    private nint _conversationHandle;
    private int _instanceId;
    private bool _initialized;
    /// <summary>
    /// Set by the disconnect callback, which only marks hotlinks pending; item handles are freed
    /// later by Tick before it reconnects.
    /// </summary>
    private bool _hotlinkCleanupRequired;
    private bool _disposed;
    /// <summary>
    /// DateTimeOffset.MinValue means no attempt is scheduled, and Status reports it as null.
    /// </summary>
    private DateTimeOffset _nextAttemptAt;
    private DdeConversationState _state;
    private string? _lastError;
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);

    public DdeConversationCore(string service, string topic, IDdeConversationNative? native = null, TimeProvider? timeProvider = null)
    {
        _service = service;
        _topic = topic;
        _native = native ?? new Win32DdeConversationNative();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _callback = DdeCallback;
        _ownerThreadId = Environment.CurrentManagedThreadId;
    }

    public event EventHandler<DdeConversationStatus>? StatusChanged;
    public event EventHandler<DdeConversationHotlinkStatus>? HotlinkStatusChanged;

    public DdeConversationStatus Status => new(_state, _conversationHandle != nint.Zero, _nextAttemptAt == DateTimeOffset.MinValue ? null : _nextAttemptAt, _lastError);

    public bool IsConnected => _state == DdeConversationState.Connected && _conversationHandle != nint.Zero;

    /// <summary>
    /// A duplicate item returns the existing hotlink and drops the new delegate. The hotlink is
    /// only stored here; nothing is sent to the server until a later activation call.
    /// </summary>
    public DdeConversationHotlink RegisterHotlink(string item, Action<string, bool> valueReceived)
    {
        EnsureOwnerThread();
        ThrowIfDisposed();

        if (_hotlinksByItem.TryGetValue(item, out var existing))
        {
            return existing;
        }

        var result = new DdeConversationHotlink(item, valueReceived);
        _hotlinksByItem.Add(item, result);
        return result;
    }

    /// <summary>
    /// Only acts from Stopped, so calling it twice does nothing. The first connect is tried at
    /// once; if it fails, ScheduleRetry sets the next attempt 10 seconds out.
    /// </summary>
    public void Start()
    {
        EnsureOwnerThread();
        ThrowIfDisposed();

        if (_state != DdeConversationState.Stopped)
        {
            return;
        }

        SetState(DdeConversationState.WaitingToConnect, null, _timeProvider.GetUtcNow());
        TryConnect();
    }

    /// <summary>
    /// Must be called periodically. For example, if a connect fails at t=0 s, the next attempt is
    /// t=10 s; a Tick at t=5 s does nothing, and one at t=10 s or later retries.
    /// </summary>
    public void Tick()
    {
        EnsureOwnerThread();
        if (_disposed)
        {
            return;
        }

        if (_state == DdeConversationState.WaitingToConnect && _timeProvider.GetUtcNow() >= _nextAttemptAt)
        {
            // The instance is still initialized after a server disconnect, so old item handles are
            // freed under the current instance id before connecting again.
            if (_hotlinkCleanupRequired)
            {
                DeactivateHotlinks();
            }

            TryConnect();
        }
    }

    public void RequestActiveHotlinkSnapshots()
    {
        EnsureOwnerThread();
        ThrowIfDisposed();
        if (!IsConnected)
        {
            return;
        }

        foreach (var hotlink in GetInitialQuoteHotlinks())
        {
            RequestSnapshot(hotlink);
        }
    }

    /// <summary>
    /// Tries at most one pending hotlink per call, starting at the cursor and wrapping around. For
    /// example, with three hotlinks, a cursor of 1, index 1 active and index 2 pending, it
    /// activates index 2 and sets the cursor to 0. It returns true even when activation fails and
    /// the hotlink stays pending with an error; it returns false only when not connected or when
    /// nothing is pending.
    /// </summary>
    public bool TryActivateOnePendingHotlink()
    {
        EnsureOwnerThread();
        ThrowIfDisposed();
        if (!IsConnected)
        {
            return false;
        }

        var hotlinks = _hotlinksByItem.Values.ToArray();
        for (var offset = 0; offset < hotlinks.Length; offset++)
        {
            var index = (_nextActivationIndex + offset) % hotlinks.Length;
            var hotlink = hotlinks[index];
            if (hotlink.State != DdeConversationHotlinkState.Pending)
            {
                continue;
            }

            _nextActivationIndex = (index + 1) % hotlinks.Length;
            ActivateHotlink(hotlink);
            if (hotlink.State == DdeConversationHotlinkState.Active)
            {
                RequestSnapshot(hotlink);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Groups active hotlinks by the text before the last '.', ignoring case, and picks one per
    /// group: the one ending in ".125" if present, otherwise the first. For example, "A.101" and
    /// "A.125" yield only "A.125".
    /// </summary>
    private DdeConversationHotlink[] GetInitialQuoteHotlinks()
    {
        return _hotlinksByItem.Values
            .Where(item => item.State == DdeConversationHotlinkState.Active)
            .GroupBy(item => item.Item[..item.Item.LastIndexOf('.')], StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(item => item.Item.EndsWith(".125", StringComparison.Ordinal)) ?? group.First())
            .ToArray();
    }

    /// <summary>
    /// Works from Connected or WaitingToConnect. The conversation is closed first, then item
    /// handles are freed, then the topic and service handles; the instance is uninitialized last,
    /// because the earlier frees still need _instanceId.
    /// </summary>
    public void Stop()
    {
        EnsureOwnerThread();
        if (_state == DdeConversationState.Stopped)
        {
            return;
        }

        if (_conversationHandle != nint.Zero)
        {
            _native.Disconnect(_conversationHandle);
            _conversationHandle = nint.Zero;
        }

        DeactivateHotlinks();

        if (_topicHandle != nint.Zero)
        {
            _native.FreeStringHandle(_instanceId, _topicHandle);
            _topicHandle = nint.Zero;
        }

        if (_serviceHandle != nint.Zero)
        {
            _native.FreeStringHandle(_instanceId, _serviceHandle);
            _serviceHandle = nint.Zero;
        }

        if (_initialized)
        {
            _ = _native.Uninitialize(_instanceId);
            _initialized = false;
            _instanceId = 0;
        }

        SetState(DdeConversationState.Stopped, null, DateTimeOffset.MinValue);
    }

    private void TryConnect()
    {
        EnsureOwnerThread();
        var now = _timeProvider.GetUtcNow();

        // A failed initialization is handled like a failed connect, so Tick retries the whole
        // setup after the retry interval.
        if (!EnsureInitialized())
        {
            ScheduleRetry("DDE 初始化失敗。", now);
            return;
        }

        var connection = _native.Connect(_instanceId, _serviceHandle, _topicHandle);
        if (connection == nint.Zero)
        {
            ScheduleRetry(DdeException.FormatError(_native.GetLastError(_instanceId)), now);
            return;
        }

        _conversationHandle = connection;
        SetState(DdeConversationState.Connected, null, DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Does nothing once initialized. Both string handles must be created, or the instance is torn
    /// down and the next retry starts over from Initialize.
    /// </summary>
    private bool EnsureInitialized()
    {
        if (_initialized)
        {
            return true;
        }

        var instanceId = 0;
        var result = _native.Initialize(ref instanceId, _callback);
        if (result != DdeNative.DMLERR_NO_ERROR)
        {
            _lastError = DdeException.FormatError(result);
            return false;
        }

        _instanceId = instanceId;
        _serviceHandle = _native.CreateStringHandle(_instanceId, _service);
        _topicHandle = _native.CreateStringHandle(_instanceId, _topic);
        _initialized = _serviceHandle != nint.Zero && _topicHandle != nint.Zero;
        if (!_initialized)
        {
            // DdeUninitialize 一併釋放已建立的字串 handle；下次重試重新初始化。
            _ = _native.Uninitialize(_instanceId);
            _serviceHandle = nint.Zero;
            _topicHandle = nint.Zero;
            _instanceId = 0;
        }

        return _initialized;
    }

    private nint DdeCallback(int uType, int uFmt, nint hConv, nint hsz1, nint hsz2, nint hData, nint dwData1, nint dwData2)
    {
        // A call from any other thread is ignored and gets a zero result.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            return nint.Zero;
        }

        // The masked type is compared with masked constants, so flag bits in uType do not affect
        // the match.
        var callbackType = uType & DdeNative.XTYP_MASK;
        // Advise data for a known item handle is read as text; blank values are dropped. The
        // delegate gets false here and true from RequestSnapshot, which separates pushed updates
        // from snapshots. DDE_FACK acknowledges the data.
        if (callbackType == (DdeNative.XTYP_ADVDATA & DdeNative.XTYP_MASK) && _hotlinksByHandle.TryGetValue(hsz2, out var hotlink))
        {
            var value = _native.ReadDataString(hData);
            if (!string.IsNullOrWhiteSpace(value))
            {
                hotlink.HasReceivedValue = true;
                hotlink.ValueReceived(value, false);
            }

            return new nint(DdeNative.DDE_FACK);
        }

        // A zero hConv is treated as this conversation. Item handles stay on their hotlinks, so
        // the next Tick can free them.
        if (callbackType == (DdeNative.XTYP_DISCONNECT & DdeNative.XTYP_MASK) && (hConv == nint.Zero || hConv == _conversationHandle))
        {
            _conversationHandle = nint.Zero;
            MarkHotlinksPending();
            _hotlinksByHandle.Clear();
            _hotlinkCleanupRequired = true;
            ScheduleRetry("DDE conversation 已斷線。", _timeProvider.GetUtcNow());
        }

        return nint.Zero;
    }

    /// <summary>
    /// Clears the handle so IsConnected turns false at once; Tick compares its clock with the now +
    /// 10 s stored here.
    /// </summary>
    private void ScheduleRetry(string error, DateTimeOffset now)
    {
        _conversationHandle = nint.Zero;
        SetState(DdeConversationState.WaitingToConnect, error, now.Add(RetryInterval));
    }

    /// <summary>
    /// Creates a string handle for the item and sends XTYP_ADVSTART with a 2000 ms timeout. On
    /// failure the handle is freed and the hotlink stays pending with the error. On success the
    /// handle is kept on the hotlink and in _hotlinksByHandle for the callback.
    /// </summary>
    private void ActivateHotlink(DdeConversationHotlink hotlink)
    {
        if (!IsConnected || hotlink.State == DdeConversationHotlinkState.Active)
        {
            return;
        }

        var itemHandle = _native.CreateStringHandle(_instanceId, hotlink.Item);
        if (itemHandle == nint.Zero)
        {
            SetHotlinkState(hotlink, DdeConversationHotlinkState.Pending, "無法建立 DDE item handle。");
            return;
        }

        var result = _native.ClientTransaction(nint.Zero, 0, _conversationHandle, itemHandle, DdeNative.CF_TEXT, DdeNative.XTYP_ADVSTART, 2000);
        if (result == nint.Zero)
        {
            _ = _native.FreeStringHandle(_instanceId, itemHandle);
            SetHotlinkState(hotlink, DdeConversationHotlinkState.Pending, DdeException.FormatError(_native.GetLastError(_instanceId)));
            return;
        }

        hotlink.ItemHandle = itemHandle;
        _hotlinksByHandle[itemHandle] = hotlink;
        SetHotlinkState(hotlink, DdeConversationHotlinkState.Active, null);
    }

    /// <summary>
    /// A synchronous XTYP_REQUEST with a 1000 ms timeout, run only for active hotlinks that hold an
    /// item handle. A zero result or blank text does not call the delegate.
    /// </summary>
    private void RequestSnapshot(DdeConversationHotlink hotlink)
    {
        if (!IsConnected || hotlink.ItemHandle == nint.Zero || hotlink.State != DdeConversationHotlinkState.Active)
        {
            return;
        }

        var result = _native.ClientTransaction(nint.Zero, 0, _conversationHandle, hotlink.ItemHandle, DdeNative.CF_TEXT, DdeNative.XTYP_REQUEST, 1000);
        if (result != nint.Zero)
        {
            var value = _native.ReadDataString(result);
            if (!string.IsNullOrWhiteSpace(value))
            {
                hotlink.HasReceivedValue = true;
                hotlink.ValueReceived(value, true);
            }
        }
    }

    /// <summary>
    /// Frees every item handle still held and returns all hotlinks to pending. This also clears the
    /// cleanup flag, so Tick does it only once per disconnect.
    /// </summary>
    private void DeactivateHotlinks()
    {
        foreach (var hotlink in _hotlinksByItem.Values)
        {
            if (hotlink.ItemHandle != nint.Zero)
            {
                _ = _native.FreeStringHandle(_instanceId, hotlink.ItemHandle);
                hotlink.ItemHandle = nint.Zero;
            }

            hotlink.HasReceivedValue = false;
            SetHotlinkState(hotlink, DdeConversationHotlinkState.Pending, "等待 DDE conversation 恢復。");
        }

        _hotlinksByHandle.Clear();
        _hotlinkCleanupRequired = false;
    }

    /// <summary>
    /// Unlike DeactivateHotlinks, this leaves item handles in place; they are freed later outside
    /// the callback.
    /// </summary>
    private void MarkHotlinksPending()
    {
        foreach (var hotlink in _hotlinksByItem.Values)
        {
            hotlink.HasReceivedValue = false;
            SetHotlinkState(hotlink, DdeConversationHotlinkState.Pending, "等待 DDE conversation 恢復。");
        }
    }

    /// <summary>
    /// Raises the event only when the state or error text changes, so repeated pending marks with
    /// the same message stay silent.
    /// </summary>
    private void SetHotlinkState(DdeConversationHotlink hotlink, DdeConversationHotlinkState state, string? error)
    {
        if (hotlink.State == state && string.Equals(hotlink.LastError, error, StringComparison.Ordinal))
        {
            return;
        }

        hotlink.State = state;
        hotlink.LastError = error;
        HotlinkStatusChanged?.Invoke(this, new DdeConversationHotlinkStatus(hotlink.Item, state, error));
    }

    /// <summary>
    /// The fields are assigned before the event fires, so handlers reading Status see the new
    /// values.
    /// </summary>
    private void SetState(DdeConversationState state, string? error, DateTimeOffset nextAttemptAt)
    {
        var changed = _state != state || !string.Equals(_lastError, error, StringComparison.Ordinal) || _nextAttemptAt != nextAttemptAt;
        _state = state;
        _lastError = error;
        _nextAttemptAt = nextAttemptAt;

        if (changed)
        {
            StatusChanged?.Invoke(this, Status);
        }
    }

    private void EnsureOwnerThread()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            throw new InvalidOperationException("DDE SDK 必須由建立它的 WPF 主 Dispatcher 執行緒呼叫。");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Stop runs before the flag is set. If Stop throws on the wrong thread, the object stays
    /// undisposed and can be disposed again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }
}

internal sealed record DdeConversationStatus(DdeConversationState State, bool IsConnected, DateTimeOffset? NextAttemptAt, string? LastError);

/// <summary>
/// Per-item handle returned by RegisterHotlink. Callers read its state; the core alone changes it,
/// and ItemHandle is non-zero only while the advise link is started.
/// </summary>
internal sealed class DdeConversationHotlink
{
    internal DdeConversationHotlink(string item, Action<string, bool> valueReceived)
    {
        Item = item;
        ValueReceived = valueReceived;
    }

    public string Item { get; }
    public DdeConversationHotlinkState State { get; internal set; }
    public string? LastError { get; internal set; }
    public bool HasReceivedValue { get; internal set; }
    internal Action<string, bool> ValueReceived { get; }
    internal nint ItemHandle { get; set; }
}

internal sealed record DdeConversationHotlinkStatus(string Item, DdeConversationHotlinkState State, string? LastError);
