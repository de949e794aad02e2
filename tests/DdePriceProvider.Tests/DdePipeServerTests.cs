/*
 * Exercises the pipe server end to end over a real named pipe, using a quote manager defined in
 * the test. One test walks a single client through hello, subscribe, quotes, errors, status,
 * unsubscribe and shutdown, then checks the cache written on Dispose. The other checks that only
 * settled contracts are retired when their last client leaves. Both poll with WaitUntil until the
 * server's background tasks notice disconnects.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using DDE.Api;
using Xunit;

namespace DDE.PriceProvider.Tests;

public sealed class DdePipeServerTests : IDisposable
{
    /// <summary>
    /// Created for each test instance and disposed after each test.
    /// </summary>
    private readonly TemporaryDataRoot _dataRoot = new();

    [Fact]
    public async Task PipeClientSubscribesReceivesQuotesAndCanShutDownTheProvider()
    {
        var manager = new FakeQuoteManager();
        // A priced snapshot exists before the subscribe, so the subscribe is followed at once by a
        // quote with Last 100.
        manager.Snapshots["TXFL9"] = new DdeQuoteSnapshot { Contract = "TXF209912", Symbol = "TXFL9", Last = 100m };
        var server = new DdePipeServer(manager, _ => { });
        var shutdownRequested = new TaskCompletionSource();
        server.ShutdownRequested += (_, _) => shutdownRequested.TrySetResult();
        server.Start();

        using (var pipe = new NamedPipeClientStream(".", DdePipeServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            // Waits up to 5 seconds for a free server instance.
            await pipe.ConnectAsync(5000);
            var reader = new StreamReader(pipe);
            var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            async Task<JsonElement> Receive(string type)
            {
                // Each read times out after 5 seconds, so a missing message fails the test instead
                // of hanging it.
                var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                var message = JsonDocument.Parse(line!).RootElement;
                Assert.Equal(type, message.GetProperty("type").GetString());
                return message;
            }

            var hello = await Receive("hello");
            Assert.Equal("Ralrevel.PriceProvider", hello.GetProperty("protocolName").GetString());
            Assert.Equal(1, hello.GetProperty("protocolMajor").GetInt32());
            Assert.Equal("DDE", hello.GetProperty("providerId").GetString());
            Assert.Equal(DdePipeServer.ProviderVersion, hello.GetProperty("version").GetString());
            // The client is added before hello is queued, so the count is already 1.
            Assert.Equal(1, server.ConnectedClientCount);

            // The contract is sent in lower case, and the reply carries the canonical TXF209912.
            await writer.WriteLineAsync("""{"type":"subscribe","contract":"txf209912"}""");
            var subscribed = await Receive("subscribed");
            Assert.Equal("TXF209912", subscribed.GetProperty("contract").GetString());
            Assert.Equal("TXFL9", subscribed.GetProperty("providerSymbol").GetString());
            // The result from the test manager reports alreadyActive as false.
            Assert.False(subscribed.GetProperty("alreadyActive").GetBoolean());
            Assert.Equal(100m, (await Receive("quote")).GetProperty("last").GetDecimal());
            Assert.Equal(1, server.SubscriptionCount);

            manager.Push(new DdeQuoteSnapshot { Contract = "TXF209912", Symbol = "TXFL9", Last = 101m, Status = "報價中" });
            // No client subscribes to MXFL9, so only the first push produces a quote line, and the
            // next line read carries 101.
            manager.Push(new DdeQuoteSnapshot { Contract = "MXF209912", Symbol = "MXFL9", Last = 5m });
            var quote = await Receive("quote");
            Assert.Equal(101m, quote.GetProperty("last").GetDecimal());
            Assert.Equal("報價中", quote.GetProperty("status").GetString());

            // The manager throws for a contract it cannot resolve, and the server returns that
            // message, which names XYZ.
            await writer.WriteLineAsync("""{"type":"subscribe","contract":"XYZ"}""");
            Assert.Contains("XYZ", (await Receive("error")).GetProperty("message").GetString());
            // Malformed JSON, a missing contract field and an unknown type each produce an error,
            // while the connection stays open and the subscription count does not change.
            await writer.WriteLineAsync("{not json");
            await Receive("error");
            await writer.WriteLineAsync("""{"type":"unsubscribe"}""");
            Assert.Contains("contract", (await Receive("error")).GetProperty("message").GetString());
            await writer.WriteLineAsync("""{"type":"bogus"}""");
            await Receive("error");
            Assert.Equal(1, server.SubscriptionCount);

            await writer.WriteLineAsync("""{"type":"status"}""");
            var status = await Receive("status");
            // The fixed health summary from the test manager maps to the ready state.
            Assert.Equal("ready", status.GetProperty("stateCode").GetString());
            Assert.True(status.GetProperty("isReady").GetBoolean());
            // A health change is broadcast as a status message the client did not request.
            manager.RaiseHealthChanged();
            await Receive("status");

            await writer.WriteLineAsync("""{"type":"unsubscribe","contract":"TXF209912"}""");
            Assert.Equal("TXF209912", (await Receive("unsubscribed")).GetProperty("contract").GetString());
            // Only this client held the contract, so unsubscribing drops the count to 0.
            Assert.Equal(0, server.SubscriptionCount);

            await writer.WriteLineAsync("""{"type":"subscribe","contract":"TXF209912"}""");
            await Receive("subscribed");
            // Resubscribing returns the quote pushed earlier, now the manager's snapshot with Last
            // 101.
            await Receive("quote");
            await writer.WriteLineAsync("""{"type":"shutdown"}""");
            await shutdownRequested.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Shutdown only raises the event, so the subscription stays until the pipe closes.
            Assert.Equal(1, server.SubscriptionCount);
        }

        // Disposing the client pipe ends the server's read loop, whose cleanup removes the client
        // and its subscription.
        await WaitUntil(() => server.SubscriptionCount == 0 && server.ConnectedClientCount == 0);
        server.Dispose();
        // Dispose saved the latest quote for each symbol, and for TXFL9 that is the pushed 101.
        Assert.Equal(101m, DdeSnapshotCacheStore.Load()["TXFL9"].Last);
    }

    [Fact]
    public async Task SettledContractIsRetiredWhenItsLastClientLeaves()
    {
        // Accepting settled contracts lets TXF202001 subscribe even though its settlement day has
        // passed.
        var manager = new FakeQuoteManager { AcceptSettled = true };
        var server = new DdePipeServer(manager, _ => { });
        server.Start();

        // Each contract gets its own client, which is disposed at the end of its iteration; the
        // first line read is the hello.
        foreach (var contract in new[] { "TXF202001", "TXF209912" })
        {
            using var pipe = new NamedPipeClientStream(".", DdePipeServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            var reader = new StreamReader(pipe);
            await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            await new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" }.WriteLineAsync($$"""{"type":"subscribe","contract":"{{contract}}"}""");
            Assert.Contains("subscribed", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        }

        await WaitUntil(() => server.ConnectedClientCount == 0);
        server.Dispose();
        // Only the settled contract is retired, because TXF209912 has not reached its settlement
        // day.
        Assert.Equal(["TXF202001"], manager.Retired);
    }

    public void Dispose() => _dataRoot.Dispose();

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about 5 seconds, then asserts, so a condition that is
        // never met fails the test.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    private sealed class FakeQuoteManager : IDdeQuoteManager
    {
        public event EventHandler<DdeQuoteSnapshot>? QuoteReceived;
        public event EventHandler<DdeServerHealthChangedEventArgs>? DdeServerHealthChanged;

        public Dictionary<string, DdeQuoteSnapshot> Snapshots { get; } = [];
        public List<string> Retired { get; } = [];
        public bool AcceptSettled { get; set; }

        public Task<DdeSubscriptionResult> SubscribeAsync(string contract, string? explicitSymbol)
        {
            // Uses the current clock and rejects settled contracts unless AcceptSettled is set; a
            // contract it cannot resolve throws.
            var resolved = DdeContractCatalog.Resolve(contract, explicitSymbol, null, !AcceptSettled);
            var info = resolved.Contract ?? throw new InvalidOperationException("無法解析 DDE 合約：" + contract);
            return Task.FromResult(new DdeSubscriptionResult(info.Contract, info.ProviderSymbol, true, false));
        }

        public Task RetireContractAsync(string contract)
        {
            // Locked because server tasks may call this concurrently.
            lock (Retired) Retired.Add(contract);
            return Task.CompletedTask;
        }

        public bool TryGetSnapshotBySymbol(string symbol, out DdeQuoteSnapshot? snapshot) => Snapshots.TryGetValue(symbol, out snapshot);

        public DdeQuoteHealthSummary GetHealthSummary() => new(1, 1, 0, false, true, "", true, true, null, 0, 0, 0, 0, null, null);

        /// <summary>
        /// Updates the snapshot the server reads back, then raises QuoteReceived synchronously on
        /// the caller's thread.
        /// </summary>
        public void Push(DdeQuoteSnapshot snapshot)
        {
            Snapshots[snapshot.Symbol] = snapshot;
            QuoteReceived?.Invoke(this, snapshot);
        }

        /// <summary>
        /// The server ignores these event details and rebuilds its status from GetHealthSummary.
        /// </summary>
        public void RaiseHealthChanged() => DdeServerHealthChanged?.Invoke(this, new(false, false, null, "dde_server_stopped", "DDE Server 未執行"));
    }
}
