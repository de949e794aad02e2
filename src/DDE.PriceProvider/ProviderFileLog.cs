/*
 * Appends timestamped lines to a log file named after the local day, with a lock so concurrent
 * callers write one at a time. On the first write of each local day in the process, it first
 * removes dated log files older than the retention window. Every exception is swallowed, so
 * logging never throws into callers.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace DDE.PriceProvider;

internal static class ProviderFileLog
{
    private static readonly object Sync = new();
    /// <summary>
    /// Today plus the six previous days are kept.
    /// </summary>
    private const int RetentionDays = 7;
    /// <summary>
    /// Null until the first write, so each process cleans up once on its first write and again when
    /// the local date changes.
    /// </summary>
    private static DateOnly? _lastCleanupDate;

    public static void Write(string message)
    {
        try
        {
            DateTimeOffset now = DateTimeOffset.Now;
            string path = Path.Combine(
                ProviderRuntimePaths.LogsDirectory,
                $"DdePriceProvider-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");
            // The round-trip "O" format keeps the full timestamp and offset on each line.
            string line = $"{now.ToString("O", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}";
            lock (Sync)
            {
                ProviderRuntimePaths.EnsureDataRoot();
                DateOnly today = DateOnly.FromDateTime(now.LocalDateTime);
                if (_lastCleanupDate != today)
                {
                    DeleteExpiredLogs(now);
                    _lastCleanupDate = today;
                }

                // The file is written as UTF-8 without a byte-order mark.
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Provider can run in a user interactive session where file writes are unexpectedly unavailable.
        }
    }

    internal static void DeleteExpiredLogs(DateTimeOffset now)
    {
        // If today is day D, the cutoff is D−6: a file stamped D−6 is kept and one stamped D−7 is
        // deleted.
        DateOnly cutoff = DateOnly.FromDateTime(now.LocalDateTime).AddDays(-(RetentionDays - 1));
        foreach (string file in Directory.EnumerateFiles(
            ProviderRuntimePaths.LogsDirectory,
            "DdePriceProvider-*.log",
            SearchOption.TopDirectoryOnly))
        {
            string stamp = Path.GetFileNameWithoutExtension(file);
            // Files whose suffix does not parse as a yyyyMMdd date are skipped, so other files
            // matching the pattern are never deleted.
            if (!stamp.StartsWith("DdePriceProvider-", StringComparison.Ordinal)
                || !DateOnly.TryParseExact(
                    stamp["DdePriceProvider-".Length..],
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateOnly fileDate)
                || fileDate >= cutoff)
            {
                continue;
            }

            // An exception here propagates to Write's catch, which also skips that message and
            // leaves _lastCleanupDate unchanged, so cleanup is tried again on the next write.
            File.Delete(file);
        }
    }
}
