/*
 * Tests contract resolution, field parsing, error formatting, and the shared conversation's quote
 * and reconnect path. The conversation test drives hotlink activation and the reconnect timer by
 * hand. It uses a TimeProvider whose clock moves only when set, and a server object that publishes
 * values and can be stopped and restarted.
 */
using DDE.Api;
using DDE.Stubs;
using Xunit;

namespace DDE.PriceProvider.Tests;

public sealed class DdeApiTests
{
    /// <summary>
    /// Local noon on the 10th of the month, six days before that month's settlement day on the
    /// 16th.
    /// </summary>
    private static readonly DateTimeOffset December10 = new(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Local));

    [Fact]
    public void SharedConversationDeliversQuotesAndReconnectsAfterServerRestart()
    {
        var server = new MmsDdeServerStandIn("FUSA", "INDX");
        var time = new ManualTimeProvider(DateTimeOffset.UnixEpoch);
        var contract = DdeContractCatalog.Resolve("TXF202612", null, December10, true).Contract!;
        // Published before the conversation starts, so the value reaches the snapshot through the
        // initial request, which is why IsRequest is true below; the comma is accepted as a
        // thousands separator.
        server.Publish("FUSA", "TXFL6.125", "23,456");
        using var conversation = new DdeConversationCore("MMSDDE", contract.DdeTopic, server, time);
        var hotlinks = new Dictionary<string, DdeConversationHotlinkState>();
        conversation.HotlinkStatusChanged += (_, status) => hotlinks[status.Item] = status.State;

        conversation.Start();
        Assert.True(conversation.IsConnected);
        var subscription = new DdeSharedSubscription(conversation, contract);
        var quotes = new List<DdeQuoteSnapshot>();
        subscription.QuoteReceived += (_, quote) => quotes.Add(quote);

        // Hotlinks start out pending and one activates per call; the bid item comes first because
        // registration follows the order of the field code table.
        Assert.True(conversation.TryActivateOnePendingHotlink());
        Assert.Equal(["TXFL6.101"], hotlinks.Keys);
        // Activates the rest; the call returns false once nothing is pending.
        while (conversation.TryActivateOnePendingHotlink())
        {
        }

        // Six hotlinks, one for each field that has a code, because futures contracts have no
        // field list of their own.
        Assert.Equal(6, hotlinks.Values.Count(state => state == DdeConversationHotlinkState.Active));
        Assert.Equal(23456m, subscription.Snapshot.Last);
        Assert.True(subscription.Snapshot.IsRequest);

        // This is an advise update, so the value goes to both CurrentLast and Last, and the status
        // changes to the quoting text.
        server.Publish("FUSA", "TXFL6.125", "23460");
        Assert.Equal("報價中", subscription.Snapshot.Status);
        Assert.Equal(23460m, subscription.Snapshot.CurrentLast);
        Assert.Equal(23460m, quotes[^1].Last);

        // Stopping the server drops the conversation to WaitingToConnect and returns every hotlink
        // to Pending.
        server.StopServer();
        Assert.Equal(DdeConversationState.WaitingToConnect, conversation.Status.State);
        Assert.All(hotlinks.Values, state => Assert.Equal(DdeConversationHotlinkState.Pending, state));

        server.StartServer();
        // The clock has not moved since the stop, so 9 seconds is too early and 10 seconds is
        // enough for the reconnect attempt.
        time.Now += TimeSpan.FromSeconds(9);
        conversation.Tick();
        Assert.False(conversation.IsConnected);
        time.Now += TimeSpan.FromSeconds(1);
        conversation.Tick();
        Assert.True(conversation.IsConnected);
        // Hotlinks must be activated again after reconnecting, the same way as after the first
        // connect.
        while (conversation.TryActivateOnePendingHotlink())
        {
        }

        // The volume arrives with a comma and is parsed to 1234, while Last keeps its value from
        // before the restart.
        server.Publish("FUSA", "TXFL6.404", "1,234");
        Assert.Equal(1234, subscription.Snapshot.CurrentTotalVolume);
        Assert.Equal(23460m, subscription.Snapshot.Last);
    }

    [Fact]
    public void FuturesContractResolvesToMonthLetterSymbolAndThirdWednesday()
    {
        // Padded lower-case input is trimmed and upper-cased before matching.
        var result = DdeContractCatalog.Resolve(" txf202612 ", null, December10, true);

        Assert.True(result.Success);
        var contract = result.Contract!;
        Assert.Equal("TXF202612", contract.Contract);
        Assert.Equal("TXFL6", contract.ProviderSymbol);
        Assert.Equal("FUSA", contract.DdeTopic);
        Assert.Null(contract.SupportedFields);
        // Settlement on the 16th minus the reference day, the 10th, gives 6.
        Assert.Equal(6, contract.DaysToExpiry);
        Assert.Equal("TXFL6.125", contract.BuildItem(DdeQuoteField.Last));
        // January of the next year gives letter A and digit 7; an explicit symbol is trimmed and
        // used as given.
        Assert.Equal("MXFA7.404", DdeContractCatalog.Resolve("MXF202701", null, December10, true).Contract!.BuildItem(DdeQuoteField.TotalVolume));
        Assert.Equal("MYTMF.101", DdeContractCatalog.Resolve("TMF202701", " MYTMF ", December10, true).Contract!.BuildItem(DdeQuoteField.Bid));
    }

    [Fact]
    public void SettledContractIsRejectedOnlyWhenAsked()
    {
        // 23:00 local on the settlement day leaves zero days, and the contract has not settled
        // yet.
        var settlementDay = new DateTimeOffset(new DateTime(2026, 12, 16, 23, 0, 0, DateTimeKind.Local));
        var onSettlementDay = DdeContractCatalog.Resolve("TXF202612", null, settlementDay, true);
        Assert.Equal(0, onSettlementDay.Contract!.DaysToExpiry);
        Assert.False(onSettlementDay.Contract.HasSettled());

        // Two hours later crosses midnight into the next local day, which is after the settlement
        // day.
        var dayAfter = settlementDay.AddHours(2);
        var rejected = DdeContractCatalog.Resolve("TXF202612", null, dayAfter, true);
        Assert.False(rejected.Success);
        Assert.Equal(DdeContractResolveError.Settled, rejected.Error);

        var resolved = DdeContractCatalog.Resolve("TXF202612", null, dayAfter, false);
        Assert.True(resolved.Success);
        Assert.True(resolved.Contract!.HasSettled());
    }

    [Theory]
    [InlineData("TWII")]
    [InlineData(" 加權指數 ")]
    public void IndexAliasesResolveToTaiex(string alias)
    {
        // The explicit symbol is ignored for the index, whose entry is fixed.
        var contract = DdeContractCatalog.Resolve(alias, "IGNORED", December10, true).Contract!;

        Assert.Equal("TAIEX", contract.Contract);
        Assert.Equal("INDX", contract.DdeTopic);
        Assert.Equal([DdeQuoteField.Last], contract.SupportedFields);
        // The index's fixed item code replaces the field code.
        Assert.Equal("TWI.505", contract.BuildItem(DdeQuoteField.Last));
        // With no settlement day, there is no expiry count and the index never settles.
        Assert.Null(contract.DaysToExpiry);
        Assert.False(contract.HasSettled());
    }

    [Theory]
    [InlineData("TXF2026")]
    [InlineData("ABC202612")]
    [InlineData("TXF202613")]
    public void UnknownContractsFail(string contract)
    {
        // A too-short code, an unknown root and month 13 all report Unknown with no contract.
        var result = DdeContractCatalog.Resolve(contract, null, December10, false);

        Assert.False(result.Success);
        Assert.Equal(DdeContractResolveError.Unknown, result.Error);
        Assert.Null(result.Contract);
    }

    [Fact]
    public void FieldValuesAreParsedAsMmsddeSendsThem()
    {
        var contract = DdeContractCatalog.Resolve("TXF202612", null, December10, true).Contract!;
        var snapshot = DdeContractSession.CreateSnapshot(contract);

        // The percent sign and surrounding spaces are stripped, and "--" clears the field to null.
        DdeContractSession.ApplyFieldUpdate(snapshot, contract, DdeQuoteField.ChangePercent, " -1.25% ", December10, false);
        DdeContractSession.ApplyFieldUpdate(snapshot, contract, DdeQuoteField.Bid, "--", December10, false);
        Assert.Equal(-1.25m, snapshot.ChangePercent);
        Assert.Null(snapshot.Bid);
        // A null bid with no last or ask price means no quote.
        Assert.False(snapshot.HasQuote);

        // A request value fills TotalVolume, leaves CurrentTotalVolume untouched and sets the
        // snapshot-fetched status.
        DdeContractSession.ApplyFieldUpdate(snapshot, contract, DdeQuoteField.TotalVolume, "12,345", December10, true);
        Assert.Equal(12345, snapshot.TotalVolume);
        Assert.Null(snapshot.CurrentTotalVolume);
        Assert.Equal("已取得快照", snapshot.Status);
    }

    [Fact]
    public void FormatErrorNamesKnownCodesAndPrintsOthersInHex()
    {
        // Known DMLERR codes map to their names; any other code prints as eight hex digits.
        Assert.Equal("DMLERR_NO_CONV_ESTABLISHED", DdeException.FormatError(0x400A));
        Assert.Equal("0x00001234", DdeException.FormatError(0x1234));
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so time moves only when a test sets Now.
    /// </summary>
    private sealed class ManualTimeProvider(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
