/*
 * Attaches one contract to a shared conversation by registering a hotlink per field. Each value
 * the conversation delivers is folded into a single snapshot, which is then raised through
 * QuoteReceived.
 */
namespace DDE.Api;

/// <summary>共用 DdeConversationCore 上的一個合約：每個欄位一條 hotlink，snapshot 更新規則與 DdeContractSession 相同。</summary>
internal sealed class DdeSharedSubscription
{
    public DdeSharedSubscription(DdeConversationCore conversation, DdeContractInfo contract)
    {
        Contract = contract;
        Snapshot = DdeContractSession.CreateSnapshot(contract);
        // Registration happens in the constructor, before any QuoteReceived handler can be
        // attached; a value delivered earlier updates Snapshot but notifies no one.
        foreach (var field in contract.SupportedFields ?? DdeQuoteFields.HotlinkFields)
            conversation.RegisterHotlink(contract.BuildItem(field), (value, isRequest) => PublishFieldUpdate(field, value, isRequest));
    }

    public event EventHandler<DdeQuoteSnapshot>? QuoteReceived;
    public DdeContractInfo Contract { get; }
    public DdeQuoteSnapshot Snapshot { get; }

    private void PublishFieldUpdate(DdeQuoteField field, string value, bool isRequest)
    {
        // Snapshot is updated in place, and the returned value is what listeners receive.
        var snapshot = DdeContractSession.ApplyFieldUpdate(Snapshot, Contract, field, value, DateTimeOffset.Now, isRequest);
        QuoteReceived?.Invoke(this, snapshot);
    }
}
