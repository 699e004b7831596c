using GalvaRia.FenvoTix.Desktop.AI.Dsh;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.FenvoTixDesktop;

public class DshWatchlistReadSourceTests
{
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

    private static Task<DshWatchlistReadResult> Read(WatchListQueryResult fresh, WatchListQueryResult loaded) =>
        new DshWatchlistReadSource(() => new WatchList(fresh, loaded)).ReadAsync(CancellationToken.None);

    private static readonly WatchListQueryResult TransportError = WatchListQueryResult.Failure(WatchListQueryStatus.TransportError);

    [Fact]
    public async Task FreshListKeepsGoodSecuritiesTransportErrorsFallBackToTheLoadedListAndNoCredentialIsUnavailable()
    {
        var good = new Security("SH", "600000");
        var fresh = await Read(WatchListQueryResult.Success([good, new Security("", "600001")]), TransportError);
        Assert.Equal(DshWatchlistReadStatus.Succeeded, fresh.Status);
        Assert.Equal([new DshRealtimeSecurity("SH", "600000")], fresh.Securities);

        var fallback = await Read(TransportError, WatchListQueryResult.Success([good]));
        Assert.Equal([new DshRealtimeSecurity("SH", "600000")], fallback.Securities);
        Assert.Equal(DshWatchlistReadStatus.Failed, (await Read(TransportError, TransportError)).Status);

        var noCredential = WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential);
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await Read(noCredential, TransportError)).Status);
    }

    [Fact]
    public async Task AMissingOrThrowingServiceIsUnavailable()
    {
        var missing = new DshWatchlistReadSource(() => null);
        Assert.False(missing.IsAvailable);
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await missing.ReadAsync(CancellationToken.None)).Status);
        Assert.False(new DshWatchlistReadSource(() => throw new InvalidOperationException()).IsAvailable);
    }

    [Fact]
    public async Task AThrowingResolverReadsAsUnavailable()
    {
        var throwing = new DshWatchlistReadSource(() => throw new InvalidOperationException());
        Assert.Equal(DshWatchlistReadStatus.Unavailable, (await throwing.ReadAsync(CancellationToken.None)).Status);
    }

    private sealed class HangingSearch : GalvaRia.Interface.AI.IToolInvoker
    {
        public Task<GalvaRia.Interface.AI.AICommandResult> InvokeAsync(string toolName, string argumentsJson,
            GalvaRia.Interface.AI.AIExecutionContext context, CancellationToken cancellationToken = default) =>
            new TaskCompletionSource<GalvaRia.Interface.AI.AICommandResult>().Task;
    }

    [Fact]
    public async Task SecuritiesTheSearchPhaseDeadlineCutsOffReadAsTimeouts()
    {
        var phase = DshHostSession.WatchlistSearchPhaseTimeout;
        DshHostSession.WatchlistSearchPhaseTimeout = TimeSpan.FromMilliseconds(200);
        try
        {
            var session = new DshHostSession("user", () => true, _ => Task.FromResult<string?>(null),
                resolveCapabilities: () => new HangingSearch(), searchTimeout: TimeSpan.FromMinutes(1));
            // One more security than there are search slots, so one also waits for a slot.
            var requested = Enumerable.Range(0, DshHostSession.WatchlistSearchParallelism + 1)
                .Select(index => new DshRealtimeSecurity("SH", "60000" + index)).ToList();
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
