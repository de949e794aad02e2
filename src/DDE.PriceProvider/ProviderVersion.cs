/*
 * Exposes the assembly's informational version, falling back to its three-part version and then
 * "0.0.0", computed once per process.
 */
using System.Reflection;

namespace DDE.PriceProvider;

internal static class ProviderVersion
{
    public static string Value { get; } = typeof(ProviderVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ProviderVersion).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";
}
