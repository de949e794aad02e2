/*
 * Parses command-line switches into startup options: whether to only register, and whether the
 * window starts minimized or tray-only.
 */
namespace DDE.PriceProvider;

internal sealed class ProviderStartupOptions
{
    private ProviderStartupOptions(
        ProviderWindowStartupMode windowMode,
        bool minimizedRequested,
        bool registerOnly)
    {
        WindowMode = windowMode;
        MinimizedRequested = minimizedRequested;
        RegisterOnly = registerOnly;
    }

    public ProviderWindowStartupMode WindowMode { get; }
    public bool StartTrayOnly => WindowMode == ProviderWindowStartupMode.TrayOnly;
    /// <summary>
    /// Keeps the raw --minimized flag even when --tray overrides the window mode.
    /// </summary>
    public bool MinimizedRequested { get; }
    public bool RegisterOnly { get; }

    public static ProviderStartupOptions Parse(string[] args)
    {
        var minimized = false;
        var tray = false;
        var registerOnly = false;

        foreach (var arg in args ?? Array.Empty<string>())
        {
            // Each argument is trimmed and compared ignoring case, so " --TRAY" matches. Null
            // entries and unknown arguments are skipped, and a repeated switch changes nothing.
            if (string.Equals(arg?.Trim(), "--minimized", StringComparison.OrdinalIgnoreCase))
            {
                minimized = true;
            }
            else if (string.Equals(arg?.Trim(), "--tray", StringComparison.OrdinalIgnoreCase))
            {
                tray = true;
            }
            else if (string.Equals(arg?.Trim(), "--register-only", StringComparison.OrdinalIgnoreCase))
            {
                registerOnly = true;
            }
        }

        // --tray wins over --minimized, and with neither switch the mode is still TrayOnly; only
        // --minimized alone yields Minimized. For example, {"--minimized","--tray"} gives TrayOnly
        // with MinimizedRequested true.
        var windowMode = tray
            ? ProviderWindowStartupMode.TrayOnly
            : minimized
                ? ProviderWindowStartupMode.Minimized
                : ProviderWindowStartupMode.TrayOnly;
        return new ProviderStartupOptions(windowMode, minimized, registerOnly);
    }
}
