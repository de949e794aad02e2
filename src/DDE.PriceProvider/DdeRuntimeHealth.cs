/*
 * Immutable records for DDE price data: an aggregate health summary, per-contract subscription
 * outcomes, reconnect candidates and server process snapshots. They only carry values and have no
 * behavior. The Dde alias lets a reconnect candidate hold a pending DDE.Api contract description.
 */
using Dde = DDE.Api;

namespace DDE.PriceProvider;

/// <summary>應用程式層匯總 DDE 壽命、訂閱、接收與報價新鮮度的運作狀態。</summary>
internal sealed record DdeQuoteHealthSummary(
    int ResidentSessionCount,
    int ConnectedSessionCount,
    int StaleSessionCount,
    bool ReconnectInProgress,
    bool MarketOpen,
    string LastError,
    bool DdeServerRunning,
    bool DdeServerResponding,
    int? DdeServerProcessId,
    long CallbackCount,
    long QueuedUpdateCount,
    long ProcessedUpdateCount,
    long RejectedUpdateCount,
    DateTimeOffset? LastCallbackAt,
    DateTimeOffset? LastProcessedAt);

/// <summary>Connect/Reconnect 每個合約的結果，避免把「曾經訂閱過」誤判為「本次啟用」。</summary>
internal sealed record DdeSubscriptionResult(
    string Contract,
    string ProviderSymbol,
    bool Connected,
    bool AlreadyActive);

/// <summary>由哨兵與接收層共同判斷是否需要 Reconnect 的不可變候選資訊。</summary>
internal sealed record DdeReconnectCandidate(
    string Contract,
    bool Force,
    string Reason,
    Dde.DdeContractInfo? PendingContract = null);

/// <summary>開盤後決策 DDE server 是否需要視覺回復所觀察到的程序快照。</summary>
internal sealed record DdeServerProcessObservation(
    bool Running,
    bool Responding,
    int? ProcessId);

/// <summary>
/// Event payload for a change in DDE server health. It repeats the Running, Responding and
/// ProcessId fields of DdeServerProcessObservation and adds a State string and a Message string.
/// </summary>
internal sealed record DdeServerHealthChangedEventArgs(
    bool Running,
    bool Responding,
    int? ProcessId,
    string State,
    string Message);
