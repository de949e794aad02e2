/*
 * Defines a session that owns one DDE conversation per contract and exposes its quotes, status
 * publishing and diagnostic counters.
 */
namespace DDE.Api;

/// <summary>一個合約一條 DDE conversation 的 session（DdeQuoteManager 非共用模式使用）。</summary>
public interface IDdeContractSession : IDisposable
{
    event EventHandler<DdeQuoteSnapshot>? QuoteReceived;
    DdeContractInfo Contract { get; }
    bool IsConnected { get; }
    void ConnectAndStart();
    DdeQuoteSnapshot GetSnapshot();
    DdeSessionDiagnostics GetDiagnostics();
    DdeQuoteSnapshot PublishStatus(string status);
}

/// <summary>
/// Counts the callbacks received and the updates queued, processed or rejected, plus the times of
/// the latest callback and the latest processed update.
/// </summary>
public sealed record DdeSessionDiagnostics(
    long CallbackCount,
    long QueuedUpdateCount,
    long ProcessedUpdateCount,
    long RejectedUpdateCount,
    DateTimeOffset? LastCallbackAt,
    DateTimeOffset? LastProcessedAt);
