/*
 * xUnit tests that pin the price provider's rules against a fixed clock: startup switches, idle
 * shutdown timing, status mapping from a runtime snapshot, the quote cache round trip, log expiry
 * and the registration manifest. Tests that touch disk wrap themselves in TemporaryDataRoot, which
 * points the static ProviderRuntimePaths.DataRootOverride at a fresh temp folder and clears it on
 * dispose.
 */
using System.IO;
using System.Text.Json;
using DDE.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDE.PriceProvider.Tests;

public sealed class ProviderRulesTests
{
    /// <summary>
    /// A single local-noon instant is passed as "now" everywhere, so cache timestamps, the log
    /// cutoff and contract resolution give the same result on every run.
    /// </summary>
    private static readonly DateTimeOffset December10 = new(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Local));

    [Fact]
    public void StartupOptionsChooseTheWindowModeAndRegisterOnly()
    {
        // With no arguments the default is tray-only, with no minimized request and no
        // register-only flag.
        var none = ProviderStartupOptions.Parse([]);
        Assert.Equal(ProviderWindowStartupMode.TrayOnly, none.WindowMode);
        Assert.False(none.MinimizedRequested);
        Assert.False(none.RegisterOnly);

        // Spaces and upper case in " --MINIMIZED " are still recognised.
        var minimized = ProviderStartupOptions.Parse([" --MINIMIZED "]);
        Assert.Equal(ProviderWindowStartupMode.Minimized, minimized.WindowMode);
        Assert.False(minimized.StartTrayOnly);

        // --tray wins the window mode while MinimizedRequested still records the --minimized
        // switch.
        var both = ProviderStartupOptions.Parse(["--minimized", "--tray", "--register-only"]);
        Assert.True(both.StartTrayOnly);
        Assert.True(both.MinimizedRequested);
        Assert.True(both.RegisterOnly);
    }

    [Fact]
    public void IdleShutdownWaitsTenMinutesWithoutSubscriptions()
    {
        var policy = new DdeIdleShutdownPolicy();
        var start = December10;

        // Trace: idle from 0, still false at 9; two subscriptions at 9.5 end the idle span, so a
        // zero count at 10 is not yet ten idle minutes, while 20 is.
        Assert.False(policy.ObserveSubscriptionCount(0, start));
        Assert.False(policy.ObserveSubscriptionCount(0, start.AddMinutes(9)));
        Assert.False(policy.ObserveSubscriptionCount(2, start.AddMinutes(9.5)));
        Assert.False(policy.ObserveSubscriptionCount(0, start.AddMinutes(10)));
        Assert.True(policy.ObserveSubscriptionCount(0, start.AddMinutes(20)));
    }

    /// <summary>
    /// Rows are ordered by precedence: not started beats everything, then reconnecting, then zero
    /// subscriptions gives standby; an empty error counts as no error, a real error without
    /// connections is faulted, connected but unusable stays connecting.
    /// </summary>
    [Theory]
    [InlineData(false, false, 1, 1, 1, null, "starting")]
    [InlineData(true, true, 1, 1, 1, null, "reconnecting")]
    [InlineData(true, false, 0, 0, 0, null, "standby")]
    [InlineData(true, false, 1, 0, 0, "", "connecting")]
    [InlineData(true, false, 1, 0, 0, "DMLERR_NO_CONV_ESTABLISHED", "faulted")]
    [InlineData(true, false, 1, 1, 0, null, "connecting")]
    [InlineData(true, false, 1, 1, 1, null, "ready")]
    public void StatusMapperFollowsStartupSubscriptionsAndQuotes(bool started, bool reconnect, int subscriptions, int connected, int usable, string? lastError, string state)
    {
        var status = DdeUnifiedStatusMapper.Map(new DdeRuntimeSnapshot(started, subscriptions, connected, usable, reconnect, true, true, lastError, December10));

        Assert.Equal(state, status.StateCode);
        Assert.Equal(state == "ready", status.IsReady);
        Assert.Equal(subscriptions > 0 && connected > 0, status.IsQuoteConnected);
        // An empty LastError is reported as null.
        Assert.Equal(string.IsNullOrEmpty(lastError) ? null : lastError, status.LastError);
    }

    [Fact]
    public void SnapshotCacheKeepsQuotesAndLoadsThemAsStale()
    {
        using var dataRoot = new TemporaryDataRoot();
        // The second quote has no bid or receive time and is expected to be left out when loaded.
        DdeSnapshotCacheStore.Save(
        [
            new DdeQuoteSnapshot { Contract = "TXF202612", Symbol = "TXFL6", Bid = 23000m, Status = "報價中", ReceivedAt = December10 },
            new DdeQuoteSnapshot { Contract = "MXF202612", Symbol = "MXFL6", Status = "等待報價" },
        ]);

        var loaded = DdeSnapshotCacheStore.Load();

        var cached = Assert.Single(loaded.Values);
        // The loaded dictionary is keyed by symbol without regard to case.
        Assert.Same(cached, loaded["txfl6"]);
        Assert.Equal(23000m, cached.Bid);
        Assert.Equal(December10, cached.ReceivedAt);
        // Loaded quotes are flagged stale and their saved status is replaced by the cached-quote
        // message.
        Assert.True(cached.IsStale);
        Assert.Equal("最後報價快取，等待即時恢復", cached.Status);
    }

    [Fact]
    public void ExpiredLogsAreDeletedAfterSevenDays()
    {
        using var dataRoot = new TemporaryDataRoot();
        ProviderRuntimePaths.EnsureDataRoot();
        // Cutoff is seven days before the 10th, the 3rd: the file dated the 3rd goes, the 4th
        // stays, and names without a date or with another prefix are untouched.
        string[] names = ["DdePriceProvider-20261203.log", "DdePriceProvider-20261204.log", "DdePriceProvider-latest.log", "other-20261101.log"];
        foreach (var name in names) File.WriteAllText(Path.Combine(ProviderRuntimePaths.LogsDirectory, name), "");

        ProviderFileLog.DeleteExpiredLogs(December10);

        Assert.Equal(names[1..], Directory.GetFiles(ProviderRuntimePaths.LogsDirectory).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ManifestAnnouncesThePipeAndTheFieldsTheDdeApiSubscribes()
    {
        var json = ProviderIdentityRegistration.CreateManifestJson(December10, @"C:\Provider\DdePriceProvider.exe", @"C:\Data");
        var manifest = JsonDocument.Parse(json).RootElement;

        Assert.Equal(DdePipeServer.ProviderVersion, manifest.GetProperty("provider").GetProperty("applicationVersion").GetString());
        Assert.Equal(@"C:\Provider\DdePriceProvider.exe", manifest.GetProperty("process").GetProperty("exePath").GetString());
        Assert.Equal(ProviderInstance.MutexName, manifest.GetProperty("process").GetProperty("singleInstanceMutex").GetString());
        var ipc = manifest.GetProperty("ipc");
        Assert.Equal(DdePipeServer.PipeName, ipc.GetProperty("pipeName").GetString());
        Assert.Equal(1, ipc.GetProperty("protocolMajor").GetInt32());
        var diagnostics = manifest.GetProperty("diagnostics");
        Assert.False(diagnostics.GetProperty("selfTestExpired").GetBoolean());
        Assert.Equal(JsonValueKind.Null, diagnostics.GetProperty("diagnosticCapabilityIssue").ValueKind);
        var dde = manifest.GetProperty("ddeService");
        // Each hotlink field's item, with the "TXFL6." prefix cut off, must match the manifest's
        // field codes in order.
        var futures = DdeContractCatalog.Resolve("TXF202612", null, December10, true).Contract!;
        Assert.Equal(
            DdeQuoteFields.HotlinkFields.Select(field => futures.BuildItem(field)["TXFL6.".Length..]),
            dde.GetProperty("taifexFieldCodes").EnumerateArray().Select(code => code.GetString()));
        var index = DdeContractCatalog.Resolve("TAIEX", null, December10, true).Contract!;
        // The advertised item format must equal the item built for TAIEX's Last field.
        Assert.Equal(dde.GetProperty("taifex").GetProperty("itemFormat").GetString(), index.BuildItem(DdeQuoteField.Last));
    }
}

internal sealed class TemporaryDataRoot : IDisposable
{
    /// <summary>
    /// A GUID folder name keeps each test's files apart.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "dde-provider-tests-" + Guid.NewGuid().ToString("N"));

    public TemporaryDataRoot() => ProviderRuntimePaths.DataRootOverride = _path;

    public void Dispose()
    {
        // The override is cleared before deletion, so later code falls back to the normal data
        // root.
        ProviderRuntimePaths.DataRootOverride = null;
        if (Directory.Exists(_path)) Directory.Delete(_path, true);
    }
}
