/*
 * Resolves the provider's data folder under LocalApplicationData, or an override when one is set,
 * plus its logs subfolder, creating both on demand.
 */
namespace DDE.PriceProvider;

using System.IO;

internal static class ProviderRuntimePaths
{
    private const string ProviderId = "DDE";

    /// <summary>
    /// Read on each DataRoot access, so setting it redirects every later data and logs path.
    /// </summary>
    internal static string? DataRootOverride { get; set; }

    public static string DataRoot => DataRootOverride
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ralrevel",
            "PriceProviders",
            ProviderId);

    public static string LogsDirectory => Path.Combine(DataRoot, "logs");

    public static void EnsureDataRoot()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogsDirectory);
    }
}
