/*
 * Name of the Global-namespace mutex that the manifest publishes as singleInstanceMutex.
 */
namespace DDE.PriceProvider;

internal static class ProviderInstance
{
    public const string MutexName = @"Global\Ralrevel.PriceProvider.DDE.v1";
}
