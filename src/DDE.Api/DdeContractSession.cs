/*
 * Runs one client DDE conversation for a contract. ConnectAndStart initializes DDE, connects to
 * the service and topic, starts an advise loop for each field, then requests each field's current
 * value. DdeCallback only copies incoming text into a bounded channel, and disconnect notices
 * travel through the same channel as a marker update. One background worker drains the channel,
 * applies each value to the shared Snapshot under _snapshotSync and raises QuoteReceived with a
 * clone. Whichever of ConnectAndStart or Dispose is called first fixes the owner thread, and both
 * must then run on it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace DDE.Api;

/// <summary>
/// Owns one DDE conversation and keeps the callback work bounded.  Dispose must
/// run on the same thread that initialized DDE.
/// </summary>
public sealed class DdeContractSession : IDdeContractSession
{
    /// <summary>
    /// With DropOldest, a full queue discards its oldest pending update instead of making the
    /// callback wait, so bursts of 8192 or more updates lose the oldest values.
    /// </summary>
    private const int UpdateQueueCapacity = 8192;
    private readonly string _service;
    private readonly string _topic;
    private readonly Action<string>? _diagnosticLog;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable for the session's
    /// lifetime; native code keeps only a function pointer.
    /// </summary>
    private readonly DdeNative.DdeCallback _callback;
    private readonly List<DdeHotlink> _hotlinks = new();
    /// <summary>
    /// Caches the item string handle sent in each callback to its field, so most callbacks skip a
    /// string query. Filled by StartHotlink and by TryResolveField on a cache miss.
    /// </summary>
    private readonly Dictionary<nint, DdeQuoteField> _fieldsByItemHandle = new();
    /// <summary>
    /// Guards Snapshot and _conversationHandle, which the owner thread, the worker and any caller
    /// of GetSnapshot or PublishStatus touch.
    /// </summary>
    private readonly object _snapshotSync = new();
    private readonly Channel<DdeRawUpdate> _updates;
    private readonly CancellationTokenSource _workerShutdown = new();
    private readonly Task _updateWorker;
    private nint _serviceHandle;
    private nint _topicHandle;
    private nint _conversationHandle;
    private int _instanceId;
    /// <summary>
    /// These counters and tick values are written with Interlocked on the callback and worker
    /// threads and read by GetDiagnostics without taking the lock.
    /// </summary>
    private long _callbackCount;
    private long _queuedUpdateCount;
    private long _processedUpdateCount;
    private long _rejectedUpdateCount;
    private long _lastCallbackUtcTicks;
    private long _lastProcessedUtcTicks;
    /// <summary>
    /// Zero means no owner yet. EnsureOwnerThread sets it once, and it never changes afterwards.
    /// </summary>
    private int _ownerThreadId;
    private bool _disposed;

    public DdeContractSession(
        string service,
        string topic,
        DdeContractInfo contract,
        Action<string>? diagnosticLog = null)
    {
        _service = service;
        _topic = topic;
        _diagnosticLog = diagnosticLog;
        Contract = contract;
        _callback = DdeCallback;
        _updates = Channel.CreateBounded<DdeRawUpdate>(new BoundedChannelOptions(UpdateQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        Snapshot = CreateSnapshot(contract);
        // The worker starts here, before any connection, and waits on an empty channel until
        // ConnectAndStart or the callback writes to it.
        _updateWorker = Task.Run(() => ProcessUpdatesAsync(_workerShutdown.Token));
    }

    internal static DdeQuoteSnapshot CreateSnapshot(DdeContractInfo contract) => new DdeQuoteSnapshot
    {
        Contract = contract.Contract,
        Symbol = contract.ProviderSymbol,
        DaysToExpiry = contract.DaysToExpiry,
        Status = "等待訂閱"
    };

    public event EventHandler<DdeQuoteSnapshot>? QuoteReceived;
    public DdeContractInfo Contract { get; }
    public bool IsConnected
    {
        // A handle zeroed by a disconnect callback or by Dispose reports false even though the
        // instance may still be initialized.
        get { lock (_snapshotSync) return _conversationHandle != IntPtr.Zero && !_disposed; }
    }
    public DdeQuoteSnapshot Snapshot { get; }

    public void ConnectAndStart()
    {
        EnsureOwnerThread(nameof(ConnectAndStart));
        ThrowIfDisposed();
        if (IsConnected) return;
        // DDE delivers callbacks for this instance to the thread that initializes it, which is why
        // DdeCallback only accepts work on the owner thread.
        var result = DdeNative.DdeInitialize(ref _instanceId, _callback, DdeNative.APPCMD_CLIENTONLY, 0);
        if (result != DdeNative.DMLERR_NO_ERROR) throw new DdeException("DDE 初始化失敗。", result);
        _serviceHandle = CreateStringHandle(_service);
        _topicHandle = CreateStringHandle(_topic);
        _conversationHandle = DdeNative.DdeConnect(_instanceId, _serviceHandle, _topicHandle, IntPtr.Zero);
        if (_conversationHandle == IntPtr.Zero)
            throw new DdeException("DDE 連線失敗。", DdeNative.DdeGetLastError(_instanceId));
        // The status change is not published here; consumers first hear from the session when the
        // first queued value is processed.
        lock (_snapshotSync)
        {
            Snapshot.ConnectedAt = DateTimeOffset.Now;
            Snapshot.Status = "等待報價";
        }
        // hotlink先建立，再request snapshot，避免「先讀值、後建立hotlink」之間漏changed事件。
        foreach (var field in Contract.SupportedFields ?? DdeQuoteFields.HotlinkFields)
            StartHotlink(field);
        // Each request result is queued with IsRequest set, so the worker applies it after any
        // hotlink data already waiting in the queue.
        foreach (var hotlink in _hotlinks)
            RequestSnapshot(hotlink);
    }

    public DdeQuoteSnapshot GetSnapshot()
    {
        lock (_snapshotSync) return Snapshot.Clone();
    }

    public DdeSessionDiagnostics GetDiagnostics()
    {
        return new DdeSessionDiagnostics(
            Interlocked.Read(ref _callbackCount),
            Interlocked.Read(ref _queuedUpdateCount),
            Interlocked.Read(ref _processedUpdateCount),
            Interlocked.Read(ref _rejectedUpdateCount),
            ReadTimestamp(ref _lastCallbackUtcTicks),
            ReadTimestamp(ref _lastProcessedUtcTicks));
    }

    private void StartHotlink(DdeQuoteField field)
    {
        // On success the item handle is kept in _hotlinks and the lookup map. It is not freed
        // individually; it is released when Dispose uninitializes the instance.
        var item = Contract.BuildItem(field);
        var itemHandle = CreateStringHandle(item);
        try
        {
            // XTYP_ADVSTART asks the server to push changes for this item. The call waits up to
            // 2000 ms, and a zero return means the server refused or timed out.
            var ack = DdeNative.DdeClientTransaction(IntPtr.Zero, 0, _conversationHandle, itemHandle,
                DdeNative.CF_TEXT, DdeNative.XTYP_ADVSTART,
                2000, IntPtr.Zero);
            if (ack == IntPtr.Zero)
            {
                var error = DdeNative.DdeGetLastError(_instanceId);
                throw new DdeException("DDE hotlink 啟動失敗：" + item, error);
            }
            _hotlinks.Add(new DdeHotlink(field, item, itemHandle));
            _fieldsByItemHandle[itemHandle] = field;
        }
        catch
        {
            FreeStringHandle(itemHandle);
            throw;
        }
    }

    private void RequestSnapshot(DdeHotlink hotlink)
    {
        // A synchronous one-shot read with a 1000 ms timeout. A zero handle, for example after a
        // timeout, leaves that field unset without an error.
        var data = DdeNative.DdeClientTransaction(IntPtr.Zero, 0, _conversationHandle, hotlink.ItemHandle,
            DdeNative.CF_TEXT, DdeNative.XTYP_REQUEST, 1000, IntPtr.Zero);
        if (data == IntPtr.Zero) return;
        try
        {
            // The data handle returned by a request belongs to the client, so the finally block
            // frees it whatever happens while reading.
            var value = DdeNative.ReadDataString(data);
            if (!string.IsNullOrWhiteSpace(value))
                _updates.Writer.TryWrite(new DdeRawUpdate(hotlink.Field, value, DateTimeOffset.Now, true, false));
        }
        finally { DdeNative.DdeFreeDataHandle(data); }
    }

    private nint DdeCallback(int uType, int uFmt, nint hConv, nint hsz1, nint hsz2, nint hData,
        nint dwData1, nint dwData2)
    {
        // 這個callback可能來自DDE回呼執行緒。嚴禁在DDE callback中dispose
        // conversation或啟動新的DDE request；callback只複製資料並快速返回。
        if (!IsOwnerThread())
        {
            Interlocked.Increment(ref _rejectedUpdateCount);
            return DdeNative.DDE_FACK;
        }
        // The transaction type carries flag bits, so both sides are masked to compare only the
        // type itself.
        var type = uType & DdeNative.XTYP_MASK;
        if (type == (DdeNative.XTYP_ADVDATA & DdeNative.XTYP_MASK))
        {
            Interlocked.Increment(ref _callbackCount);
            Interlocked.Exchange(ref _lastCallbackUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
            try
            {
                var accepted = false;
                // For XTYP_ADVDATA, hsz2 is the item string handle, which identifies the field.
                if (TryResolveField(hsz2, out var field))
                {
                    var value = DdeNative.ReadDataString(hData);
                    if (!string.IsNullOrWhiteSpace(value) &&
                        _updates.Writer.TryWrite(new DdeRawUpdate(field, value, DateTimeOffset.Now, false)))
                    {
                        Interlocked.Increment(ref _queuedUpdateCount);
                        accepted = true;
                    }
                }
                if (!accepted)
                    Interlocked.Increment(ref _rejectedUpdateCount);
            }
            catch
            {
                // An exception from reading or resolving must not escape into native code; it is
                // counted as rejected, and the update is still acknowledged.
                Interlocked.Increment(ref _rejectedUpdateCount);
            }
            return DdeNative.DDE_FACK;
        }
        if (type == (DdeNative.XTYP_DISCONNECT & DdeNative.XTYP_MASK))
        {
            // The conversation is already gone, so never send ADVSTOP. The dedicated worker
            // publishes the status; the owner thread still performs final handle cleanup.
            lock (_snapshotSync) _conversationHandle = IntPtr.Zero;
            _updates.Writer.TryWrite(DdeRawUpdate.CreateDisconnect(DateTimeOffset.Now));
            return DdeNative.DDE_FACK;
        }
        // Zero is returned for every other transaction type.
        return IntPtr.Zero;
    }

    /// <summary>
    /// On a cache miss, the item name is read back from the handle, and the text after its last '.'
    /// is parsed as a field code. Names without a '.' or with an unknown code are not resolved. A
    /// resolved handle is cached for later callbacks.
    /// </summary>
    private bool TryResolveField(nint itemHandle, out DdeQuoteField field)
    {
        if (_fieldsByItemHandle.TryGetValue(itemHandle, out field)) return true;
        var item = DdeNative.QueryString(_instanceId, itemHandle);
        var separator = item.LastIndexOf('.');
        if (separator >= 0 && DdeQuoteFields.TryParseCode(item[(separator + 1)..], out field))
        {
            _fieldsByItemHandle[itemHandle] = field;
            return true;
        }
        field = default;
        return false;
    }

    private async Task ProcessUpdatesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Matches SingleReader in the channel options. Handlers of QuoteReceived therefore run
            // on this worker's thread-pool thread, not on the owner thread.
            await foreach (var update in _updates.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    if (update.IsDisconnect)
                        PublishDisconnect();
                    else
                    {
                        PublishFieldUpdate(update.Field, update.Value, update.ReceivedAt, update.IsRequest);
                        // 只有hotlink更新列入已處理數；初始化snapshot request不列入。
                        if (!update.IsRequest)
                        {
                            // Only hotlink updates count as processed. A request result placed
                            // through RequestSnapshot's TryWrite also never adds to
                            // _queuedUpdateCount.
                            Interlocked.Increment(ref _processedUpdateCount);
                            Interlocked.Exchange(ref _lastProcessedUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
                        }
                    }
                }
                catch
                {
                    // 單欄位轉換失敗不可停止後續UpdatedAt/Last/狀態更新。
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PublishDisconnect()
    {
        DdeQuoteSnapshot snapshot;
        lock (_snapshotSync)
        {
            // Field values such as Bid and Last are kept; only the per-update markers are cleared,
            // so consumers can tell a status-only event apart.
            Snapshot.ReceivedAt = DateTimeOffset.Now;
            Snapshot.Status = "DDE 已斷線";
            Snapshot.IsStatusOnly = true;
            Snapshot.CurrentField = null;
            Snapshot.CurrentLast = null;
            Snapshot.CurrentTotalVolume = null;
            snapshot = Snapshot.Clone();
        }
        // The event is raised after the lock is released and with a clone, so handlers neither
        // hold the lock nor see later changes.
        QuoteReceived?.Invoke(this, snapshot);
    }

    /// <summary>更新狀態文字並通知消費者狀態已改變。</summary>
    public DdeQuoteSnapshot PublishStatus(string status)
    {
        DdeQuoteSnapshot snapshot;
        lock (_snapshotSync)
        {
            Snapshot.Status = status;
            Snapshot.IsStatusOnly = true;
            Snapshot.CurrentField = null;
            Snapshot.CurrentLast = null;
            Snapshot.CurrentTotalVolume = null;
            snapshot = Snapshot.Clone();
        }
        QuoteReceived?.Invoke(this, snapshot);
        return snapshot;
    }

    private void PublishFieldUpdate(DdeQuoteField field, string value, DateTimeOffset receivedAt, bool isRequest)
    {
        DdeQuoteSnapshot snapshot;
        lock (_snapshotSync)
        {
            snapshot = ApplyFieldUpdate(Snapshot, Contract, field, value, receivedAt, isRequest);
        }
        QuoteReceived?.Invoke(this, snapshot);
    }

    /// <summary>把一個欄位值寫進 snapshot 並回傳其副本；DdeSharedSubscription 共用同一規則。</summary>
    internal static DdeQuoteSnapshot ApplyFieldUpdate(DdeQuoteSnapshot snapshot, DdeContractInfo contract, DdeQuoteField field, string value, DateTimeOffset receivedAt, bool isRequest)
    {
        // The caller must hold whatever lock protects the snapshot. The live object is changed in
        // place, and only the returned clone is handed out.
        snapshot.DaysToExpiry = contract.DaysToExpiry;
        snapshot.ReceivedAt = receivedAt;
        if (!isRequest) snapshot.LastHotlinkAt = receivedAt;
        snapshot.Status = isRequest ? "已取得快照" : "報價中";
        snapshot.IsRequest = isRequest;
        snapshot.IsStatusOnly = false;
        snapshot.CurrentField = field;
        // CurrentLast and CurrentTotalVolume are reset on every update and set again only by a
        // hotlink Last or TotalVolume. As a result, a snapshot request or any other field always
        // publishes them as null.
        snapshot.CurrentLast = null;
        snapshot.CurrentTotalVolume = null;
        switch (field)
        {
            // A value that fails to parse overwrites the stored value with null instead of keeping
            // the previous number.
            case DdeQuoteField.Bid: snapshot.Bid = ParseDecimal(value); break;
            case DdeQuoteField.Ask: snapshot.Ask = ParseDecimal(value); break;
            case DdeQuoteField.Last:
                snapshot.Last = ParseDecimal(value);
                if (!isRequest) snapshot.CurrentLast = snapshot.Last;
                break;
            case DdeQuoteField.Open: snapshot.Open = ParseDecimal(value); break;
            case DdeQuoteField.PreviousClose: snapshot.PreviousClose = ParseDecimal(value); break;
            case DdeQuoteField.Change: snapshot.Change = ParseDecimal(value); break;
            // For example, "-1.25%" becomes "-1.25" and parses to -1.25.
            case DdeQuoteField.ChangePercent: snapshot.ChangePercent = ParseDecimal(value.Replace("%", "", StringComparison.Ordinal)); break;
            case DdeQuoteField.TotalVolume:
                snapshot.TotalVolume = ParseLong(value);
                if (!isRequest) snapshot.CurrentTotalVolume = snapshot.TotalVolume;
                break;
        }
        return snapshot.Clone();
    }

    private nint CreateStringHandle(string value)
    {
        var handle = DdeNative.DdeCreateStringHandle(_instanceId, value, DdeNative.CP_WINANSI);
        if (handle == IntPtr.Zero)
            throw new DdeException("DDE 字串 handle 建立失敗：" + value, DdeNative.DdeGetLastError(_instanceId));
        return handle;
    }

    /// <summary>
    /// Only sign, decimal point and thousands separators are allowed. For example, " 1,234.5 " is
    /// trimmed and its commas are removed, giving 1234.5, while exponent or currency text yields
    /// null.
    /// </summary>
    private static decimal? ParseDecimal(string value)
    {
        return decimal.TryParse(NormalizeNumber(value),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out var result)
            ? result : null;
    }

    private static long? ParseLong(string value)
    {
        return long.TryParse(NormalizeNumber(value), NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    private static string NormalizeNumber(string? value) => (value ?? "").Trim().Replace(",", "", StringComparison.Ordinal);

    /// <summary>
    /// Zero means the tick value has never been written, so it maps to null instead of year-one
    /// UTC.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(ref long utcTicks)
    {
        var ticks = Interlocked.Read(ref utcTicks);
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(DdeContractSession));
    }

    public void Dispose()
    {
        EnsureOwnerThread(nameof(Dispose));
        if (_disposed) return;
        // Setting the flag first makes a repeated Dispose return early and makes IsConnected
        // report false.
        _disposed = true;
        // Cancelling and completing the writer ends the worker. Any further callback write fails
        // and is counted as rejected.
        _workerShutdown.Cancel();
        _updates.Writer.TryComplete();
        nint conversation;
        // The handle is swapped out under the lock so that IsConnected, and a disconnect callback
        // racing with this, see zero while DdeDisconnect runs.
        lock (_snapshotSync)
        {
            conversation = _conversationHandle;
            _conversationHandle = IntPtr.Zero;
        }
        if (conversation != IntPtr.Zero)
        {
            LogDiagnostic(Contract.Contract + "：開始 DdeDisconnect conversation。");
            var disconnected = DdeNative.DdeDisconnect(conversation);
            LogDiagnostic(Contract.Contract + "：DdeDisconnect 完成。Success=" + disconnected.ToString());
        }
        // The token source is disposed only after the worker has finished, because the worker
        // still reads its token until it observes the cancellation.
        _updateWorker.ContinueWith(
            _ => { _workerShutdown.Dispose(); },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // String handles are freed before DdeUninitialize, because FreeStringHandle does nothing
        // once _instanceId is zero.
        FreeStringHandle(_serviceHandle);
        FreeStringHandle(_topicHandle);
        // _instanceId stays zero if ConnectAndStart never ran or failed inside DdeInitialize.
        if (_instanceId != 0)
        {
            LogDiagnostic(Contract.Contract + "：開始 DdeUninitialize instance。");
            var uninitialized = DdeNative.DdeUninitialize(_instanceId);
            LogDiagnostic(Contract.Contract + "：DdeUninitialize 完成。Success=" + uninitialized.ToString());
            _instanceId = 0;
        }
        _hotlinks.Clear();
        _fieldsByItemHandle.Clear();
        _serviceHandle = IntPtr.Zero;
        _topicHandle = IntPtr.Zero;
    }

    private void EnsureOwnerThread(string operation)
    {
        // The first caller claims ownership through the compare-exchange, and racing first callers
        // agree on one winner. For example, after ConnectAndStart on thread 5, Dispose on thread 7
        // throws.
        var current = Environment.CurrentManagedThreadId;
        var owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0)
        {
            Interlocked.CompareExchange(ref _ownerThreadId, current, 0);
            owner = Volatile.Read(ref _ownerThreadId);
        }
        if (owner != current)
        {
            throw new InvalidOperationException(
                $"DDE operation '{operation}' must run on owner thread {owner}, but ran on {current}.");
        }
    }

    private bool IsOwnerThread()
    {
        var owner = Volatile.Read(ref _ownerThreadId);
        return owner != 0 && owner == Environment.CurrentManagedThreadId;
    }

    private void LogDiagnostic(string message)
    {
        // Diagnostics must never disturb quote delivery or interrupt cleanup.
        try { _diagnosticLog?.Invoke(message); }
        catch { }
    }

    private void FreeStringHandle(nint handle)
    {
        // Does nothing for a zero handle or after the instance is gone, so Dispose can call it for
        // handles that were never created.
        if (_instanceId != 0 && handle != IntPtr.Zero)
            DdeNative.DdeFreeStringHandle(_instanceId, handle);
    }

    private sealed record DdeHotlink(DdeQuoteField Field, string Item, nint ItemHandle);
    /// <summary>
    /// IsDisconnect marks a status-only item with a default field and an empty value; the worker
    /// checks it before reading the other members.
    /// </summary>
    private readonly record struct DdeRawUpdate(DdeQuoteField Field, string Value,
        DateTimeOffset ReceivedAt, bool IsRequest, bool IsDisconnect = false)
    {
        public static DdeRawUpdate CreateDisconnect(DateTimeOffset receivedAt) =>
            new(default, "", receivedAt, false, true);
    }
}
