/*
 * Contract for a quote source that subscribes and retires contracts, serves the latest snapshot by
 * symbol, raises quote and server-health events, and summarizes health.
 */
namespace DDE.PriceProvider;

using DDE.Api;

internal interface IDdeQuoteManager
{
    event EventHandler<DdeQuoteSnapshot> QuoteReceived;
    event EventHandler<DdeServerHealthChangedEventArgs> DdeServerHealthChanged;

    Task<DdeSubscriptionResult> SubscribeAsync(string contract, string? explicitSymbol);
    Task RetireContractAsync(string contract);
    bool TryGetSnapshotBySymbol(string symbol, out DdeQuoteSnapshot? snapshot);
    DdeQuoteHealthSummary GetHealthSummary();
}
