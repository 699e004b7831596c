/*
 * Exercises SnapshotRequestPlanner: how ResolveState chooses direction and page count from the
 * move, and which source rows BuildRequestSecurities adds around the visible page. Codes are
 * one-based, so source index i holds code i+1.
 */
using GalvaRia.Widgets.SecurityPaintGrid;
using GalvaRia.Model;
using Xunit;

namespace Widgets.Tests.Layout.Widgets.Controls.SecurityPaintGrid;

/// <summary>
/// 报价表一次性快照请求规划测试
/// </summary>
public class WidgetSnapshotRequestPlanner_Tests
{
    [Fact]
    public void BuildRequestSecurities_scrollBottom_prefetchesNextPage()
    {
        // Visible codes are 21..50, starting at index 20. One forward page would be 51..80, but
        // the source ends at 70, so the request is 21..70.
        List<Security> orderedSource = CreateSecurities("SH", 1, 70);
        List<Security> visibleSecurities = orderedSource.GetRange(20, 30);

        List<Security> request = SnapshotRequestPlanner.BuildRequestSecurities(
            visibleSecurities,
            orderedSource,
            orderBegin: 20,
            pageSize: 30,
            new SnapshotPrefetchState(orderBegin: 15, direction: 1, extraPageCount: 1));

        AssertOrderedSecurities(request, CreateSecurities("SH", 21, 70));
    }

    [Fact]
    public void BuildRequestSecurities_scrollTop_hasNoPreviousPageToPrefetch()
    {
        List<Security> orderedSource = CreateSecurities("SH", 1, 70);
        List<Security> visibleSecurities = orderedSource.GetRange(0, 30);

        // At index 0 a backward window has nothing before it, so only the visible codes 1..30
        // remain.
        List<Security> request = SnapshotRequestPlanner.BuildRequestSecurities(
            visibleSecurities,
            orderedSource,
            orderBegin: 0,
            pageSize: 30,
            new SnapshotPrefetchState(orderBegin: 5, direction: -1, extraPageCount: 1));

        AssertOrderedSecurities(request, CreateSecurities("SH", 1, 30));
    }

    [Fact]
    public void BuildRequestSecurities_directJumpPrefetchesForwardInTwoPageWindow()
    {
        List<Security> orderedSource = CreateSecurities("SH", 1, 120);
        List<Security> visibleSecurities = orderedSource.GetRange(50, 30);

        // Two forward pages after the visible codes 51..80 would reach 140, but the source stops
        // at 120.
        List<Security> request = SnapshotRequestPlanner.BuildRequestSecurities(
            visibleSecurities,
            orderedSource,
            orderBegin: 50,
            pageSize: 30,
            new SnapshotPrefetchState(orderBegin: 0, direction: 1, extraPageCount: 2));

        AssertOrderedSecurities(request, CreateSecurities("SH", 51, 120));
    }

    [Fact]
    public void ResolveState_duplicateScrollDoesNotExpandOrConsumeBudget()
    {
        // A scroll to the same begin returns the previous state untouched, so it keeps its two
        // pages.
        SnapshotPrefetchState previousState = new(orderBegin: 10, direction: 1, extraPageCount: 2);

        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            previousState, currentOrderBegin: 10, pageSize: 30, isScrollRequest: true);

        Assert.Equal(previousState, state);
    }

    [Fact]
    public void ResolveState_firstJumpUsesSingleExactPage()
    {
        // A non-scroll jump resets to one forward page even though the previous state had two.
        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            new SnapshotPrefetchState(0, 1, 2), currentOrderBegin: 500, pageSize: 30, isScrollRequest: false);

        Assert.Equal(500, state.OrderBegin);
        Assert.Equal(1, state.Direction);
        Assert.Equal(1, state.ExtraPageCount);
    }

    [Fact]
    public void ResolveState_continuousFastScrollExpandsToTwoPages()
    {
        // A move of 31 rows with page size 30 is more than a page, so the state uses two pages.
        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            new SnapshotPrefetchState(200, 1, 1), currentOrderBegin: 231, pageSize: 30, isScrollRequest: true);

        Assert.Equal(231, state.OrderBegin);
        Assert.Equal(1, state.Direction);
        Assert.Equal(2, state.ExtraPageCount);
    }

    [Fact]
    public void ResolveState_reverseFastScrollExpandsFromLoweredBaseline()
    {
        // Moving back 35 rows flips the direction to -1 with two pages.
        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            new SnapshotPrefetchState(200, 1, 1), currentOrderBegin: 165, pageSize: 30, isScrollRequest: true);

        Assert.Equal(165, state.OrderBegin);
        Assert.Equal(-1, state.Direction);
        Assert.Equal(2, state.ExtraPageCount);
    }

    [Fact]
    public void BuildRequestSecurities_twoPageFastScrollDoesNotShrinkForwardWindow()
    {
        List<Security> orderedSource = CreateSecurities("SH", 1, 360);
        // Moving from 0 to 231 gives two forward pages: visible codes 232..261, then 60 more rows,
        // codes 262..321.
        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            new SnapshotPrefetchState(0, 1, 1), currentOrderBegin: 231, pageSize: 30, isScrollRequest: true);

        List<Security> request = SnapshotRequestPlanner.BuildRequestSecurities(
            orderedSource.GetRange(231, 30),
            orderedSource,
            orderBegin: 231,
            pageSize: 30,
            state);

        AssertOrderedSecurities(request, CreateSecurities("SH", 232, 321));
    }

    [Fact]
    public void BuildRequestSecurities_twoPageReverseScrollDoesNotShrinkBackwardWindow()
    {
        List<Security> orderedSource = CreateSecurities("SH", 1, 360);
        // Moving from 200 to 165 gives two backward pages: visible codes 166..195, then the 60
        // rows before index 165, codes 106..165, in ascending order.
        SnapshotPrefetchState state = SnapshotRequestPlanner.ResolveState(
            new SnapshotPrefetchState(200, 1, 1), currentOrderBegin: 165, pageSize: 30, isScrollRequest: true);

        List<Security> request = SnapshotRequestPlanner.BuildRequestSecurities(
            orderedSource.GetRange(165, 30),
            orderedSource,
            orderBegin: 165,
            pageSize: 30,
            state);

        AssertOrderedSecurities(request,
            CreateSecurities("SH", 166, 195).Concat(CreateSecurities("SH", 106, 165)).ToList());
    }

    /// <summary>
    /// Builds an inclusive range of codes, each zero-padded to six digits, so 7 becomes 000007.
    /// </summary>
    private static List<Security> CreateSecurities(string market, int firstCode, int lastCode)
    {
        int count = lastCode - firstCode + 1;
        return Enumerable.Range(firstCode, count)
            .Select(i => new Security(market, $"{i:D6}"))
            .ToList();
    }

    /// <summary>
    /// The count is checked first for a clearer failure message, then the lists are compared for
    /// equality in order.
    /// </summary>
    private static void AssertOrderedSecurities(List<Security> actual, List<Security> expected)
    {
        Assert.Equal(expected.Count, actual.Count);
        Assert.Equal(expected, actual);
    }
}
