/*
 * Tests the desktop AI host's watchlist reading and writing paths with hand-written fakes.
 * DshWatchlistReadSource is given a watchlist service whose fresh query and loaded snapshot return
 * fixed results. This checks how a successful, failed or credential-less read maps to a read
 * status and which securities survive. DshHostSession's private reorder and target-resolution
 * methods are reached through reflection. They run with a canned security search, a write source
 * that returns a chosen mutation result, and a search that never finishes so that the phase
 * deadline is hit.
 */
using GalvaRia.FenvoTix.Desktop.AI.Dsh;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.FenvoTixDesktop;

public class DshWatchlistReadSourceTests
{
    /// <summary>
    /// Only the fresh query and the loaded snapshot answer, and the change event ignores
    /// subscribers. Every other member throws NotSupportedException, so a read path that touches
    /// anything else fails the test.
    /// </summary>
    private sealed class WatchList(WatchListQueryResult fresh, WatchListQueryResult loaded) : IWatchListService
    {
        public event Action<WatchListType, WatchListMutationResult>? WatchListChanged { add { } remove { } }
        public Task<WatchListQueryResult> QueryStockFreshAsync() => Task.FromResult(fresh);
        public WatchListQueryResult GetLoadedSnapshot() => loaded;
        public Task<WatchListQueryResult> QueryAsync() => throw new NotSupportedException();
        public Task<WatchListQueryResult> QueryAllAsync() => throw new NotSupportedException();
        public Task SyncNowAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool CanMutate(WatchListType watchListType) => throw new NotSupportedException();
        public Task<bool> ContainsAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public bool ContainsInLoadedSnapshot(Security security) => throw new NotSupportedException();
        public Task<WatchListMutationResult> AddAsync(Security security, WatchListType watchListType, bool addToBegin = true) => throw new NotSupportedException();
        public Task<WatchListMutationResult> RemoveAsync(Security security) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveToIndexAsync(Security security, WatchListType watchListType, int targetIndex) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveManyAsync(IReadOnlyList<Security> securities, WatchListType watchListType, WatchListPlacement placement, Security? anchor = null, CancellationToken cancellationToken = default, Func<bool>? canCommit = null) => throw new NotSupportedException();
        public Task<WatchListMutationResult> ReplaceAsync(Security oldSecurity, Security newSecurity, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> ReplaceManyAsync(IReadOnlyList<WatchListSecurityReplacement> replacements, WatchListType watchListType) => throw new NotSupportedException();
    }

    /// <summary>
    /// Each read builds a new source whose resolver returns a new fake carrying the two given
    /// results.
    /// </summary>
    private static Task<DshWatchlistReadResult> Read(WatchListQueryResult fresh, WatchListQueryResult loaded) =>
        new DshWatchlistReadSource(() => new WatchList(fresh, loaded)).ReadAsync(CancellationToken.None);

    private static readonly WatchListQueryResult TransportError = WatchListQueryResult.Failure(WatchListQueryStatus.TransportError);

    [Fact]
    public async Task FreshListKeepsGoodSecuritiesTransportErrorsFallBackToTheLoadedListAndNoCredentialIsUnavailable()
    {
        var good = new Security("SH", "600000");
        // The second security has an empty market and is expected to be dropped. Only SH 600000 is
        // left, converted to a DshRealtimeSecurity.
        var fresh = await Read(WatchListQueryResult.Success([good, new Security("", "600001")]), TransportError);
        Assert.Equal(DshWatchlistReadStatus.Succeeded, fresh.Status);
        Assert.Equal([new DshRealtimeSecurity("SH", "600000")], fresh.Securities);

        // A transport error on the fresh query falls back to the loaded snapshot. When both fail,
        // the status is Failed.
        var fallback = await Read(TransportError, WatchListQueryResult.Success([good]));
        Assert.Equal([new DshRealtimeSecurity("SH", "600000")], fallback.Securities);
        Assert.Equal(DshWatchlistReadStatus.Failed, (await Read(TransportError, TransportError)).Status);

        // A missing credential reports Unavailable rather than Failed.
        var noCredential = WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential);
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await Read(noCredential, TransportError)).Status);
    }

    [Fact]
    public async Task AMissingOrThrowingServiceIsUnavailable()
    {
        // A resolver that yields no service makes the source unavailable, both when checked up
        // front and when read.
        var missing = new DshWatchlistReadSource(() => null);
        Assert.False(missing.IsAvailable);
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await missing.ReadAsync(CancellationToken.None)).Status);
        Assert.False(new DshWatchlistReadSource(() => throw new InvalidOperationException()).IsAvailable);
    }

    [Fact]
    public async Task AThrowingResolverReadsAsUnavailable()
    {
        // The resolver's exception must not escape ReadAsync; the read returns an Unavailable
        // status instead.
        var throwing = new DshWatchlistReadSource(() => throw new InvalidOperationException());
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await throwing.ReadAsync(CancellationToken.None)).Status);
    }

    /// <summary>
    /// Returns a task that is never completed, so every search it starts hangs until a deadline
    /// stops the wait.
    /// </summary>
    private sealed class HangingSearch : GalvaRia.Interface.AI.IToolInvoker
    {
        public Task<GalvaRia.Interface.AI.AICommandResult> InvokeAsync(string toolName, string argumentsJson,
            GalvaRia.Interface.AI.AIExecutionContext context, CancellationToken cancellationToken = default) =>
            new TaskCompletionSource<GalvaRia.Interface.AI.AICommandResult>().Task;
    }

    /// <summary>
    /// Answers every call with the same two USHA matches, 600000 and 600001, whatever the tool name
    /// or arguments.
    /// </summary>
    private sealed class Search : GalvaRia.Interface.AI.IToolInvoker
    {
        public Task<GalvaRia.Interface.AI.AICommandResult> InvokeAsync(string toolName, string argumentsJson,
            GalvaRia.Interface.AI.AIExecutionContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(new GalvaRia.Interface.AI.AICommandResult
            {
                Success = true,
                Data = new GalvaRia.Capabilities.Market.SearchSecurityCapabilityResult(new[] { "600000", "600001" }
                    .Select(code => new GalvaRia.Capabilities.Market.SearchSecurityMatch(code, "证券" + code, "USHA", "", "")).ToList())
            });
    }

    /// <summary>
    /// Acts as both the write source and the confirmation. Reorder confirmation always succeeds,
    /// and the reorder returns the mutation result given to the constructor. Add and plain
    /// confirmation throw, which keeps those paths out of the test.
    /// </summary>
    private sealed class Reorder(WatchListMutationResult result) : IDshWatchlistWriteSource, IDshWatchlistConfirmation
    {
        public bool IsAvailable => true;
        public IDisposable ObserveAvailability(Action changed) => new EmptyWatchlistSubscription();
        public bool CanReorder => true;
        public bool CanConfirmReorder => true;
        public Task<DshWatchlistAddOutcome> AddAsync(DshWatchlistCandidate candidate, bool confirmed, CancellationToken token) => throw new NotSupportedException();
        public Task<DshWatchlistConfirmResult> ConfirmAsync(IReadOnlyList<DshWatchlistCandidate> items, Func<bool> isSessionCurrent, CancellationToken token, bool removing = false) => throw new NotSupportedException();
        public Task<DshWatchlistConfirmResult> ConfirmReorderAsync(IReadOnlyList<DshWatchlistCandidate> items, WatchListPlacement placement,
            DshWatchlistCandidate anchor, Func<bool> isSessionCurrent, CancellationToken token) => Task.FromResult(DshWatchlistConfirmResult.Confirmed);
        public Task<WatchListMutationResult> ReorderAsync(IReadOnlyList<DshWatchlistCandidate> items, WatchListPlacement placement,
            DshWatchlistCandidate anchor, Func<bool> isCurrent, CancellationToken token) => Task.FromResult(result);
    }

    [Fact]
    public async Task AReorderReportsMovedSecuritiesAsNeitherAndPresentOnesAsUnchangedWhenNothingChanged()
    {
        async Task<(string Unchanged, string Absent)> ReorderFirst(WatchListMutationResult result)
        {
            var source = new Reorder(result);
            // The write and confirmation sources are the same Reorder instance. Capabilities
            // resolve to the canned search, which looks up each requested security.
            var session = new DshHostSession("user", () => true, _ => Task.FromResult<string?>(null),
                sources: new DshHostSources { WatchlistWrite = source, WatchlistConfirmation = source },
                resolveCapabilities: () => new Search());
            using var request = System.Text.Json.JsonDocument.Parse(
                """{"securities":[{"market":"USHA","code":"600000"},{"market":"USHA","code":"600001"}],"position":"first"}""");
            // The private method is found by name and returns a Task<object>. Serialising the
            // awaited value and reading its data property gives the unchanged and absent lists as
            // raw JSON.
            var reorder = (Task<object>)typeof(DshHostSession).GetMethod("ReorderWatchlistAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(session, [request.RootElement, CancellationToken.None])!;
            var data = System.Text.Json.JsonSerializer.SerializeToElement(await reorder).GetProperty("data");
            return (data.GetProperty("unchanged").GetRawText(), data.GetProperty("absent").GetRawText());
        }

        // 600000 is in the list and 600001 is not.
        Security[] list = [new("USHA", "600000"), new("USHA", "600002")];
        // 600001 is requested but is not in the list, so it is absent in both cases.
        var absent = """[{"Market":"USHA","Code":"600001"}]""";
        // A Success result means the move took place, so 600000 is not reported as unchanged.
        Assert.Equal(("[]", absent), await ReorderFirst(WatchListMutationResult.Success(list, [], [])));
        // With NoChange, 600000 is present and did not move, so it is listed as unchanged.
        Assert.Equal(("""[{"Market":"USHA","Code":"600000"}]""", absent), await ReorderFirst(WatchListMutationResult.NoChange(list)));
    }

    [Fact]
    public async Task SecuritiesTheSearchPhaseDeadlineCutsOffReadAsTimeouts()
    {
        // The phase timeout is a static setting shared by every session, so the old value is saved
        // here and restored in the finally block.
        var phase = DshHostSession.WatchlistSearchPhaseTimeout;
        DshHostSession.WatchlistSearchPhaseTimeout = TimeSpan.FromMilliseconds(200);
        try
        {
            // The per-search timeout is one minute, so only the 200 ms phase deadline can end the
            // hanging searches during the test.
            var session = new DshHostSession("user", () => true, _ => Task.FromResult<string?>(null),
                resolveCapabilities: () => new HangingSearch(), searchTimeout: TimeSpan.FromMinutes(1));
            // One more security than there are search slots, so one also waits for a slot.
            var requested = Enumerable.Range(0, DshHostSession.WatchlistSearchParallelism + 1)
                .Select(index => new DshRealtimeSecurity("SH", "60000" + index)).ToList();
            // Awaiting the result as a plain Task and reading Result through reflection avoids
            // naming the private result type. Each resolution's Error property is then read by
            // name.
            var resolve = (Task)typeof(DshHostSession).GetMethod("ResolveWatchlistTargetsAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(session, [requested, CancellationToken.None])!;
            await resolve;

            var resolutions = (Array)resolve.GetType().GetProperty("Result")!.GetValue(resolve)!;
            Assert.All(resolutions.Cast<object>(), resolution =>
                Assert.Equal("host_watchlist_timeout", resolution.GetType().GetProperty("Error")!.GetValue(resolution)));
        }
        finally
        {
            DshHostSession.WatchlistSearchPhaseTimeout = phase;
        }
    }
}
