/*
 * Checks that a futures watch-list controller, moving a row within a filtered view, reports the
 * target as a position in the whole list. A stub watch-list service returns a fixed list and
 * records the index it is asked to move to. Every member the test does not use throws
 * NotSupportedException, so an unexpected call fails the test.
 */
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Widgets.FutureSecurityList;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class FutureSecurityListDataControllerTests
{
    /// <summary>
    /// Only QueryAsync, CanMutate and MoveToIndexAsync do real work, and the change event ignores
    /// its subscribers.
    /// </summary>
    private sealed class WatchList(List<Security> securities) : IWatchListService
    {
        /// <summary>
        /// This stays null until MoveToIndexAsync runs, so the final assertion also shows whether
        /// the move reached the service.
        /// </summary>
        public int? MovedTo { get; private set; }
        public event Action<WatchListType, WatchListMutationResult>? WatchListChanged { add { } remove { } }
        public Task<WatchListQueryResult> QueryAsync() => Task.FromResult(WatchListQueryResult.Success(securities));
        public bool CanMutate(WatchListType watchListType) => true;
        public Task<WatchListMutationResult> MoveToIndexAsync(Security security, WatchListType watchListType, int targetIndex)
        {
            MovedTo = targetIndex;
            // The reply hands back the same list object the stub was built with.
            return Task.FromResult(WatchListMutationResult.Success(securities));
        }
        /// <summary>
        /// The members from here on throw, so a call the test does not expect shows up as a failure
        /// rather than a silent default.
        /// </summary>
        public Task<WatchListQueryResult> QueryAllAsync() => throw new NotSupportedException();
        public WatchListQueryResult GetLoadedSnapshot() => throw new NotSupportedException();
        public Task SyncNowAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> ContainsAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public bool ContainsInLoadedSnapshot(Security security) => throw new NotSupportedException();
        public Task<WatchListMutationResult> AddAsync(Security security, WatchListType watchListType, bool addToBegin = true) => throw new NotSupportedException();
        public Task<WatchListMutationResult> RemoveAsync(Security security) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> MoveManyAsync(IReadOnlyList<Security> securities, WatchListType watchListType, WatchListPlacement placement, Security? anchor = null, CancellationToken cancellationToken = default, Func<bool>? canCommit = null) => throw new NotSupportedException();
        public Task<WatchListMutationResult> ReplaceAsync(Security oldSecurity, Security newSecurity, WatchListType watchListType) => throw new NotSupportedException();
        public Task<WatchListMutationResult> ReplaceManyAsync(IReadOnlyList<WatchListSecurityReplacement> replacements, WatchListType watchListType) => throw new NotSupportedException();
    }

    /// <summary>
    /// With a stock hidden by the futures filter, dropping the first shown row before the third
    /// sends the third row's place in the whole list (3), not its place among the shown rows (2).
    /// </summary>
    [Fact]
    public async Task AMoveInAFilteredListSendsTheWholeListPosition()
    {
        // In the whole list cu2601 is 0, 600000 is 1, al2601 is 2 and zn2601 is 3; the futures
        // filter shows cu2601, al2601 and zn2601.
        var service = new WatchList([new Security("UCFS", "cu2601"), new Security("SH", "600000"), new Security("UCFS", "al2601"), new Security("UCFS", "zn2601")]);
        // The first dependency is passed as null; the load and move paths taken here run without
        // it.
        var controller = new FutureSecurityListDataController(null!, service);
        await controller.LoadAsync(WatchListSource.JalsavanWatchList, [FuturesFilterCategory.Futures]);

        // 0 and 2 are positions among the shown rows: cu2601 is dropped before zn2601, which is
        // shown at 2 but sits at 3 in the whole list.
        await controller.MoveToIndexAsync(0, 2);

        Assert.Equal(3, service.MovedTo);
    }
}
