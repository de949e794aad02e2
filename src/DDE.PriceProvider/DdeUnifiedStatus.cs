/*
 * Turns a DdeRuntimeSnapshot of service counters and flags into one DdeUnifiedStatus made of a
 * state code, a reason code and a detail message. Map tests its conditions in a fixed priority
 * order, and the first match wins. Create works out the shared boolean fields.
 */
namespace DDE.PriceProvider;

internal sealed record DdeRuntimeSnapshot(
    bool StartupCompleted,
    int SubscriptionCount,
    int ConnectedSessionCount,
    int UsableQuoteSubscriptionCount,
    bool ReconnectScheduled,
    bool DdeServerRunning,
    bool DdeServerResponding,
    string? LastError,
    DateTimeOffset UpdatedAt);

internal sealed record DdeUnifiedStatus(
    string StateCode,
    string ReasonCode,
    string Detail,
    bool IsLoggedIn,
    bool IsQuoteConnected,
    bool IsReady,
    bool ReconnectScheduled,
    string? LastError,
    DateTimeOffset UpdatedAt);

internal static class DdeUnifiedStatusMapper
{
    public static DdeUnifiedStatus Map(DdeRuntimeSnapshot snapshot)
    {
        // A whitespace-only error becomes null, so the no-session check below reads it as having
        // no error.
        var lastError = string.IsNullOrWhiteSpace(snapshot.LastError) ? null : snapshot.LastError;

        if (!snapshot.StartupCompleted)
        {
            return Create("starting", "startup_in_progress", "正在初始化 DDE 報價服務", snapshot, lastError);
        }

        // Reconnect outranks the counters. With ReconnectScheduled true and zero subscriptions,
        // the result is reconnecting, not standby.
        if (snapshot.ReconnectScheduled)
        {
            return Create("reconnecting", "reconnect_scheduled", "DDE 報價來源恢復中，正在重建商品連線", snapshot, lastError);
        }

        if (snapshot.SubscriptionCount == 0)
        {
            return Create("standby", "no_subscription", "DDE 服務正常，等待客戶端訂閱", snapshot, lastError);
        }

        // With no connected session, a missing error means the connection is still pending, while
        // any recorded error means it failed.
        if (snapshot.ConnectedSessionCount == 0)
        {
            return lastError is null
                ? Create("connecting", "conversation_pending", "正在建立 DDE 商品報價連線", snapshot, null)
                : Create("faulted", "conversation_connect_failed", "DDE 商品連線建立失敗", snapshot, lastError);
        }

        // For example, 3 subscriptions and 2 sessions but 0 usable quotes give connecting with
        // awaiting_first_quote.
        if (snapshot.UsableQuoteSubscriptionCount == 0)
        {
            return Create("connecting", "awaiting_first_quote", "DDE 商品已連線，等待首筆可用報價", snapshot, lastError);
        }

        return Create("ready", "quote_available", "DDE 報價服務已就緒", snapshot, lastError);
    }

    private static DdeUnifiedStatus Create(
        string stateCode,
        string reasonCode,
        string detail,
        DdeRuntimeSnapshot snapshot,
        string? lastError)
    {
        // IsLoggedIn is true for every state. IsQuoteConnected needs both counts above zero, so it
        // can be true even while starting or reconnecting. IsReady holds only for the ready state.
        return new DdeUnifiedStatus(
            StateCode: stateCode,
            ReasonCode: reasonCode,
            Detail: detail,
            IsLoggedIn: true,
            IsQuoteConnected: snapshot.SubscriptionCount > 0 && snapshot.ConnectedSessionCount > 0,
            IsReady: stateCode == "ready",
            ReconnectScheduled: snapshot.ReconnectScheduled,
            LastError: lastError,
            UpdatedAt: snapshot.UpdatedAt);
    }
}
