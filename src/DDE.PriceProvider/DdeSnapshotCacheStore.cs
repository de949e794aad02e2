/*
 * Keeps up to 100 last-known quote snapshots in a JSON file under the provider data root, so
 * quotes can be shown again before live data resumes. Save writes clones with IsStale cleared,
 * newest first, through a temporary file. Load reads that file back into a case-insensitive
 * dictionary keyed by symbol and marks every entry stale. Both methods catch every exception: Load
 * then returns an empty dictionary, and Save skips the write.
 */
using System.IO;
using System.Text.Json;
using DDE.Api;

namespace DDE.PriceProvider;

internal static class DdeSnapshotCacheStore
{
    private const string FileName = "last-quote-snapshots.json";
    private const int MaxSnapshots = 100;

    public static IReadOnlyDictionary<string, DdeQuoteSnapshot> Load()
    {
        try
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                return new Dictionary<string, DdeQuoteSnapshot>(StringComparer.OrdinalIgnoreCase);
            }

            var snapshots = JsonSerializer.Deserialize<List<DdeQuoteSnapshot>>(File.ReadAllText(path))
                            ?? new List<DdeQuoteSnapshot>();

            // Take keeps the first 100 in file order, and Save writes the newest first. If two
            // symbols match case-insensitively, ToDictionary throws and the catch returns an empty
            // dictionary.
            return snapshots
                .Where(snapshot => !string.IsNullOrWhiteSpace(snapshot.Symbol) && snapshot.HasQuote)
                .Take(MaxSnapshots)
                .ToDictionary(snapshot => snapshot.Symbol, snapshot => MarkStale(snapshot), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, DdeQuoteSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Save(IEnumerable<DdeQuoteSnapshot> snapshots)
    {
        try
        {
            ProviderRuntimePaths.EnsureDataRoot();
            // Entries without a symbol or a quote are dropped before sorting by ReceivedAt, so the
            // 100-entry cap counts only snapshots that can be shown.
            var cachedSource = snapshots
                .Where(snapshot => snapshot.HasQuote && !string.IsNullOrWhiteSpace(snapshot.Symbol))
                .OrderByDescending(snapshot => snapshot.ReceivedAt)
                .Take(MaxSnapshots)
                .Select(snapshot =>
                {
                    var cached = snapshot.Clone();
                    cached.IsStale = false;
                    return cached;
                })
                .ToArray();

            var path = GetPath();
            // Writing the full JSON to a .tmp file first means the existing cache is replaced only
            // after the write has finished.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(cachedSource));

            // File.Replace needs the destination to exist already, so the first save moves the
            // temporary file into place instead.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        catch
        {
            // 快取失敗不能影響 DDE 服務。
        }
    }

    /// <summary>
    /// Changes the Clone() result rather than the loaded instance, gives it a fixed cached-quote
    /// status text, and clears IsStatusOnly so consumers treat it as carrying a quote.
    /// </summary>
    private static DdeQuoteSnapshot MarkStale(DdeQuoteSnapshot snapshot)
    {
        var stale = snapshot.Clone();
        stale.IsStale = true;
        stale.Status = "最後報價快取，等待即時恢復";
        stale.IsStatusOnly = false;
        return stale;
    }

    private static string GetPath()
    {
        return Path.Combine(ProviderRuntimePaths.DataRoot, FileName);
    }
}
