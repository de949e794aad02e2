/*
 * Serves quotes over a named pipe as newline-delimited JSON messages. An accept loop creates one
 * pipe instance per connection and greets each client with a hello. It then starts a reader task
 * for subscribe, unsubscribe, status and shutdown requests, plus a writer task that drains that
 * client's queue. Quote and health events from the quote manager are fanned out under _sync, the
 * lock that also guards the client list and each client's subscriptions. The latest quote per
 * symbol is kept so it can be saved to the cache on Dispose and loaded again on Start.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DDE.Api;

namespace DDE.PriceProvider;

/// <summary>
/// manifest 宣告的 IPC：named pipe 上一行一個 UTF-8 JSON 物件（camelCase，type 為訊息種類）。
/// 每個客戶端有自己的送出佇列，慢或已離線的客戶端不會卡住 UI 執行緒或其他客戶端。
/// </summary>
internal sealed class DdePipeServer : IDisposable
{
    internal const string PipeName = "Ralrevel.PriceProvider.DDE.v1";
    /// <summary>
    /// Once a client's queue holds 8192 unsent messages, each new message drops the oldest one
    /// instead of blocking the sender.
    /// </summary>
    private const int ClientQueueCapacity = 8192;
    /// <summary>
    /// Web defaults give camelCase property names such as providerSymbol and alreadyActive, which
    /// clients read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IDdeQuoteManager _quoteManager;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards _clients, _latestBySymbol, _disposed and every client's Subscriptions; sends made
    /// while holding it keep message order consistent across threads.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<PipeClient> _clients = [];
    /// <summary>
    /// The last snapshot seen for each provider symbol, matched without regard to case; it is
    /// seeded from the cache and written back on Dispose.
    /// </summary>
    private readonly Dictionary<string, DdeQuoteSnapshot> _latestBySymbol = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Loaded once in Start and only read afterwards, as the fallback when the manager has no
    /// priced snapshot.
    /// </summary>
    private IReadOnlyDictionary<string, DdeQuoteSnapshot> _cachedSnapshots = new Dictionary<string, DdeQuoteSnapshot>();
    private bool _started;
    private bool _disposed;

    public DdePipeServer(IDdeQuoteManager quoteManager, Action<string> log)
    {
        _quoteManager = quoteManager;
        _log = log;
    }

    public event EventHandler? ActiveSubscriptionsChanged;
    public event EventHandler? ClientConnectionsChanged;
    public event EventHandler? ShutdownRequested;

    public static string ProviderVersion => PriceProvider.ProviderVersion.Value;

    public int SubscriptionCount
    {
        get
        {
            lock (_sync) return CountContracts();
        }
    }

    public int ConnectedClientCount
    {
        get
        {
            lock (_sync) return _clients.Count;
        }
    }

    public void Start()
    {
        // The cache is loaded before the event handlers attach, so live quotes that arrive
        // afterwards overwrite cached entries rather than the reverse.
        _cachedSnapshots = DdeSnapshotCacheStore.Load();
        lock (_sync)
        {
            foreach (var pair in _cachedSnapshots) _latestBySymbol[pair.Key] = pair.Value;
        }

        _quoteManager.QuoteReceived += QuoteManager_QuoteReceived;
        _quoteManager.DdeServerHealthChanged += QuoteManager_DdeServerHealthChanged;
        _started = true;
        // The accept loop runs on the thread pool and ends when Dispose cancels _shutdown.
        _ = Task.Run(() => AcceptClientsAsync(_shutdown.Token));
        _log("Pipe 服務已啟動：" + PipeName);
    }

    private async Task AcceptClientsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                // A new server instance for each connection, up to the system maximum, lets
                // several clients connect at once.
                stream = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await stream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any failure, including cancellation at shutdown, ends the accept loop for good;
                // only failures outside shutdown are logged.
                stream?.Dispose();
                if (!cancellationToken.IsCancellationRequested) _log("Pipe 停止接受連線：" + exception.Message);
                return;
            }

            var client = new PipeClient(stream);
            lock (_sync)
            {
                // Checked under the lock because Dispose clears _clients under the same lock; a
                // connection accepted during shutdown is closed instead of being added to a list
                // nothing will clear again.
                if (_disposed)
                {
                    client.Close();
                    return;
                }

                _clients.Add(client);
            }

            // Queued before the serve task reads any request, so hello comes before every reply to
            // this client's own messages.
            client.Send(Message("hello", new { protocolName = ProviderIdentityRegistration.ProtocolName, protocolMajor = ProviderIdentityRegistration.ProtocolMajor, providerId = ProviderIdentityRegistration.ProviderId, version = ProviderVersion }));
            ClientConnectionsChanged?.Invoke(this, EventArgs.Empty);
            _ = Task.Run(() => ServeClientAsync(client));
        }
    }

    private async Task ServeClientAsync(PipeClient client)
    {
        // The writer loop runs on its own and closes the client when it stops, which also cancels
        // the read loop below.
        _ = Task.Run(client.WriteQueuedAsync);
        try
        {
            using var reader = new StreamReader(client.Stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            // ReadLineAsync returns null at end of stream, which ends the loop; Closing cancels a
            // pending read once the client is closed.
            while (await reader.ReadLineAsync(client.Closing).ConfigureAwait(false) is { } line)
            {
                // Messages from one client are handled one at a time, in the order received,
                // because each one is awaited before the next line is read.
                await HandleMessageAsync(client, line).ConfigureAwait(false);
            }
        }
        catch
        {
            // 客戶端離線或 Provider 關閉。
        }
        finally
        {
            // Runs on every exit path, so a disconnect releases the client's subscriptions unless
            // Dispose has already removed the client.
            RemoveClient(client);
        }
    }

    private async Task HandleMessageAsync(PipeClient client, string line)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, is rejected in the same way as
            // malformed text.
            var message = JsonNode.Parse(line) as JsonObject ?? throw new InvalidDataException("訊息必須是 JSON 物件。");
            var type = RequiredString(message, "type");
            switch (type)
            {
                case "subscribe":
                    // symbol is optional; a missing property converts to null, so the manager
                    // receives null.
                    await SubscribeAsync(client, RequiredString(message, "contract"), (string?)message["symbol"]).ConfigureAwait(false);
                    break;
                case "unsubscribe":
                    // The canonical form makes the reply name the contract as subscribe reported
                    // it, turning txf209912 into TXF209912; the reply is sent even when the client
                    // held no such subscription.
                    var contract = Canonical(RequiredString(message, "contract"));
                    client.Send(Message("unsubscribed", new { contract }));
                    Release(client, [contract]);
                    break;
                case "status":
                    client.Send(Message("status", BuildStatus()));
                    break;
                case "shutdown":
                    _log("客戶端要求關閉 DDE Provider。");
                    // Only raises the event; the pipe and its subscriptions stay in place.
                    ShutdownRequested?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    throw new InvalidDataException("未知的訊息類型：" + type);
            }
        }
        catch (Exception exception)
        {
            // Every failure, from bad JSON to a failed subscription, becomes an error reply
            // carrying the exception message, and the connection stays open.
            client.Send(Message("error", new { message = exception.Message }));
        }
    }

    private async Task SubscribeAsync(PipeClient client, string contract, string? symbol)
    {
        // Awaited outside the lock. If it throws, HandleMessageAsync turns the exception into an
        // error reply and nothing is recorded for the client.
        var result = await _quoteManager.SubscribeAsync(contract, symbol).ConfigureAwait(false);
        bool added;
        lock (_sync)
        {
            // 與 QuoteReceived 同一把鎖：subscribed 一定先於該商品的 quote。
            client.Send(Message("subscribed", result));
            // Counted before this client's entry is added, so added is true only when no client
            // held the contract yet.
            added = CountContractHolders(result.Contract) == 0;
            // Subscribing again to a contract already held overwrites its symbol instead of adding
            // a second entry.
            client.Subscriptions[result.Contract] = result.ProviderSymbol;
            // Sends the last known quote at once, so a new subscriber does not wait for the next
            // update.
            if (LatestQuote(result.ProviderSymbol) is { } quote) client.Send(Message("quote", quote));
        }

        // Raised after the lock is released, so handlers run without holding _sync.
        if (added) ActiveSubscriptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private DdeQuoteSnapshot? LatestQuote(string symbol)
    {
        // A live snapshot counts only if it has a price; otherwise the cached one is used, and
        // null means neither exists.
        return _quoteManager.TryGetSnapshotBySymbol(symbol, out var snapshot) && snapshot is { HasQuote: true }
            ? snapshot
            : _cachedSnapshots.GetValueOrDefault(symbol);
    }

    private void Release(PipeClient client, IEnumerable<string> contracts)
    {
        List<string> released = [];
        lock (_sync)
        {
            // ToArray copies the keys first, because RemoveClient passes the live Keys collection
            // of the same dictionary that is modified here.
            foreach (var contract in contracts.ToArray())
            {
                // A contract is released only when this client held it and no other client still
                // does.
                if (client.Subscriptions.Remove(contract) && CountContractHolders(contract) == 0) released.Add(contract);
            }
        }

        foreach (var contract in released)
        {
            // Resolved with rejectSettled false and the current clock, so settled contracts still
            // come back. Index and unknown contracts never retire; for example, TXF202001 retires
            // and TXF209912 does not.
            if (DdeContractCatalog.Resolve(contract, null, null, false).Contract?.HasSettled() == true)
            {
                // Not awaited, so the retirement runs on its own while this method returns.
                _ = _quoteManager.RetireContractAsync(contract);
            }
        }

        if (released.Count > 0) ActiveSubscriptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveClient(PipeClient client)
    {
        lock (_sync)
        {
            // Returns early if Dispose or an earlier call already removed the client, so its
            // subscriptions are released at most once.
            if (!_clients.Remove(client)) return;
        }

        // Closed before the release, so the client stops receiving messages before its
        // subscriptions are dropped.
        client.Close();
        Release(client, client.Subscriptions.Keys);
        ClientConnectionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private DdeUnifiedStatus BuildStatus()
    {
        // Health is fetched before the lock is taken, which keeps the manager call outside _sync.
        var health = _quoteManager.GetHealthSummary();
        string[] symbols;
        int subscriptionCount;
        lock (_sync)
        {
            // Distinct provider symbols across all clients, ignoring case.
            symbols = _clients.SelectMany(client => client.Subscriptions.Values).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            subscriptionCount = CountContracts();
        }

        // Usable counts subscribed symbols whose live snapshot has a price and is not stale;
        // cached snapshots do not count.
        var usable = symbols.Count(symbol => _quoteManager.TryGetSnapshotBySymbol(symbol, out var snapshot) && snapshot is { HasQuote: true, IsStale: false });
        return DdeUnifiedStatusMapper.Map(new DdeRuntimeSnapshot(
            _started,
            subscriptionCount,
            health.ConnectedSessionCount,
            usable,
            health.ReconnectInProgress,
            health.DdeServerRunning,
            health.DdeServerResponding,
            health.LastError,
            DateTimeOffset.Now));
    }

    private void QuoteManager_QuoteReceived(object? sender, DdeQuoteSnapshot snapshot)
    {
        lock (_sync)
        {
            // Stored even when no client wants this symbol, so the cache saved on Dispose covers
            // every symbol seen.
            _latestBySymbol[snapshot.Symbol] = snapshot;
            string? message = null;
            // ContainsValue compares symbols with the default ordinal comparer, so the symbol must
            // match the subscribed one exactly, including case.
            foreach (var client in _clients.Where(client => client.Subscriptions.ContainsValue(snapshot.Symbol)))
            {
                // Serialized at most once per event, and only if some client wants the symbol;
                // every matching client gets the same string.
                client.Send(message ??= Message("quote", snapshot));
            }
        }
    }

    private void QuoteManager_DdeServerHealthChanged(object? sender, DdeServerHealthChangedEventArgs e)
    {
        // Built once, outside the lock, and sent to every client whatever its subscriptions.
        var message = Message("status", BuildStatus());
        lock (_sync)
        {
            foreach (var client in _clients) client.Send(message);
        }
    }

    /// <summary>
    /// Callers must hold _sync. Each contract is counted once however many clients hold it,
    /// ignoring case.
    /// </summary>
    private int CountContracts() => _clients.SelectMany(client => client.Subscriptions.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Callers must hold _sync.
    /// </summary>
    private int CountContractHolders(string contract) => _clients.Count(client => client.Subscriptions.ContainsKey(contract));

    /// <summary>
    /// Falls back to the trimmed input when the catalog cannot resolve the contract, so an unknown
    /// name can still be unsubscribed; settled contracts are not rejected here.
    /// </summary>
    private static string Canonical(string contract) => DdeContractCatalog.Resolve(contract, null, null, false).Contract?.Contract ?? contract.Trim();

    private static string RequiredString(JsonObject message, string name)
    {
        // Only a non-blank JSON string passes; a number, a null or a missing property throws an
        // exception whose message names the field.
        return message[name] is JsonValue value && value.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : throw new InvalidDataException("缺少欄位：" + name);
    }

    private static string Message(string type, object payload)
    {
        // Serializing with the runtime type keeps every property of anonymous and record payloads;
        // the result must be a JSON object.
        var message = JsonSerializer.SerializeToNode(payload, payload.GetType(), JsonOptions)!.AsObject();
        // type is placed first, so every line begins with its message kind.
        message.Insert(0, "type", type);
        return message.ToJsonString(JsonOptions);
    }

    public void Dispose()
    {
        PipeClient[] clients;
        DdeQuoteSnapshot[] latest;
        lock (_sync)
        {
            // A repeat call returns here, so the rest of Dispose runs only once.
            if (_disposed) return;
            _disposed = true;
            clients = [.. _clients];
            // Clearing the list makes the serve tasks' later RemoveClient calls return early, so
            // those clients release nothing and trigger no retirement.
            _clients.Clear();
            latest = [.. _latestBySymbol.Values];
        }

        _quoteManager.QuoteReceived -= QuoteManager_QuoteReceived;
        _quoteManager.DdeServerHealthChanged -= QuoteManager_DdeServerHealthChanged;
        // Stops the accept loop; a connection that is accepted anyway sees _disposed and is
        // closed.
        _shutdown.Cancel();
        foreach (var client in clients) client.Close();
        // Saves the copy taken under the lock, so quotes that arrive now do not change what is
        // written.
        DdeSnapshotCacheStore.Save(latest);
        _log("Pipe 服務已停止，最後報價已寫入快取。");
    }

    private sealed class PipeClient(NamedPipeServerStream stream)
    {
        /// <summary>
        /// The only reader is the writer loop. With DropOldest, TryWrite accepts every message
        /// until the channel completes, discarding the oldest queued line when the channel is full.
        /// </summary>
        private readonly Channel<string> _outgoing = Channel.CreateBounded<string>(new BoundedChannelOptions(ClientQueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        private readonly CancellationTokenSource _closing = new();

        public NamedPipeServerStream Stream { get; } = stream;

        /// <summary>contract → provider symbol。</summary>
        public Dictionary<string, string> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);

        public CancellationToken Closing => _closing.Token;

        /// <summary>
        /// Never blocks; once Close has run, the write fails and the message is dropped without
        /// notice.
        /// </summary>
        public void Send(string message) => _outgoing.Writer.TryWrite(message);

        public async Task WriteQueuedAsync()
        {
            try
            {
                await foreach (var message in _outgoing.Reader.ReadAllAsync(_closing.Token).ConfigureAwait(false))
                {
                    // Each message becomes one UTF-8 line and is flushed at once, so the client
                    // can read it without waiting for more output.
                    await Stream.WriteAsync(Encoding.UTF8.GetBytes(message + "\n"), _closing.Token).ConfigureAwait(false);
                    await Stream.FlushAsync(_closing.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // 客戶端已離線；關閉後讀取端會移除它。
            }
            finally
            {
                // A write failure or cancellation closes the client, which cancels its pending
                // read so the serve task removes it.
                Close();
            }
        }

        public void Close()
        {
            // Close can run several times, from Dispose, RemoveClient and the writer's finally;
            // completing the channel, cancelling and disposing the stream all tolerate repeats.
            _outgoing.Writer.TryComplete();
            _closing.Cancel();
            Stream.Dispose();
        }
    }
}
