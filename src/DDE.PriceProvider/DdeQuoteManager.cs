/*
 * Manages DDE quote subscriptions for futures contracts in one of two modes fixed at construction.
 * In shared mode there is one conversation per topic, and each contract gets a subscription
 * attached to it. In session mode each contract gets its own session from a factory. Contracts are
 * resolved through DdeContractCatalog, then either queued as pending (session mode) or attached on
 * the dispatcher thread (shared mode). Three dispatcher timers drive connection retries,
 * one-at-a-time hotlink activation and a once-a-second server process check. Every incoming quote
 * is copied into snapshot tables keyed by contract and by provider symbol under _sync, and readers
 * always receive clones.
 */
using System.Diagnostics;
using System.Windows.Threading;

using DDE.Api;

namespace DDE.PriceProvider;

/// <summary>
/// Members that callers may use from any thread take _sync. The shared-mode collections
/// _conversationsByTopic and _sharedSubscriptions are changed only from dispatcher-bound code,
/// outside the lock.
/// </summary>
internal sealed class DdeQuoteManager : IDdeQuoteManager, IDisposable
{
    /// <summary>
    /// Service name passed to every conversation and every session this class creates.
    /// </summary>
    private const string DefaultService = "MMSDDE";
    /// <summary>
    /// Topic used whenever a contract's DdeTopic is null or whitespace.
    /// </summary>
    private const string DefaultTopic = "FUSA";
    /// <summary>
    /// Serves both as the reconnect timer interval and as the minimum gap between two session-mode
    /// connection attempts.
    /// </summary>
    private static readonly TimeSpan ConnectCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// At most one hotlink is activated per tick across all conversations, so eight pending
    /// hotlinks take about two seconds to activate.
    /// </summary>
    private static readonly TimeSpan HotlinkSubscribeDelay = TimeSpan.FromMilliseconds(250);
    private readonly Dispatcher _dispatcher;
    private readonly TimeProvider _timeProvider;
    private readonly DispatcherTimer _reconnectTimer;
    private readonly DispatcherTimer _hotlinkActivationTimer;
    private readonly DispatcherTimer _ddeServerHealthTimer;
    private readonly Func<DdeContractInfo, IDdeContractSession> _sessionFactory;
    private readonly Action<string> _diagnosticLog;
    /// <summary>
    /// Selects which set of collections is live. Shared mode uses _conversationsByTopic and
    /// _sharedSubscriptions; session mode uses _sessionsByContract and _pendingContracts.
    /// </summary>
    private readonly bool _usesSharedConversations;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by trimmed topic, case-insensitively, so topics differing only in case share one
    /// conversation.
    /// </summary>
    private readonly Dictionary<string, DdeConversationCore> _conversationsByTopic = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DdeSharedSubscription> _sharedSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IDdeContractSession> _sessionsByContract = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Resolved contracts that have not yet had a successful ConnectAndStart. An entry leaves here
    /// only when its session is stored, it settles, it is retired, or on Dispose.
    /// </summary>
    private readonly Dictionary<string, DdeContractInfo> _pendingContracts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DdeQuoteSnapshot> _snapshotsByContract = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the latest snapshot under each ProviderSymbol, which lets callers look up quotes by
    /// symbol instead of by contract.
    /// </summary>
    private readonly Dictionary<string, DdeQuoteSnapshot> _snapshotsBySymbol = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Contracts whose session must be rebuilt even if it reports connected. Entries are removed
    /// after a successful rebuild, when the contract settles, or on retire.
    /// </summary>
    private readonly HashSet<string> _serverRecoveryContracts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Round-robin cursor. The next reconnect tick picks the first candidate that sorts after this
    /// contract.
    /// </summary>
    private string _lastAttemptedContract = "";
    /// <summary>
    /// MinValue so the first reconnect tick may attempt a connection immediately.
    /// </summary>
    private DateTimeOffset _nextConnectAllowedAt = DateTimeOffset.MinValue;
    private bool _disposed;
    /// <summary>
    /// Set for the duration of one reconnect attempt so that a tick arriving meanwhile returns
    /// early. It also marks the session-mode health summary as unhealthy.
    /// </summary>
    private bool _reconnectInProgress;
    private string _lastError = "";
    /// <summary>
    /// Together with the next three fields, remembers the last published process observation. Until
    /// the first refresh it is false, so that refresh always publishes.
    /// </summary>
    private bool _ddeServerHealthInitialized;
    private bool _ddeServerRunning;
    private bool _ddeServerResponding;
    private int? _ddeServerProcessId;
    /// <summary>
    /// Throttles the DDE_HEALTH log line to one write every five seconds.
    /// </summary>
    private DateTimeOffset _nextHealthDiagnosticAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starting index for the next round-robin pass of hotlink activation over the conversations.
    /// </summary>
    private int _nextConversationActivationIndex;

    /// <summary>
    /// Production entry point: runs in shared-conversation mode and logs to ProviderFileLog.
    /// </summary>
    public DdeQuoteManager(Dispatcher dispatcher) : this(dispatcher, contract => new DdeContractSession(DefaultService, contract.DdeTopic, contract, ProviderFileLog.Write), ProviderFileLog.Write, useSharedConversations: true)
    {
    }

    /// <summary>
    /// Defaults to session mode. A null log becomes a no-op, and a null time provider falls back to
    /// the system clock, which only the reconnect cooldown reads. All three timers start here and
    /// tick on the given dispatcher.
    /// </summary>
    internal DdeQuoteManager(Dispatcher dispatcher, Func<DdeContractInfo, IDdeContractSession> sessionFactory, Action<string>? diagnosticLog = null, TimeProvider? timeProvider = null, bool useSharedConversations = false)
    {
        _dispatcher = dispatcher;
        _usesSharedConversations = useSharedConversations;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sessionFactory = sessionFactory;
        _diagnosticLog = diagnosticLog ?? (_ => { });
        _reconnectTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = ConnectCooldown
        };
        _reconnectTimer.Tick += ReconnectTimer_Tick;
        // Starts before any subscription exists. With nothing pending or resident, a session-mode
        // tick finds no candidate and returns.
        _reconnectTimer.Start();
        _hotlinkActivationTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = HotlinkSubscribeDelay
        };
        _hotlinkActivationTimer.Tick += HotlinkActivationTimer_Tick;
        _hotlinkActivationTimer.Start();
        _ddeServerHealthTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _ddeServerHealthTimer.Tick += DdeServerHealthTimer_Tick;
        _ddeServerHealthTimer.Start();
    }

    public event EventHandler<DdeQuoteSnapshot>? QuoteReceived;
    public event Action<string>? StatusMessage;
    public event EventHandler<DdeServerHealthChangedEventArgs>? DdeServerHealthChanged;

    /// <summary>
    /// Counts subscriptions in shared mode and resident sessions in session mode. Contracts still
    /// pending are not included.
    /// </summary>
    public int SubscriptionCount
    {
        get
        {
            lock (_sync)
            {
                return _usesSharedConversations ? _sharedSubscriptions.Count : _sessionsByContract.Count;
            }
        }
    }

    /// <summary>
    /// Sorted case-insensitively by contract name, so repeated calls list the contracts in the same
    /// order.
    /// </summary>
    public DdeContractInfo[] GetResidentContracts()
    {
        lock (_sync)
        {
            if (_usesSharedConversations)
            {
                return _sharedSubscriptions.Values
                    .Select(subscription => subscription.Contract)
                    .OrderBy(contract => contract.Contract, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            return _sessionsByContract.Values.Select(session => session.Contract)
            .OrderBy(contract => contract.Contract, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        }
    }

    public int ConnectedSessionCount
    {
        get
        {
            lock (_sync)
            {
                if (!_usesSharedConversations)
                {
                    return _sessionsByContract.Values.Count(session => session.IsConnected);
                }

                // A shared contract counts as connected when the conversation for its topic is
                // connected, so all contracts on one topic rise and fall together.
                return _sharedSubscriptions.Keys.Count(IsSharedContractConnected);
            }
        }
    }

    public string LastError
    {
        get
        {
            lock (_sync)
            {
                return _lastError;
            }
        }
    }

    /// <summary>
    /// Session hours are judged from the wall clock via DateTimeOffset.Now, not from _timeProvider.
    /// </summary>
    public DdeQuoteHealthSummary GetHealthSummary()
    {
        var sessionHours = IsLikelyTaiwanFuturesSessionOpen(DateTimeOffset.Now);

        // Shared mode keeps no per-session counters, so the callback counts are zero and the
        // timestamps null. It is unhealthy when any subscription's topic is disconnected, and both
        // server flags mirror whether at least one subscription is connected.
        if (_usesSharedConversations)
        {
            lock (_sync)
            {
                var connectedSessions = _sharedSubscriptions.Keys.Count(IsSharedContractConnected);
                var ddeServerAvailable = connectedSessions > 0;
                return new DdeQuoteHealthSummary(
                    _sharedSubscriptions.Count,
                    connectedSessions,
                    0,
                    _sharedSubscriptions.Count > connectedSessions,
                    sessionHours,
                    _lastError,
                    ddeServerAvailable,
                    ddeServerAvailable,
                    null,
                    0,
                    0,
                    0,
                    0,
                    null,
                    null);
            }
        }

        lock (_sync)
        {
            // Session mode is unhealthy while a reconnect runs, any contract is pending or flagged
            // for recovery, or any resident session is disconnected.
            var hasUnhealthySession = _reconnectInProgress ||
                                      _pendingContracts.Count > 0 ||
                                      _serverRecoveryContracts.Count > 0 ||
                                      _sessionsByContract.Values.Any(session => !session.IsConnected);
            // Per-session diagnostics are summed below. Latest keeps the most recent non-null
            // callback and processed times.
            var sessionHealth = _sessionsByContract.Values.Select(session => session.GetDiagnostics()).ToArray();
            // Both server flags in the summary report whether any session is connected, not the
            // process observation kept by RefreshDdeServerHealth.
            var ddeServerAvailable = _sessionsByContract.Values.Any(session => session.IsConnected);
            return new DdeQuoteHealthSummary(
                _sessionsByContract.Count,
                _sessionsByContract.Values.Count(session => session.IsConnected),
                0,
                hasUnhealthySession,
                sessionHours,
                _lastError,
                ddeServerAvailable,
                ddeServerAvailable,
                null,
                sessionHealth.Sum(item => item.CallbackCount),
                sessionHealth.Sum(item => item.QueuedUpdateCount),
                sessionHealth.Sum(item => item.ProcessedUpdateCount),
                sessionHealth.Sum(item => item.RejectedUpdateCount),
                Latest(sessionHealth.Select(item => item.LastCallbackAt)),
                Latest(sessionHealth.Select(item => item.LastProcessedAt)));
        }
    }

    /// <summary>
    /// Resolution runs on the caller's thread, so an unknown or settled contract throws
    /// synchronously instead of returning a faulted task. A settled contract gets its own message.
    /// </summary>
    public Task<DdeSubscriptionResult> SubscribeAsync(string contract, string? explicitSymbol)
    {
        var resolved = DdeContractCatalog.Resolve(contract, explicitSymbol, null, true);
        if (!resolved.Success)
        {
            if (resolved.Error == DdeContractResolveError.Settled) throw new InvalidOperationException("DDE 合約已結算，不建立訂閱：" + contract);
            throw new InvalidOperationException("無法解析 DDE 合約：" + contract);
        }
        var contractInfo = resolved.Contract!;

        if (_usesSharedConversations)
        {
            // Shared mode attaches on the dispatcher. Exceptions from SubscribeSharedCore,
            // including a dispatcher-access failure, surface through the returned task.
            return _dispatcher.InvokeAsync(() => SubscribeSharedCore(contractInfo)).Task;
        }

        // Session mode only queues the contract. The connection is made later by
        // ProcessReconnectTick, so a new contract always reports not connected here.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_sessionsByContract.TryGetValue(contractInfo.Contract, out var residentSession))
            {
                return Task.FromResult(new DdeSubscriptionResult(contractInfo.Contract, residentSession.Contract.ProviderSymbol, residentSession.IsConnected, true));
            }

            if (_pendingContracts.TryGetValue(contractInfo.Contract, out var pendingContract))
            {
                return Task.FromResult(new DdeSubscriptionResult(contractInfo.Contract, pendingContract.ProviderSymbol, false, true));
            }

            // Add cannot hit a duplicate because both tables were checked under the same lock.
            _pendingContracts.Add(contractInfo.Contract, contractInfo);
            return Task.FromResult(new DdeSubscriptionResult(contractInfo.Contract, contractInfo.ProviderSymbol, false, false));
        }
    }


    /// <summary>
    /// Contracts the catalog cannot resolve are ignored, and the call completes immediately.
    /// </summary>
    public Task RetireContractAsync(string contract)
    {
        var resolved = DdeContractCatalog.Resolve(contract, null, null, false);
        if (!resolved.Success) return Task.CompletedTask;
        var contractInfo = resolved.Contract!;

        return _dispatcher.InvokeAsync(() => RetireContractCore(contractInfo)).Task;
    }

    /// <summary>
    /// The clone keeps callers from mutating the stored snapshot. Lookup is case-insensitive.
    /// </summary>
    public bool TryGetSnapshotByContract(string contract, out DdeQuoteSnapshot? snapshot)
    {
        lock (_sync)
        {
            if (_snapshotsByContract.TryGetValue(contract, out var storedSnapshot))
            {
                snapshot = storedSnapshot.Clone();
                return true;
            }
        }

        snapshot = null;
        return false;
    }

    public bool TryGetSnapshotBySymbol(string symbol, out DdeQuoteSnapshot? snapshot)
    {
        lock (_sync)
        {
            if (_snapshotsBySymbol.TryGetValue(symbol, out var storedSnapshot))
            {
                snapshot = storedSnapshot.Clone();
                return true;
            }
        }

        snapshot = null;
        return false;
    }

    /// <summary>
    /// Connects synchronously on the calling thread. The lock is released during ConnectAndStart so
    /// readers are not blocked by a slow connection. On failure the session is unhooked and
    /// disposed, the message is recorded in _lastError, and the exception is rethrown.
    /// </summary>
    private DdeSubscriptionResult SubscribeCore(DdeContractInfo contractInfo)
    {
        if (contractInfo.HasSettled()) throw new InvalidOperationException("DDE 合約已結算，不建立 conversation：" + contractInfo.Contract);
        lock (_sync)
        {
            if (_sessionsByContract.TryGetValue(contractInfo.Contract, out var residentSession))
            {
                return new DdeSubscriptionResult(contractInfo.Contract, residentSession.Contract.ProviderSymbol, residentSession.IsConnected, true);
            }
        }

        var session = _sessionFactory(contractInfo);
        session.QuoteReceived += Session_QuoteReceived;
        try
        {
            session.ConnectAndStart();
            lock (_sync)
            {
                _sessionsByContract[contractInfo.Contract] = session;
                _pendingContracts.Remove(contractInfo.Contract);
                // GetSnapshot is called once per table, so each table receives the object that
                // call returns.
                _snapshotsByContract[contractInfo.Contract] = session.GetSnapshot();
                _snapshotsBySymbol[contractInfo.ProviderSymbol] = session.GetSnapshot();
                _lastError = "";
            }

            return new DdeSubscriptionResult(contractInfo.Contract, contractInfo.ProviderSymbol, session.IsConnected, false);
        }
        catch (Exception exception)
        {
            session.QuoteReceived -= Session_QuoteReceived;
            session.Dispose();
            lock (_sync)
            {
                _lastError = exception.Message;
            }

            throw;
        }
    }

    private void ReconnectTimer_Tick(object? sender, EventArgs e)
    {
        ProcessReconnectTick();
    }

    /// <summary>
    /// Drops snapshots, pending entries and recovery flags for the contract. Shared mode also
    /// detaches the subscription from the quote handler. Conversations and resident sessions are
    /// left running until Dispose, as the log line states.
    /// </summary>
    private void RetireContractCore(DdeContractInfo contractInfo)
    {
        _dispatcher.VerifyAccess();
        if (_usesSharedConversations && _sharedSubscriptions.Remove(contractInfo.Contract, out var subscription))
        {
            subscription.QuoteReceived -= Session_QuoteReceived;
        }

        lock (_sync)
        {
            _pendingContracts.Remove(contractInfo.Contract);
            _serverRecoveryContracts.Remove(contractInfo.Contract);
            _snapshotsByContract.Remove(contractInfo.Contract);
            _snapshotsBySymbol.Remove(contractInfo.ProviderSymbol);
        }
        _diagnosticLog($"{contractInfo.Contract}：已結算，停止追蹤 DDE 商品；conversation 將保留至 Provider 正常結束。");
    }

    /// <summary>
    /// Internal so the tick can be driven directly. Shared mode just lets each conversation run its
    /// own Tick, with no cooldown. Session mode makes at most one connection attempt per call.
    /// </summary>
    internal void ProcessReconnectTick()
    {
        _dispatcher.VerifyAccess();
        if (_usesSharedConversations)
        {
            foreach (var conversation in _conversationsByTopic.Values)
            {
                conversation.Tick();
            }

            return;
        }

        if (_disposed || _reconnectInProgress || _timeProvider.GetUtcNow() < _nextConnectAllowedAt) return;

        DdeReconnectCandidate? candidate = null;
        lock (_sync)
        {
            // Drops recovery flags for resident sessions whose contract has settled, so they are
            // never rebuilt.
            _serverRecoveryContracts.RemoveWhere(contract => _sessionsByContract.TryGetValue(contract, out var session) && session.Contract.HasSettled());
            // The settled keys are copied with ToArray first, because removing entries while
            // enumerating the dictionary would throw.
            foreach (var contract in _pendingContracts.Values.Where(contract => contract.HasSettled()).Select(contract => contract.Contract).ToArray()) _pendingContracts.Remove(contract);

            // Candidates are pending first connections plus unsettled resident sessions that are
            // disconnected or flagged for recovery. A flagged contract becomes a forced candidate.
            var candidates = _pendingContracts.Values
                .Select(info => new DdeReconnectCandidate(info.Contract, false, "DDE conversation 尚未建立，準備重試", info))
                .Concat(_sessionsByContract
                    .Where(pair => !pair.Value.Contract.HasSettled() && (!pair.Value.IsConnected || _serverRecoveryContracts.Contains(pair.Key)))
                    .Select(pair => new DdeReconnectCandidate(pair.Key, _serverRecoveryContracts.Contains(pair.Key), "DDE 已斷線，準備重連")))
                .OrderBy(item => item.Contract, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Round robin by name. With candidates A, B and C and last attempt B, C is chosen. On
            // the next tick nothing sorts after C, so it wraps to A.
            candidate = candidates.FirstOrDefault(item => StringComparer.OrdinalIgnoreCase.Compare(item.Contract, _lastAttemptedContract) > 0)
                ?? candidates.FirstOrDefault();
        }

        if (candidate is null) return;

        _reconnectInProgress = true;
        _lastAttemptedContract = candidate.Contract;
        try
        {
            ReconnectCore(candidate);
        }
        finally
        {
            // The cooldown is set in finally, so success, failure and exceptions all wait ten
            // seconds before the next attempt.
            _nextConnectAllowedAt = _timeProvider.GetUtcNow().Add(ConnectCooldown);
            _reconnectInProgress = false;
        }
    }

    /// <summary>
    /// Pending candidates go to ConnectPendingCore. Resident candidates are re-checked under the
    /// lock, because the session may have reconnected or settled since selection.
    /// </summary>
    private void ReconnectCore(DdeReconnectCandidate candidate)
    {
        if (candidate.PendingContract is not null)
        {
            ConnectPendingCore(candidate.PendingContract);
            return;
        }

        IDdeContractSession session;
        lock (_sync)
        {
            if (!_sessionsByContract.TryGetValue(candidate.Contract, out session!) || (!candidate.Force && session.IsConnected)) return;
            if (session.Contract.HasSettled()) { _serverRecoveryContracts.Remove(candidate.Contract); return; }
        }

        PublishStatusMessage(candidate.Contract + "：" + candidate.Reason);
        session.PublishStatus(candidate.Force ? "DDE Server 恢復，重建中" : "DDE 重連中");
        // A forced rebuild disposes the old session before connecting the replacement. Otherwise
        // the old session stays live until the replacement is stored. If a forced rebuild fails,
        // the disposed session stays in the table and the contract stays flagged, so a later cycle
        // forces another rebuild.
        if (candidate.Force) session.Dispose();

        var replacement = _sessionFactory(session.Contract);
        replacement.QuoteReceived += Session_QuoteReceived;
        try
        {
            replacement.ConnectAndStart();
            lock (_sync)
            {
                _sessionsByContract[candidate.Contract] = replacement;
                _snapshotsByContract[candidate.Contract] = replacement.GetSnapshot();
                _snapshotsBySymbol[replacement.Contract.ProviderSymbol] = replacement.GetSnapshot();
                _serverRecoveryContracts.Remove(candidate.Contract);
                _lastError = "";
            }

            // The old session is unhooked only after the swap, so its quotes keep updating the
            // snapshots until the replacement takes over.
            session.QuoteReceived -= Session_QuoteReceived;
            if (!candidate.Force) session.Dispose();
            PublishStatusMessage(candidate.Contract + "：DDE 商品連線已重建");
        }
        catch (Exception exception)
        {
            replacement.QuoteReceived -= Session_QuoteReceived;
            replacement.Dispose();
            lock (_sync) _lastError = exception.Message;
            session.PublishStatus("DDE 重連失敗");
            PublishStatusMessage(candidate.Contract + "：DDE 商品連線重建失敗：" + exception.Message);
        }
    }

    /// <summary>
    /// Neither failure path rethrows. The contract stays pending and is retried on a later cycle.
    /// </summary>
    private void ConnectPendingCore(DdeContractInfo contractInfo)
    {
        if (contractInfo.HasSettled())
        {
            lock (_sync) _pendingContracts.Remove(contractInfo.Contract);
            PublishStatusMessage(contractInfo.Contract + "：已結算，不建立 DDE conversation");
            return;
        }

        // Re-checks under the lock, because the contract may have been retired or already
        // connected since it was chosen as a candidate.
        lock (_sync)
        {
            if (!_pendingContracts.ContainsKey(contractInfo.Contract) || _sessionsByContract.ContainsKey(contractInfo.Contract))
            {
                return;
            }
        }

        var session = _sessionFactory(contractInfo);
        session.QuoteReceived += Session_QuoteReceived;
        try
        {
            session.ConnectAndStart();
            lock (_sync)
            {
                _sessionsByContract[contractInfo.Contract] = session;
                _pendingContracts.Remove(contractInfo.Contract);
                _snapshotsByContract[contractInfo.Contract] = session.GetSnapshot();
                _snapshotsBySymbol[contractInfo.ProviderSymbol] = session.GetSnapshot();
                _lastError = "";
            }

            PublishStatusMessage(contractInfo.Contract + "：DDE 商品連線已建立");
        }
        catch (DdeException exception)
        {
            session.QuoteReceived -= Session_QuoteReceived;
            session.Dispose();
            lock (_sync)
            {
                _lastError = exception.Message;
            }

            _diagnosticLog(
                $"{contractInfo.Contract}：DDE conversation 重試失敗。" +
                $" Service={DefaultService}; Topic={contractInfo.DdeTopic}; Error={DdeException.FormatError(exception.ErrorCode)}; Code=0x{exception.ErrorCode:X8}.");
        }
        catch (Exception exception)
        {
            session.QuoteReceived -= Session_QuoteReceived;
            session.Dispose();
            lock (_sync)
            {
                _lastError = exception.Message;
            }

            _diagnosticLog($"{contractInfo.Contract}：DDE conversation 重試失敗：" + exception.Message);
        }
    }

    /// <summary>
    /// Handler exceptions are swallowed so that a faulty status subscriber cannot abort a timer
    /// tick or a reconnect.
    /// </summary>
    private void PublishStatusMessage(string message)
    {
        try
        {
            StatusMessage?.Invoke(message);
        }
        catch
        {
        }
    }

    private void DdeServerHealthTimer_Tick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        RefreshDdeServerHealth();
        QueueHealthDiagnostic();
    }

    /// <summary>
    /// Builds the summary on the dispatcher at most every five seconds, then hands the log write to
    /// the thread pool so that file logging does not run on the dispatcher thread.
    /// </summary>
    private void QueueHealthDiagnostic()
    {
        var now = DateTimeOffset.Now;
        if (now < _nextHealthDiagnosticAt) return;
        _nextHealthDiagnosticAt = now.AddSeconds(5);

        var summary = GetHealthSummary();
        var message =
            "DDE_HEALTH " +
            $"sessions={summary.ResidentSessionCount}; " +
            $"connectedSessions={summary.ConnectedSessionCount}; " +
            $"callbacks={summary.CallbackCount}; " +
            $"queued={summary.QueuedUpdateCount}; " +
            $"processed={summary.ProcessedUpdateCount}; " +
            $"rejected={summary.RejectedUpdateCount}; " +
            $"lastCallbackAt={summary.LastCallbackAt:O}; " +
            $"lastProcessedAt={summary.LastProcessedAt:O}; " +
            $"ddeServerRunning={summary.DdeServerRunning}; " +
            $"ddeServerResponding={summary.DdeServerResponding}; " +
            $"ddeServerPid={summary.DdeServerProcessId?.ToString() ?? "-"}.";

        Task.Run(() => _diagnosticLog(message));
    }

    /// <summary>
    /// Publishes only when running, responding or process id differ from the last observation. The
    /// event is raised outside the lock, and its exceptions are swallowed.
    /// </summary>
    private void RefreshDdeServerHealth()
    {
        DdeServerProcessObservation observation = ObserveDdeServerProcess();
        DdeServerHealthChangedEventArgs? changed = null;

        lock (_sync)
        {
            if (_ddeServerHealthInitialized &&
                _ddeServerRunning == observation.Running &&
                _ddeServerResponding == observation.Responding &&
                _ddeServerProcessId == observation.ProcessId)
            {
                return;
            }

            _ddeServerHealthInitialized = true;
            _ddeServerRunning = observation.Running;
            _ddeServerResponding = observation.Responding;
            _ddeServerProcessId = observation.ProcessId;
            changed = new DdeServerHealthChangedEventArgs(
                observation.Running,
                observation.Responding,
                observation.ProcessId,
                BuildDdeServerState(observation.Running, observation.Responding),
                BuildDdeServerMessage(observation.Running, observation.Responding));
        }

        PublishStatusMessage(changed.Message);
        try
        {
            DdeServerHealthChanged?.Invoke(this, changed);
        }
        catch
        {
        }
    }

    private bool IsDdeServerAvailableLocked() => true;

    /// <summary>
    /// The result is running and responding if any live process responds. Otherwise it is running
    /// but unresponsive, with the first live process's id. Otherwise it is stopped. A failed
    /// process lookup also counts as stopped, and every Process object is disposed in finally.
    /// </summary>
    private static DdeServerProcessObservation ObserveDdeServerProcess()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("MMSExtension");
        }
        catch
        {
            return new DdeServerProcessObservation(false, false, null);
        }

        try
        {
            if (processes.Length == 0)
            {
                return new DdeServerProcessObservation(false, false, null);
            }

            // Exceptions from HasExited or Responding skip only that process, not the whole check.
            foreach (Process process in processes)
            {
                try
                {
                    if (!process.HasExited && process.Responding)
                    {
                        return new DdeServerProcessObservation(true, true, process.Id);
                    }
                }
                catch
                {
                }
            }

            Process? existing = processes.FirstOrDefault(process =>
            {
                try
                {
                    return !process.HasExited;
                }
                catch
                {
                    return false;
                }
            });

            return existing is null
                ? new DdeServerProcessObservation(false, false, null)
                : new DdeServerProcessObservation(true, false, existing.Id);
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps the observation to a state code: stopped wins over anything else, and otherwise
    /// responding decides between the running and unresponsive codes.
    /// </summary>
    private static string BuildDdeServerState(bool running, bool responding)
    {
        if (!running)
        {
            return "dde_server_stopped";
        }

        return responding
            ? "dde_server_running"
            : "dde_server_unresponsive";
    }

    private static string BuildDdeServerMessage(bool running, bool responding)
    {
        if (!running)
        {
            return "DDE Server 未執行";
        }

        return responding
            ? "DDE Server 執行中"
            : "DDE Server 無回應";
    }

    /// <summary>
    /// Works from machine-local time and ignores holidays. The day session runs Monday to Friday
    /// from 08:45 up to 13:50. The night session opens at 15:00 and runs until 05:05 the next
    /// morning. For example, Saturday 04:00 is open, while Monday 03:00 and Sunday at any time are
    /// closed.
    /// </summary>
    private static bool IsLikelyTaiwanFuturesSessionOpen(DateTimeOffset now)
    {
        DateTime localNow = now.LocalDateTime;
        TimeSpan timeOfDay = localNow.TimeOfDay;

        bool daySession = localNow.DayOfWeek switch
        {
            DayOfWeek.Monday => timeOfDay >= new TimeSpan(8, 45, 0) && timeOfDay < new TimeSpan(13, 50, 0),
            DayOfWeek.Tuesday or DayOfWeek.Wednesday or DayOfWeek.Thursday or DayOfWeek.Friday =>
                timeOfDay >= new TimeSpan(8, 45, 0) && timeOfDay < new TimeSpan(13, 50, 0),
            _ => false
        };

        bool nightSession = localNow.DayOfWeek switch
        {
            DayOfWeek.Monday => timeOfDay >= new TimeSpan(15, 0, 0),
            DayOfWeek.Tuesday or DayOfWeek.Wednesday or DayOfWeek.Thursday or DayOfWeek.Friday =>
                timeOfDay >= new TimeSpan(15, 0, 0) || timeOfDay < new TimeSpan(5, 5, 0),
            DayOfWeek.Saturday => timeOfDay < new TimeSpan(5, 5, 0),
            _ => false
        };

        return daySession || nightSession;
    }

    internal static bool RequiresSessionRecovery(
        bool hadHealthState,
        bool previousRunning,
        int? previousProcessId,
        bool currentRunning,
        int? currentProcessId)
    {
        return false;
    }

    /// <summary>
    /// Each table gets its own clone, so neither shares an object with the other or with the
    /// instance passed on to QuoteReceived. The event is raised outside the lock.
    /// </summary>
    private void Session_QuoteReceived(object? sender, DdeQuoteSnapshot snapshot)
    {
        lock (_sync)
        {
            _snapshotsByContract[snapshot.Contract] = snapshot.Clone();
            _snapshotsBySymbol[snapshot.Symbol] = snapshot.Clone();
        }

        QuoteReceived?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Must run on the dispatcher. The conversation is fetched or created before the duplicate
    /// check, so an existing subscription also guarantees its topic conversation is running.
    /// </summary>
    private DdeSubscriptionResult SubscribeSharedCore(DdeContractInfo contractInfo)
    {
        _dispatcher.VerifyAccess();
        var conversation = GetOrCreateConversation(contractInfo.DdeTopic);
        if (_sharedSubscriptions.TryGetValue(contractInfo.Contract, out var residentSubscription))
        {
            return new DdeSubscriptionResult(contractInfo.Contract, residentSubscription.Contract.ProviderSymbol, IsSharedContractConnected(contractInfo.Contract), true);
        }

        var subscription = new DdeSharedSubscription(conversation, contractInfo);
        subscription.QuoteReceived += Session_QuoteReceived;
        _sharedSubscriptions.Add(contractInfo.Contract, subscription);

        var snapshot = subscription.Snapshot;
        lock (_sync)
        {
            // The same snapshot object goes into both tables. Readers still get clones through
            // TryGetSnapshotByContract and TryGetSnapshotBySymbol.
            _snapshotsByContract[contractInfo.Contract] = snapshot;
            _snapshotsBySymbol[contractInfo.ProviderSymbol] = snapshot;
            _lastError = conversation.IsConnected ? "" : "等待 DDE conversation";
        }

        return new DdeSubscriptionResult(contractInfo.Contract, contractInfo.ProviderSymbol, conversation.IsConnected, false);
    }

    /// <summary>
    /// Server availability is judged across all conversations: any connected conversation makes it
    /// running. The status message, by contrast, reflects only the conversation that raised the
    /// change.
    /// </summary>
    private void Conversation_StatusChanged(object? sender, DdeConversationStatus status)
    {
        _dispatcher.VerifyAccess();
        var isConnected = _conversationsByTopic.Values.Any(item => item.IsConnected);
        lock (_sync)
        {
            _lastError = isConnected ? "" : status.LastError ?? "";
        }

        PublishStatusMessage(status.IsConnected ? "DDE conversation 已建立" : "等待 DDE conversation");
        DdeServerHealthChanged?.Invoke(this, new DdeServerHealthChangedEventArgs(
            isConnected,
            isConnected,
            null,
            isConnected ? "dde_server_running" : "dde_server_stopped",
            isConnected ? "DDE conversation 已建立" : "等待 DDE conversation"));
    }

    /// <summary>
    /// Topics are trimmed, and blank ones fall back to DefaultTopic, matching the normalization in
    /// IsSharedContractConnected.
    /// </summary>
    private DdeConversationCore GetOrCreateConversation(string? topic)
    {
        _dispatcher.VerifyAccess();
        var normalizedTopic = string.IsNullOrWhiteSpace(topic) ? DefaultTopic : topic.Trim();
        if (_conversationsByTopic.TryGetValue(normalizedTopic, out var existing))
        {
            return existing;
        }

        var conversation = new DdeConversationCore(DefaultService, normalizedTopic, null, null);
        // The handler is attached before Start, so a status change raised during Start still
        // reaches it.
        conversation.StatusChanged += Conversation_StatusChanged;
        _conversationsByTopic.Add(normalizedTopic, conversation);
        conversation.Start();
        return conversation;
    }

    /// <summary>
    /// Re-resolves the contract on every call to find its topic. A contract the catalog cannot
    /// resolve reads as disconnected.
    /// </summary>
    private bool IsSharedContractConnected(string contract)
    {
        var resolved = DdeContractCatalog.Resolve(contract, null, null, false);
        if (!resolved.Success || resolved.Contract is null)
        {
            return false;
        }

        var topic = string.IsNullOrWhiteSpace(resolved.Contract.DdeTopic) ? DefaultTopic : resolved.Contract.DdeTopic.Trim();
        return _conversationsByTopic.TryGetValue(topic, out var conversation) && conversation.IsConnected;
    }

    /// <summary>
    /// Activates at most one pending hotlink per tick, starting from the conversation after the
    /// last one that activated. For example, with three conversations, if index 1 activates, the
    /// next tick starts at 2. When none has pending work the cursor stays put, and an empty array
    /// skips the loop, so the modulo never divides by zero.
    /// </summary>
    private void HotlinkActivationTimer_Tick(object? sender, EventArgs e)
    {
        _dispatcher.VerifyAccess();
        if (_disposed || !_usesSharedConversations)
        {
            return;
        }

        var conversations = _conversationsByTopic.Values.ToArray();
        for (var offset = 0; offset < conversations.Length; offset++)
        {
            var index = (_nextConversationActivationIndex + offset) % conversations.Length;
            if (conversations[index].TryActivateOnePendingHotlink())
            {
                _nextConversationActivationIndex = (index + 1) % conversations.Length;
                return;
            }
        }
    }

    /// <summary>
    /// Null entries are skipped. When every entry is null, or the sequence is empty, the result is
    /// null.
    /// </summary>
    private static DateTimeOffset? Latest(IEnumerable<DateTimeOffset?> values)
    {
        DateTimeOffset? latest = null;
        foreach (var value in values)
        {
            if (value.HasValue && (!latest.HasValue || value.Value > latest.Value))
            {
                latest = value;
            }
        }

        return latest;
    }

    /// <summary>
    /// The _disposed flag makes repeat calls no-ops. Timers are stopped first so no tick starts
    /// during teardown, and conversations are disposed before the session tables are emptied.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        _diagnosticLog("停止 DDE reconnect timer。");
        _reconnectTimer.Stop();
        _reconnectTimer.Tick -= ReconnectTimer_Tick;
        _hotlinkActivationTimer.Stop();
        _hotlinkActivationTimer.Tick -= HotlinkActivationTimer_Tick;
        _ddeServerHealthTimer.Stop();
        _ddeServerHealthTimer.Tick -= DdeServerHealthTimer_Tick;

        if (_usesSharedConversations)
        {
            foreach (var conversation in _conversationsByTopic.Values)
            {
                conversation.StatusChanged -= Conversation_StatusChanged;
                conversation.Dispose();
            }
            _conversationsByTopic.Clear();
            _sharedSubscriptions.Clear();
        }

        // Sessions are copied and the tables cleared under the lock, but the sessions are disposed
        // outside it, so disposal does not hold _sync.
        IDdeContractSession[] sessions;
        lock (_sync)
        {
            sessions = _sessionsByContract.Values.ToArray();
            _sessionsByContract.Clear();
            _pendingContracts.Clear();
            _snapshotsByContract.Clear();
            _snapshotsBySymbol.Clear();
            _serverRecoveryContracts.Clear();
        }

        foreach (var session in sessions)
        {
            session.QuoteReceived -= Session_QuoteReceived;
            session.Dispose();
        }
        _diagnosticLog("DDE sessions 已全部結束。");
    }
}
