/*
 * Turns a client's contract code into the DDE topic, provider symbol and settlement day needed to
 * subscribe. Resolve trims and upper-cases the input and maps the index aliases to one fixed index
 * entry. Otherwise it accepts only a three-letter futures root followed by a yyyyMM month,
 * deriving the symbol and the third-Wednesday settlement day. DdeContractInfo then builds DDE item
 * names and answers expiry questions, using either the clock passed to Resolve or the current
 * local time.
 */
using System.Globalization;

namespace DDE.Api;

public enum DdeContractResolveError
{
    None,
    Unknown,
    Settled,
}

/// <summary>
/// Success is true only with Error None and a non-null Contract; every failure carries a null
/// Contract.
/// </summary>
public sealed record DdeContractResolveResult(bool Success, DdeContractResolveError Error, DdeContractInfo? Contract);

/// <summary>一個可訂閱的 DDE 商品：topic、provider 代號與結算日。</summary>
public sealed class DdeContractInfo
{
    private readonly DateOnly? _settlementDay;
    private readonly DateTimeOffset? _now;
    private readonly string? _itemCode;

    internal DdeContractInfo(string contract, string providerSymbol, string ddeTopic, DateOnly? settlementDay, DateTimeOffset? now, IReadOnlyList<DdeQuoteField>? supportedFields = null, string? itemCode = null)
    {
        Contract = contract;
        ProviderSymbol = providerSymbol;
        DdeTopic = ddeTopic;
        SupportedFields = supportedFields;
        _settlementDay = settlementDay;
        _now = now;
        _itemCode = itemCode;
    }

    public string Contract { get; }
    public string ProviderSymbol { get; }
    public string DdeTopic { get; }

    /// <summary>null 表示使用 DdeQuoteFields.HotlinkFields。</summary>
    public IReadOnlyList<DdeQuoteField>? SupportedFields { get; }

    /// <summary>
    /// Null when there is no settlement day; counts whole local days, so it is 0 on the settlement
    /// day itself.
    /// </summary>
    public int? DaysToExpiry => _settlementDay?.DayNumber - Today.DayNumber;

    /// <summary>
    /// Settled only strictly after the settlement day; with no settlement day the lifted comparison
    /// is false, so the index entry never settles.
    /// </summary>
    public bool HasSettled() => Today > _settlementDay;

    /// <summary>
    /// The item name is symbol, dot, code; a fixed item code, when set, replaces the per-field code
    /// so every field maps to the same item.
    /// </summary>
    public string BuildItem(DdeQuoteField field) => $"{ProviderSymbol}.{_itemCode ?? DdeQuoteFields.GetCode(field)}";

    /// <summary>
    /// Converts to local time before taking the date, so which day an instant falls on depends on
    /// the machine's time zone.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime((_now ?? DateTimeOffset.Now).LocalDateTime);
}

/// <summary>把客戶端的合約代號解析成 DDE 商品：TAIFEX 期貨（TXF/MXF/TMF + yyyyMM）與加權指數。</summary>
public static class DdeContractCatalog
{
    private const string MonthLetters = "ABCDEFGHIJKL";
    private static readonly string[] FuturesRoots = ["TXF", "MXF", "TMF"];
    private static readonly string[] IndexAliases = ["TAIEX", "TWII", "加權指數"];

    public static DdeContractResolveResult Resolve(string contract, string? explicitSymbol, DateTimeOffset? now, bool rejectSettled)
    {
        var normalized = contract.Trim().ToUpperInvariant();
        if (IndexAliases.Contains(normalized))
        {
            return new(true, DdeContractResolveError.None, new DdeContractInfo("TAIEX", "TWI", "INDX", null, now, [DdeQuoteField.Last], "505"));
        }

        // Exactly 9 characters, a 3-letter root plus 6 digits; TryParseExact rejects month 13, and
        // TXF2026 already fails the length check.
        if (normalized.Length != 9 || !FuturesRoots.Contains(normalized[..3]) ||
            !DateTime.TryParseExact(normalized[3..], "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            return new(false, DdeContractResolveError.Unknown, null);
        }

        // The month letter runs from A for January to L for December, followed by the last digit
        // of the year, so TXF202612 gives L and 6, making TXFL6.
        var symbol = string.IsNullOrWhiteSpace(explicitSymbol)
            ? $"{normalized[..3]}{MonthLetters[month.Month - 1]}{month.Year % 10}"
            : explicitSymbol.Trim();
        var first = new DateOnly(month.Year, month.Month, 1);
        // The offset to the first Wednesday is (3 - weekday + 7) % 7, plus 14 for the third. A
        // month starting on a Tuesday gives (3-2+7)%7+14 = 15, the 16th; one starting on a
        // Wednesday gives 14, the 15th.
        var thirdWednesday = first.AddDays(((int)DayOfWeek.Wednesday - (int)first.DayOfWeek + 7) % 7 + 14);
        var info = new DdeContractInfo(normalized, symbol, "FUSA", thirdWednesday, now);
        // Settlement is checked only when rejectSettled is set; otherwise a settled contract
        // resolves normally and can still be used.
        return rejectSettled && info.HasSettled()
            ? new(false, DdeContractResolveError.Settled, null)
            : new(true, DdeContractResolveError.None, info);
    }
}
