/*
 * Window startup modes chosen by ProviderStartupOptions, where TrayOnly is the default.
 */
namespace DDE.PriceProvider;

internal enum ProviderWindowStartupMode
{
    Minimized = 0,
    TrayOnly = 1,
}
