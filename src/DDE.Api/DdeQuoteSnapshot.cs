/*
 * Holds the latest quote and connection state for one contract as a plain mutable object.
 */
namespace DDE.Api;

/// <summary>單一商品的最新報價與狀態；可經 System.Text.Json 往返。</summary>
public sealed class DdeQuoteSnapshot
{
    public string Contract { get; set; } = "";
    public string Symbol { get; set; } = "";
    public decimal? Last { get; set; }
    public decimal? Bid { get; set; }
    public decimal? Ask { get; set; }
    public decimal? Open { get; set; }
    public decimal? PreviousClose { get; set; }
    public decimal? Change { get; set; }
    public decimal? ChangePercent { get; set; }
    public long? TotalVolume { get; set; }
    public int? DaysToExpiry { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public DateTimeOffset? ConnectedAt { get; set; }
    public DateTimeOffset? LastHotlinkAt { get; set; }
    public string Status { get; set; } = "";
    public bool IsRequest { get; set; }
    public bool IsStatusOnly { get; set; }
    public bool IsStale { get; set; }
    public DdeQuoteField? CurrentField { get; set; }
    public decimal? CurrentLast { get; set; }
    public long? CurrentTotalVolume { get; set; }

    /// <summary>
    /// Only prices count, so a snapshot holding just volume or change values still reports no
    /// quote.
    /// </summary>
    public bool HasQuote => Last.HasValue || Bid.HasValue || Ask.HasValue;

    /// <summary>
    /// A shallow copy; every property is a string or a value type, so the copy shares no mutable
    /// state with the original.
    /// </summary>
    public DdeQuoteSnapshot Clone() => (DdeQuoteSnapshot)MemberwiseClone();
}
