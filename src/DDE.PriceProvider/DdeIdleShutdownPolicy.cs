/*
 * Decides when the provider has gone without subscriptions long enough to stop: a positive count
 * clears the idle start, and the first other count marks it.
 */
namespace DDE.PriceProvider;

internal sealed class DdeIdleShutdownPolicy
{
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);
    private DateTimeOffset? _idleSince;

    public bool ObserveSubscriptionCount(int subscriptionCount, DateTimeOffset observedAt)
    {
        if (subscriptionCount > 0)
        {
            _idleSince = null;
            return false;
        }

        // Later zero counts keep the first timestamp, so observations at minute 0 and minute 10
        // return true.
        _idleSince ??= observedAt;
        return observedAt - _idleSince.Value >= IdleTimeout;
    }
}
