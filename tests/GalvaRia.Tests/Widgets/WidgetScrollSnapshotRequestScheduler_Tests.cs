/*
 * Pins the scheduler's delay rule with a 220 interval across its four cases.
 */
using GalvaRia.Widgets.SecurityPaintGrid;
using Xunit;

namespace Widgets.Tests.Layout.Widgets.Controls.SecurityPaintGrid;

/// <summary>
/// 报价表滚动一次性快照请求调度测试
/// </summary>
public class WidgetScrollSnapshotRequestScheduler_Tests
{
    [Fact]
    public void CalculateDelayMilliseconds_firstRequestWaitsMinimumInterval()
    {
        // With no previous request, the full interval is returned.
        int delay = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
            lastRequestTick: null,
            currentTick: 1_000,
            minimumIntervalMilliseconds: 220);

        Assert.Equal(220, delay);
    }

    [Fact]
    public void CalculateDelayMilliseconds_remainingWindowIsRespected()
    {
        // 70 of the 220 have elapsed, which leaves 150.
        int delay = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
            lastRequestTick: 1_000,
            currentTick: 1_070,
            minimumIntervalMilliseconds: 220);

        Assert.Equal(150, delay);
    }

    [Fact]
    public void CalculateDelayMilliseconds_passedWindowStartsImmediately()
    {
        // 230 elapsed is past 220, so there is no wait.
        int delay = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
            lastRequestTick: 1_000,
            currentTick: 1_230,
            minimumIntervalMilliseconds: 220);

        Assert.Equal(0, delay);
    }

    [Fact]
    public void CalculateDelayMilliseconds_clockRollbackFallsBackToMinimumInterval()
    {
        // A current tick earlier than the last one is treated as a clock rollback and waits the
        // full interval.
        int delay = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
            lastRequestTick: 1_230,
            currentTick: 1_000,
            minimumIntervalMilliseconds: 220);

        Assert.Equal(220, delay);
    }
}
