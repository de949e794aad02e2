/*
 * Lists the quote fields and maps each hotlinked field to its DDE item code, in both directions.
 */
namespace DDE.Api;

public enum DdeQuoteField
{
    Bid,
    Ask,
    Last,
    Open,
    PreviousClose,
    Change,
    ChangePercent,
    TotalVolume,
}

/// <summary>MMSDDE 期貨欄位代碼（manifest 的 taifexFieldCodes）。</summary>
public static class DdeQuoteFields
{
    /// <summary>
    /// Only the six listed fields have codes, so Open and PreviousClose have none. The order of
    /// this table is the order in which hotlinks are registered.
    /// </summary>
    private static readonly (DdeQuoteField Field, string Code)[] Codes =
    [
        (DdeQuoteField.Bid, "101"),
        (DdeQuoteField.Ask, "102"),
        (DdeQuoteField.Last, "125"),
        (DdeQuoteField.Change, "184"),
        (DdeQuoteField.ChangePercent, "185"),
        (DdeQuoteField.TotalVolume, "404"),
    ];

    public static IReadOnlyList<DdeQuoteField> HotlinkFields { get; } = Array.ConvertAll(Codes, item => item.Field);

    internal static string GetCode(DdeQuoteField field) => Array.Find(Codes, item => item.Field == field).Code;

    public static bool TryParseCode(string code, out DdeQuoteField field)
    {
        // The input is trimmed before the ordinal match, so " 125 " still matches.
        var index = Array.FindIndex(Codes, item => item.Code == code.Trim());
        field = index >= 0 ? Codes[index].Field : default;
        return index >= 0;
    }
}
