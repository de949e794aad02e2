/*
 * Registers the provider's identity for the current user. It builds a JSON manifest describing the
 * process, the named-pipe endpoint, the quote capabilities and the DDE service, and writes it
 * under LocalApplicationData. It then records the manifest path, the executable, the pipe name and
 * the manifest's SHA-256 under an HKCU registry key. Register runs these steps in order: resolve
 * the executable, ensure the data root, create the install folder, serialize, write the manifest,
 * then write the registry. The hash it stores is taken from the exact bytes written. TryRegister
 * wraps the whole sequence and reports any exception as false.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DDE.PriceProvider;

internal static class ProviderIdentityRegistration
{
    /// <summary>
    /// Used as the install folder name, the registry subkey name and the manifest's provider id.
    /// ProviderRuntimePaths keeps its own "DDE" constant, so by default both classes resolve to the
    /// same folder.
    /// </summary>
    internal const string ProviderId = "DDE";
    private const string DisplayName = "精誠DDE";
    private const string Broker = "DDE";
    private const string ApiName = "MMSDDE/FUSA";
    private const string Architecture = "x64";
    internal const string ProtocolName = "Ralrevel.PriceProvider";
    internal const int ProtocolMajor = 1;
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; each provider gets a subkey named after its ProviderId
    /// beneath this path.
    /// </summary>
    private const string RegistryRoot = @"Software\Ralrevel\PriceProviders";
    /// <summary>
    /// A null naming policy writes anonymous-type property names exactly as spelled, so the
    /// camelCase keys in BuildManifest are the JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// Returns true only when every step of Register completes; any exception from file, directory
    /// or registry work yields false with no detail kept.
    /// </summary>
    public static bool TryRegister()
    {
        try
        {
            Register();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Register()
    {
        // One timestamp serves as both the manifest's generatedAt and the registry's
        // LastRegisteredAt, so the two always agree.
        var generatedAt = DateTimeOffset.Now;
        var exePath = GetExecutablePath();
        // Creates the data root and its logs folder before that path is published as the
        // manifest's working directory.
        ProviderRuntimePaths.EnsureDataRoot();
        var dataRoot = ProviderRuntimePaths.DataRoot;
        // Equals the default DataRoot, so manifest and data share one folder unless
        // DataRootOverride points elsewhere.
        var installedRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ralrevel",
            "PriceProviders",
            ProviderId);
        Directory.CreateDirectory(installedRoot);
        var manifestPath = Path.Combine(installedRoot, "provider.json");
        var json = CreateManifestJson(generatedAt, exePath, dataRoot);
        // The returned hash covers the bytes just written, so ManifestSha256 in the registry
        // matches the file on disk.
        var sha256 = WriteManifest(manifestPath, json);
        WriteRegistry(manifestPath, exePath, DdePipeServer.PipeName, generatedAt, sha256);
    }

    /// <summary>
    /// Produces the indented manifest JSON without touching disk; Register passes the data root as
    /// the working directory.
    /// </summary>
    internal static string CreateManifestJson(DateTimeOffset generatedAt, string exePath, string workingDirectory)
    {
        var manifest = BuildManifest(generatedAt, exePath, workingDirectory);
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    /// <summary>
    /// Built from anonymous types, so renaming a property changes a JSON key that manifest readers
    /// depend on. The provider version comes from ProviderVersion.Value, while applicationVersion
    /// comes separately from DdePipeServer.
    /// </summary>
    private static object BuildManifest(DateTimeOffset generatedAt, string exePath, string workingDirectory)
    {
        var providerVersion = ProviderVersion.Value;
        return new
        {
            schemaId = "ralrevel.priceProvider.identity",
            schemaVersion = 1,
            generatedAt,
            provider = new
            {
                id = ProviderId,
                displayName = DisplayName,
                title = $"Ralrevel Price Provider (精誠DDE) V{providerVersion}",
                version = providerVersion,
                applicationVersion = DdePipeServer.ProviderVersion,
                broker = Broker,
                apiName = ApiName,
                architecture = Architecture,
                requiredProcessArchitecture = Architecture,
                supportedProcessArchitectures = new[] { Architecture },
                binaryArchitecture = Architecture
            },
            process = new
            {
                exePath,
                workingDirectory,
                minimizedArgument = "--minimized",
                trayArgument = "--tray",
                registerOnlyArgument = "--register-only",
                singleInstanceMutex = ProviderInstance.MutexName
            },
            ipc = new
            {
                protocolName = ProtocolName,
                protocolMajor = ProtocolMajor,
                pipeName = DdePipeServer.PipeName,
                pipePath = @"\\.\pipe\" + DdePipeServer.PipeName
            },
            capabilities = new object[]
            {
                new
                {
                    // The TAIFEX futures capability covers TXF, MXF and TMF in regular and
                    // after-hours sessions. Its fieldSources mark settlement as calculated, and
                    // bid/ask sizes, high and open interest as unsupported. The TAIEX capability
                    // that follows supplies only the last price and opts out of use-scope and
                    // auto-selection.
                    id = "quote.taifex.futures",
                    type = "quote",
                    exchange = "TAIFEX",
                    assetClass = "futures",
                    supportedRootSymbols = new[] { "TXF", "MXF", "TMF" },
                    officialConnectionObserved = true,
                    diagnosticCapabilityVerified = true,
                    useScopeCandidate = true,
                    supportsAutoSelection = true,
                    supportedMarketSessions = new[] { "regular", "afterHours" },
                    fieldSources = new
                    {
                        last = "official-realtime",
                        bid = "official-realtime",
                        ask = "official-realtime",
                        bidSize = "not-supported",
                        askSize = "not-supported",
                        spread = "official-realtime",
                        totalVolume = "official-realtime",
                        open = "official-realtime",
                        high = "not-supported",
                        isFinal = "official-realtime",
                        settlement = "calculated",
                        openInterest = "not-supported"
                    }
                },
                new
                {
                    id = "quote.twse.taiex",
                    type = "quote",
                    exchange = "TWSE",
                    assetClass = "index",
                    supportedRootSymbols = new[] { "TAIEX" },
                    aliases = new[] { "TWII", "加權指數" },
                    officialConnectionObserved = true,
                    diagnosticCapabilityVerified = true,
                    useScopeCandidate = false,
                    supportsAutoSelection = false,
                    supportedMarketSessions = new[] { "regular" },
                    fieldSources = new
                    {
                        last = "official-realtime",
                        bid = "not-supported",
                        ask = "not-supported",
                        bidSize = "not-supported",
                        askSize = "not-supported",
                        spread = "not-supported",
                        totalVolume = "not-supported",
                        open = "not-supported",
                        high = "not-supported",
                        isFinal = "not-applicable",
                        settlement = "not-supported",
                        openInterest = "not-supported"
                    }
                }
            },
            diagnostics = new
            {
                diagnosticCapabilityVerified = true,
                selfTestExpired = false,
                diagnosticCapabilityIssue = (string?)null,
                useScopeCapabilityVerified = false
            },
            ddeService = new
            {
                application = "MMSDDE",
                realtimeTopics = new[] { "FUSA", "INDX" },
                taifex = new
                {
                    displayName = "TAIEX",
                    aliases = new[] { "TWII", "加權指數" },
                    topic = "INDX",
                    itemFormat = "TWI.505",
                    supportedContractCodes = new[] { "505" }
                },
                taifexFieldCodes = new[] { "101", "102", "125", "184", "185", "404" },
                twseFieldCodes = Array.Empty<string>(),
                taifexAdvancedWarmupOptional = new[] { "daysToExpiry" },
                shutdownPolicy = "disconnect-and-uninitialize-without-advstop"
            }
        };
    }

    private static string WriteManifest(string manifestPath, string json)
    {
        // UTF-8 without a byte-order mark, so the file begins with the JSON text and the hash
        // covers exactly that text.
        var data = new UTF8Encoding(false).GetBytes(json);
        // The new manifest is written to a side file first and then swapped in, so the existing
        // manifest is never rewritten in place.
        var tmp = manifestPath + ".tmp";
        File.WriteAllBytes(tmp, data);
        // File.Replace needs an existing destination and File.Move without overwrite fails on one,
        // so the branch picks whichever applies.
        if (File.Exists(manifestPath))
        {
            // A null backup name means the previous manifest is discarded rather than kept.
            File.Replace(tmp, manifestPath, null);
        }
        else
        {
            File.Move(tmp, manifestPath);
        }

        // SHA-256 yields 32 bytes, giving a 64-character lowercase hex string.
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    private static void WriteRegistry(
        string manifestPath,
        string exePath,
        string pipeName,
        DateTimeOffset registeredAt,
        string sha256)
    {
        // CreateSubKey opens the key if it exists or creates it; a null provider key is turned
        // into an exception, which TryRegister reports as false.
        using var root = Registry.CurrentUser.CreateSubKey(RegistryRoot);
        using var provider = root?.CreateSubKey(ProviderId);
        if (provider == null)
        {
            throw new InvalidOperationException("無法建立 Provider registry key。");
        }

        // Every run overwrites all these values, and Enabled is always set to 1, so registering
        // again re-enables the provider.
        provider.SetValue("ProviderId", ProviderId, RegistryValueKind.String);
        provider.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
        provider.SetValue("ManifestPath", manifestPath, RegistryValueKind.String);
        provider.SetValue("ExePath", exePath, RegistryValueKind.String);
        provider.SetValue("PipeName", pipeName, RegistryValueKind.String);
        provider.SetValue("ProtocolMajor", ProtocolMajor, RegistryValueKind.DWord);
        provider.SetValue("Enabled", 1, RegistryValueKind.DWord);
        // The "O" round-trip format keeps the full precision and the UTC offset.
        provider.SetValue("LastRegisteredAt", registeredAt.ToString("O"), RegistryValueKind.String);
        provider.SetValue("ManifestSha256", sha256, RegistryValueKind.String);
    }

    /// <summary>
    /// Falls back from the process path to the main module file, and finally to the base directory,
    /// which is a folder rather than an executable.
    /// </summary>
    private static string GetExecutablePath()
    {
        return Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? AppContext.BaseDirectory;
    }
}
