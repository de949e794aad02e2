/*
 * Shows live DDE quotes in a WPF grid and status bar, and manages the provider's lifetime. Quote
 * snapshots can arrive from any thread. QuoteReceived keeps the newest one per symbol under a
 * lock, and a 250 ms UI-thread timer drains that batch into rows for the resident contracts, then
 * sorts the rows and redraws the status line. Pipe-server and health events are marshalled to the
 * Dispatcher, where they reconcile the grid with the resident contracts, refresh the counts and
 * re-run the idle check, which a 30 s timer also runs. Closing only hides the window until
 * AllowClose is set; after that it detaches handlers and disposes the pipe server, timers and
 * quote manager.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DDE.Api;

namespace DDE.PriceProvider;

public partial class MainWindow : Window
{
    /// <summary>
    /// SuccessBrush marks a healthy or idle status line; WarningBrush marks waiting, repairing, or
    /// hotlinks without a connected session.
    /// </summary>
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(72, 205, 141));
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(238, 184, 89));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(244, 105, 105));
    /// <summary>
    /// Cap on the on-screen log, blank separator lines included; the oldest lines are dropped
    /// first.
    /// </summary>
    private const int MaxEventLines = 180;
    private readonly List<string> _eventLines = [];
    private readonly DdeQuoteManager _quoteManager;
    /// <summary>
    /// Keyed by provider symbol, ignoring case, and kept in step with QuoteRows: every row added to
    /// or removed from one is added to or removed from the other.
    /// </summary>
    private readonly Dictionary<string, QuoteGridRowViewModel> _quoteRows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the newest snapshot per symbol between render ticks; _pendingUiSync guards it
    /// because QuoteReceived may write while the timer drains on the UI thread.
    /// </summary>
    private readonly Dictionary<string, DdeQuoteSnapshot> _pendingUiSnapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pendingUiSync = new();
    private readonly System.Windows.Threading.DispatcherTimer _quoteRenderTimer;
    private readonly System.Windows.Threading.DispatcherTimer _idleShutdownTimer;
    private readonly DdeIdleShutdownPolicy _idleShutdownPolicy = new();
    private DateTime? _lastLogAt;
    private DdePipeServer? _pipeServer;
    /// <summary>
    /// Time of the last real quote; it stays set when the grid is reconciled, so the status bar
    /// keeps it after rows disappear.
    /// </summary>
    private DateTimeOffset? _lastQuoteAt;
    /// <summary>
    /// An int so Interlocked.Exchange can flip it from 0 to 1 exactly once.
    /// </summary>
    private int _startupActionsStarted;
    /// <summary>
    /// Latched on the first idle shutdown so later ticks or subscription events cannot start a
    /// second Close.
    /// </summary>
    private bool _idleShutdownRequested;

    public MainWindow()
    {
        InitializeComponent();
        ProviderVersionText.Text = $"Ralrevel Price Provider V{ProviderVersion.Value}";
        QuoteRows = [];
        DataContext = this;
        // The quote manager is built before the pipe server, which takes it as a constructor
        // argument.
        _quoteManager = new DdeQuoteManager(Dispatcher);
        _quoteManager.QuoteReceived += QuoteManager_QuoteReceived;
        _quoteManager.StatusMessage += PostLogLine;
        _quoteManager.DdeServerHealthChanged += QuoteManager_DdeServerHealthChanged;
        // A single DispatcherTimer keeps non-tick callers non-blocking; the timer drains one batch on the UI thread.
        _quoteRenderTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _quoteRenderTimer.Tick += QuoteRenderTimer_Tick;
        _quoteRenderTimer.Start();
        _idleShutdownTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _idleShutdownTimer.Tick += IdleShutdownTimer_Tick;
        _idleShutdownTimer.Start();
        // Runs before _pipeServer exists, so the count text shows zero subscriptions at first.
        ResetQuoteRows();
        RenderStatus("等待 DDE 報價源", WarningBrush);
        _pipeServer = new DdePipeServer(_quoteManager, PostLogLine);
        _pipeServer.ActiveSubscriptionsChanged += PipeServer_ActiveSubscriptionsChanged;
        _pipeServer.ClientConnectionsChanged += PipeServer_ClientConnectionsChanged;
        _pipeServer.ShutdownRequested += PipeServer_ShutdownRequested;
        _pipeServer.Start();
        // Gives the idle policy a first observation right after the pipe server starts, before
        // either timer has ticked.
        EvaluateIdleShutdown();
    }

    public ObservableCollection<QuoteGridRowViewModel> QuoteRows { get; }
    /// <summary>
    /// False means Closing only hides the window; both shutdown paths set it to true immediately
    /// before calling Close.
    /// </summary>
    internal bool AllowClose { get; set; }

    internal void StartBackgroundServices()
    {
        // Whichever caller arrives first, Window_Loaded or an outside caller, does the work; any
        // later call returns here.
        if (Interlocked.Exchange(ref _startupActionsStarted, 1) != 0)
        {
            return;
        }

        RenderProviderStatus();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StartBackgroundServices();
    }

#pragma warning disable CA1063 // Closing is an event handler, not a manual Dispose implementation.
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!AllowClose)
        {
            // Supervised mode keeps DDE alive while the window is only hidden.
            e.Cancel = true;
            Hide();
            return;
        }

        // Handlers are detached before disposal, so events raised while the pipe shuts down cannot
        // queue status renders or a second shutdown.
        if (_pipeServer is not null)
        {
            _pipeServer.ActiveSubscriptionsChanged -= PipeServer_ActiveSubscriptionsChanged;
            _pipeServer.ClientConnectionsChanged -= PipeServer_ClientConnectionsChanged;
            _pipeServer.ShutdownRequested -= PipeServer_ShutdownRequested;
        }
        ProviderFileLog.Write("DDE Provider 正常關閉開始；停止 Pipe 與 DDE timers。");
        // The pipe server is disposed before the quote manager it was built with, and the timers
        // stop before the manager's DDE resources are released.
        _pipeServer?.Dispose();
        _idleShutdownTimer.Stop();
        _idleShutdownTimer.Tick -= IdleShutdownTimer_Tick;
        _quoteRenderTimer.Stop();
        _quoteRenderTimer.Tick -= QuoteRenderTimer_Tick;
        _quoteManager.StatusMessage -= PostLogLine;
        _quoteManager.DdeServerHealthChanged -= QuoteManager_DdeServerHealthChanged;
        _quoteManager.Dispose();
        ProviderFileLog.Write("DDE Provider 正常關閉完成；所有 DDE instance 已 uninitialize。");
    }
#pragma warning restore CA1063

    private void QuoteManager_QuoteReceived(object? sender, DdeQuoteSnapshot snapshot)
    {
        // A blank symbol could not key a row, so the snapshot is dropped.
        if (string.IsNullOrWhiteSpace(snapshot.Symbol))
        {
            return;
        }

        lock (_pendingUiSync)
        {
            // Last write wins: if a symbol updates several times within one render interval, only
            // the final snapshot reaches the grid.
            _pendingUiSnapshots[snapshot.Symbol] = snapshot.Clone();
        }
    }

    private void QuoteManager_DdeServerHealthChanged(object? sender, DdeServerHealthChangedEventArgs e)
    {
        // BeginInvoke queues the render on the UI thread without blocking the thread that raised
        // the event.
        _ = Dispatcher.BeginInvoke(RenderProviderStatus);
    }

    private void QuoteRenderTimer_Tick(object? sender, EventArgs e)
    {
        DdeQuoteSnapshot[] snapshots;
        // The batch is copied and cleared under the lock, so grid updates run outside it and
        // QuoteReceived is never held up by row work.
        lock (_pendingUiSync)
        {
            if (_pendingUiSnapshots.Count == 0)
            {
                return;
            }

            snapshots = [.. _pendingUiSnapshots.Values];
            _pendingUiSnapshots.Clear();
        }

        bool changed = false;
        foreach (DdeQuoteSnapshot snapshot in snapshots)
        {
            // The |= operator, unlike ||, cannot short-circuit, so every snapshot in the batch is
            // applied.
            changed |= ApplyQuoteSnapshotToGrid(snapshot);
        }

        // Snapshots for symbols that are no longer resident leave changed false, which skips
        // sorting and the status redraw.
        if (changed)
        {
            SortQuoteRows();
            RenderProviderStatus();
        }
    }

    private bool ApplyQuoteSnapshotToGrid(DdeQuoteSnapshot snapshot)
    {
        // A snapshot whose symbol matches no resident contract is dropped, so late quotes cannot
        // bring back a row that was removed.
        if (!TryGetActiveSubscription(snapshot.Symbol, out DdeContractInfo subscription))
        {
            return false;
        }

        // Contract, symbol and days to expiry come from the subscription and market fields from
        // the incoming snapshot. For example, an incoming "txf" matches the resident "TXF" and
        // updates the row keyed "TXF".
        var gridSnapshot = new DdeQuoteSnapshot
        {
            Contract = subscription.Contract,
            Symbol = subscription.ProviderSymbol,
            Last = snapshot.Last,
            Bid = snapshot.Bid,
            Ask = snapshot.Ask,
            Change = snapshot.Change,
            ChangePercent = snapshot.ChangePercent,
            TotalVolume = snapshot.TotalVolume,
            DaysToExpiry = subscription.DaysToExpiry,
            ReceivedAt = snapshot.ReceivedAt,
            ConnectedAt = snapshot.ConnectedAt,
            LastHotlinkAt = snapshot.LastHotlinkAt,
            Status = snapshot.Status,
            IsRequest = snapshot.IsRequest,
            IsStatusOnly = snapshot.IsStatusOnly,
            CurrentField = snapshot.CurrentField,
            CurrentLast = snapshot.CurrentLast,
            CurrentTotalVolume = snapshot.CurrentTotalVolume
        };

        // A new row goes into both collections; its position is fixed later by SortQuoteRows in
        // the same tick.
        if (!_quoteRows.TryGetValue(gridSnapshot.Symbol, out QuoteGridRowViewModel? existing))
        {
            existing = new QuoteGridRowViewModel(gridSnapshot);
            _quoteRows.Add(gridSnapshot.Symbol, existing);
            QuoteRows.Add(existing);
        }
        else
        {
            existing.Apply(gridSnapshot);
        }

        // X 代號或 HEARTBEAT 只是連線健康心跳，不是真實報價；不能覆蓋
        // 先前商品收到的最後報價時間。
        if (!gridSnapshot.IsRequest && !gridSnapshot.IsStatusOnly && gridSnapshot.ReceivedAt.HasValue)
        {
            _lastQuoteAt = gridSnapshot.ReceivedAt;
        }

        return true;
    }

    private void PipeServer_ActiveSubscriptionsChanged(object? sender, EventArgs e)
    {
        // Pipe events come from background pipe work. Reconciling runs first so the status line
        // and the idle check see the updated rows.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // 格線會跟著目前訂閱調整，但最後報價時刻仍保留在狀態列。
            ReconcileQuoteRowsWithActiveSubscriptions();
            RenderProviderStatus();
            EvaluateIdleShutdown();
        });
    }

    private void IdleShutdownTimer_Tick(object? sender, EventArgs e) => EvaluateIdleShutdown();

    /// <summary>
    /// Runs on the UI thread from the constructor, the 30 s timer and subscription changes. The
    /// policy decides from the current subscription count and time whether the idle period is over.
    /// </summary>
    private void EvaluateIdleShutdown()
    {
        if (_idleShutdownRequested || _pipeServer is null)
        {
            return;
        }

        if (!_idleShutdownPolicy.ObserveSubscriptionCount(_pipeServer.SubscriptionCount, DateTimeOffset.Now))
        {
            return;
        }

        // AllowClose is set before Close so Window_Closing performs the full cleanup instead of
        // hiding; the application shutdown follows.
        _idleShutdownRequested = true;
        ProviderFileLog.Write("連續 10 分鐘沒有任何客戶端訂閱；DDE Provider 將正常結束。");
        AllowClose = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void PipeServer_ClientConnectionsChanged(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(RenderProviderStatus);
    }

    private void PipeServer_ShutdownRequested(object? sender, EventArgs e)
    {
        // The pipe reader is background work; WPF shutdown and DDE cleanup must
        // execute once on the UI thread.
        _ = Dispatcher.BeginInvoke(() =>
        {
            ProviderFileLog.Write("管理式 shutdown 已切回 UI Dispatcher，準備關閉 DDE Provider。");
            AllowClose = true;
            Close();
            System.Windows.Application.Current.Shutdown();
        });
    }

    private void ResetQuoteRows()
    {
        // Both row stores are cleared together; sorting an empty list only refreshes the count
        // text.
        _quoteRows.Clear();
        QuoteRows.Clear();
        SortQuoteRows();
        UpdateQuoteCount();
        LastQuoteText.Text = "最後報價 -";
    }

    private void ReconcileQuoteRowsWithActiveSubscriptions()
    {
        // Each call fetches the resident contracts once; the grid rows are built from these
        // contracts and their provider symbols.
        DdeContractInfo[] residentContracts = _quoteManager.GetResidentContracts();
        var activeSymbols = residentContracts
            .Select(subscription => subscription.ProviderSymbol)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 格線必須與目前 resident DDE contracts 完全一致。
        // 先移除不再被 provider 承認的商品，再確保每個承認商品都有一列。
        string[] staleSymbols = _quoteRows.Keys
            .Where(symbol => !activeSymbols.Contains(symbol))
            .ToArray();
        foreach (string staleSymbol in staleSymbols)
        {
            if (_quoteRows.TryGetValue(staleSymbol, out QuoteGridRowViewModel? row))
            {
                QuoteRows.Remove(row);
            }

            _quoteRows.Remove(staleSymbol);
        }

        foreach (DdeContractInfo subscription in residentContracts)
        {
            if (!_quoteRows.ContainsKey(subscription.ProviderSymbol))
            {
                // A new row starts from the manager's current snapshot for the contract if one
                // exists. Otherwise it gets a placeholder with no prices and a subscribing status.
                if (!_quoteManager.TryGetSnapshotByContract(subscription.Contract, out DdeQuoteSnapshot snapshot))
                {
                    snapshot = new DdeQuoteSnapshot
                    {
                        Contract = subscription.Contract,
                        Symbol = subscription.ProviderSymbol,
                        DaysToExpiry = subscription.DaysToExpiry,
                        Status = "訂閱中，建立 DDE hotlink"
                    };
                }

                var row = new QuoteGridRowViewModel(snapshot);
                _quoteRows.Add(subscription.ProviderSymbol, row);
                QuoteRows.Add(row);
            }
        }

        SortQuoteRows();
        if (QuoteRows.Count == 0)
        {
            LastQuoteText.Text = "最後報價 -";
        }
    }

    private bool TryGetActiveSubscription(string symbol, out DdeContractInfo subscription)
    {
        // A linear, case-insensitive search of the resident contracts; the null-forgiving value is
        // tested by the return line.
        subscription = _quoteManager.GetResidentContracts()
            .FirstOrDefault(item => string.Equals(item.ProviderSymbol, symbol, StringComparison.OrdinalIgnoreCase))!;
        return subscription is not null;
    }

    private void SortQuoteRows()
    {
        // Rows are ordered by Contract, ignoring case, then moved in place, so the bound grid
        // keeps the same row objects and gets only move notifications. For example, [B, A, C]
        // needs one Move(1, 0) to become [A, B, C].
        QuoteGridRowViewModel[] ordered = QuoteRows
            .OrderBy(row => row.Contract, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        for (int index = 0; index < ordered.Length; index++)
        {
            int currentIndex = QuoteRows.IndexOf(ordered[index]);
            if (currentIndex != index)
            {
                QuoteRows.Move(currentIndex, index);
            }
        }

        UpdateQuoteCount();
    }

    private void UpdateQuoteCount()
    {
        int clientSubscriptionCount = _pipeServer?.SubscriptionCount ?? 0;
        // Rows and client subscriptions are counted separately, so the two numbers can differ, for
        // example while a row is being removed.
        QuoteCountText.Text = $"商品 {QuoteRows.Count.ToString(CultureInfo.InvariantCulture)} / 訂閱 {clientSubscriptionCount.ToString(CultureInfo.InvariantCulture)}";
    }

    private void RenderProviderStatus()
    {
        DdeQuoteHealthSummary quoteHealth = _quoteManager.GetHealthSummary();
        // "Connected" sessions and "resident" sessions are separate counts. The resident count is
        // shown as Hotlink, and the connected count decides whether the source counts as
        // connected.
        bool hasConnectedSession = quoteHealth.ConnectedSessionCount > 0;
        int residentSubscriptionCount = _pipeServer?.SubscriptionCount ?? 0;
        int hotlinkCount = quoteHealth.ResidentSessionCount;
        // Repair is assumed if the manager reports a reconnect or if any row status contains one
        // of the markers IsRepairStatus looks for.
        bool repairInProgress = quoteHealth.ReconnectInProgress
            || QuoteRows.Any(row => IsRepairStatus(row.Status));
        bool hasClientSubscription = residentSubscriptionCount > 0;
        // Checked in order: no subscriptions, no hotlinks, repair, any row quoting, any connected
        // session. For example, 2 subscriptions, 2 hotlinks, 0 connected sessions and no repair
        // falls through to the last fallback.
        string mainState = !hasClientSubscription
            ? "等待訂閱"
            : hotlinkCount == 0
                ? "等待 DDE 連線"
                : repairInProgress
                    ? "報價修復中"
                    : QuoteRows.Any(row => string.Equals(row.Status, "報價中", StringComparison.OrdinalIgnoreCase))
                        ? "報價正常"
                        : hasConnectedSession
                            ? "等待報價"
                            : "等待 DDE 報價源";
        string sourceState = !hasClientSubscription
            ? "DDE待命"
            : hasConnectedSession
                ? "DDE已連線"
                : "DDE未連線";
        // This overrides the plain not-connected text when a repair is also under way.
        if (hasClientSubscription && !hasConnectedSession && repairInProgress)
        {
            sourceState = "DDE連線待重試";
        }

        string marketState = quoteHealth.MarketOpen ? "開盤中" : "非開盤";
        int programConnectionCount = _pipeServer?.ConnectedClientCount ?? 0;
        RenderStatus(
            $"{mainState}   |   {sourceState}   |   {marketState}   |   程式 {programConnectionCount.ToString(CultureInfo.InvariantCulture)}   |   Hotlink {hotlinkCount.ToString(CultureInfo.InvariantCulture)}   |   訂閱 {residentSubscriptionCount.ToString(CultureInfo.InvariantCulture)}",
            hasClientSubscription && (repairInProgress || hotlinkCount > 0 && !hasConnectedSession) ? WarningBrush : SuccessBrush);
        // Shows "-" until the first real quote sets _lastQuoteAt.
        LastQuoteText.Text = $"最後報價 {_lastQuoteAt?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-"}";
    }

    private void RenderStatus(string text, Brush brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = brush;
    }

    /// <summary>
    /// A plain substring test: any status text containing either marker counts as repairing.
    /// </summary>
    private static bool IsRepairStatus(string status) =>
        status.Contains("重建", StringComparison.OrdinalIgnoreCase)
        || status.Contains("重連", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Must run on the UI thread because it writes to EventLogBox.
    /// </summary>
    private void AppendLogLine(string message)
    {
        DateTime now = DateTime.Now;
        // A blank line separates entries that are more than a minute apart, so bursts of activity
        // stand out.
        if (_lastLogAt is not null && now - _lastLogAt.Value > TimeSpan.FromMinutes(1))
        {
            _eventLines.Add(string.Empty);
        }

        _eventLines.Add($"{now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {message}");
        _lastLogAt = now;
        // Trims from the front, so the newest MaxEventLines entries survive.
        while (_eventLines.Count > MaxEventLines)
        {
            _eventLines.RemoveAt(0);
        }

        // The whole text is rebuilt each time; the caret and scroll move to the end so the newest
        // line is visible.
        EventLogBox.Text = string.Join(Environment.NewLine, _eventLines);
        EventLogBox.CaretIndex = EventLogBox.Text.Length;
        EventLogBox.ScrollToEnd();
    }

    /// <summary>
    /// The file write happens on the caller's thread; only the on-screen append is moved to the UI
    /// thread when needed.
    /// </summary>
    private void PostLogLine(string message)
    {
        ProviderFileLog.Write(message);
        if (Dispatcher.CheckAccess())
        {
            AppendLogLine(message);
        }
        else
        {
            _ = Dispatcher.BeginInvoke(() => AppendLogLine(message));
        }
    }

    /// <summary>
    /// Each field is held as display text, and PropertyChanged is raised only for fields whose text
    /// actually changed.
    /// </summary>
    public sealed class QuoteGridRowViewModel : INotifyPropertyChanged
    {
        public QuoteGridRowViewModel(DdeQuoteSnapshot snapshot)
        {
            // The constructor runs the same path as updates; nothing has subscribed to
            // PropertyChanged yet.
            Apply(snapshot);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Contract { get; private set; } = "-";
        public string Symbol { get; private set; } = "-";
        public string Last { get; private set; } = "-";
        public string Bid { get; private set; } = "-";
        public string Ask { get; private set; } = "-";
        public string Change { get; private set; } = "-";
        public string ChangePercent { get; private set; } = "-";
        public string TotalVolume { get; private set; } = "-";
        public string DaysToExpiry { get; private set; } = "-";
        public string UpdatedAt { get; private set; } = "-";
        public string Status { get; private set; } = "-";

        /// <summary>
        /// Nulls become "-". Prices show up to four decimals (1.23456 becomes "1.2346"), a
        /// percentage gets two decimals and a sign (1.5 becomes "1.50%"), and the received time is
        /// shown as local HH:mm:ss.
        /// </summary>
        public void Apply(DdeQuoteSnapshot snapshot)
        {
            SetValue(nameof(Contract), snapshot.Contract);
            SetValue(nameof(Symbol), snapshot.Symbol);
            SetValue(nameof(Last), Display(snapshot.Last));
            SetValue(nameof(Bid), Display(snapshot.Bid));
            SetValue(nameof(Ask), Display(snapshot.Ask));
            SetValue(nameof(Change), Display(snapshot.Change));
            SetValue(nameof(ChangePercent), DisplayPercent(snapshot.ChangePercent));
            SetValue(nameof(TotalVolume), Display(snapshot.TotalVolume));
            SetValue(
                nameof(DaysToExpiry),
                snapshot.DaysToExpiry?.ToString(CultureInfo.InvariantCulture) ?? "-");
            SetValue(
                nameof(UpdatedAt),
                snapshot.ReceivedAt?.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "-");
            SetValue(nameof(Status), Display(snapshot.Status));
        }

        /// <summary>綁定 provider 價格來源不可用時的明確狀態。</summary>
        public void SetStatus(string status)
        {
            SetValue(nameof(Status), Display(status));
        }

        /// <summary>
        /// An equal value returns early without an event, and an unknown name returns silently, so
        /// a new property also needs a case here.
        /// </summary>
        private void SetValue(string propertyName, string value)
        {
            switch (propertyName)
            {
                case nameof(Contract):
                    if (Contract == value)
                    {
                        return;
                    }

                    Contract = value;
                    break;
                case nameof(Symbol):
                    if (Symbol == value)
                    {
                        return;
                    }

                    Symbol = value;
                    break;
                case nameof(Last):
                    if (Last == value)
                    {
                        return;
                    }

                    Last = value;
                    break;
                case nameof(Bid):
                    if (Bid == value)
                    {
                        return;
                    }

                    Bid = value;
                    break;
                case nameof(Ask):
                    if (Ask == value)
                    {
                        return;
                    }

                    Ask = value;
                    break;
                case nameof(Change):
                    if (Change == value)
                    {
                        return;
                    }

                    Change = value;
                    break;
                case nameof(ChangePercent):
                    if (ChangePercent == value)
                    {
                        return;
                    }

                    ChangePercent = value;
                    break;
                case nameof(TotalVolume):
                    if (TotalVolume == value)
                    {
                        return;
                    }

                    TotalVolume = value;
                    break;
                case nameof(DaysToExpiry):
                    if (DaysToExpiry == value)
                    {
                        return;
                    }

                    DaysToExpiry = value;
                    break;
                case nameof(UpdatedAt):
                    if (UpdatedAt == value)
                    {
                        return;
                    }

                    UpdatedAt = value;
                    break;
                case nameof(Status):
                    if (Status == value)
                    {
                        return;
                    }

                    Status = value;
                    break;
                default:
                    return;
            }

            // Reached only after a field has actually changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string Display(decimal? value) =>
            value?.ToString("0.####", CultureInfo.InvariantCulture) ?? "-";

        private static string DisplayPercent(decimal? value) =>
            value is null ? "-" : $"{value.Value.ToString("0.00", CultureInfo.InvariantCulture)}%";

        private static string Display(long? value) =>
            value?.ToString(CultureInfo.InvariantCulture) ?? "-";

        /// <summary>
        /// Whitespace-only text is also shown as "-".
        /// </summary>
        private static string Display(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
