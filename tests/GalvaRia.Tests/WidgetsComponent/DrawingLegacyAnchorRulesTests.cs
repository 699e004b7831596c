/*
 * Checks how the legacy anchor rules normalize a drawing's key points for each tool type. Lang
 * lines grow from two anchors to their wave count, fixed-count lines are filled or trimmed, and an
 * item with no points stays empty. The Item helper places each anchor at a distance and at a time
 * that many minutes after one fixed start.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class DrawingLegacyAnchorRulesTests
{
    private static DrawingItem Item(DrawingToolType type, params (int Distance, double Price)[] points)
    {
        var item = new DrawingItem { ToolType = type };
        var start = new DateTime(2026, 1, 5, 9, 0, 0);
        foreach (var (distance, price) in points)
            item.KeyPoints.Add(new DrawingAnchor(distance, start.AddMinutes(distance), price));
        return item;
    }

    [Fact]
    public void LangLinesWithTwoAnchorsExpandToTheirWaveCount()
    {
        // first=100, second=110 gives third 103.82 and fourth 120, each one step further on.
        var lang3 = Item(DrawingToolType.Lang3Line, (0, 100), (10, 110));
        DrawingLegacyAnchorRules.Normalize(lang3);
        // Each new anchor repeats the 10-step spacing of the first two, and its time moves on by
        // the same number of minutes.
        Assert.Equal(new[] { 0, 10, 20, 30 }, lang3.KeyPoints.Select(p => p.Distance));
        Assert.Equal(103.82, lang3.KeyPoints[2].Price, 6);
        Assert.Equal(120, lang3.KeyPoints[3].Price, 6);
        Assert.Equal(new DateTime(2026, 1, 5, 9, 30, 0), lang3.KeyPoints[3].CurrentDisplayTime);

        var lang5 = Item(DrawingToolType.Lang5Line, (0, 100), (10, 110));
        DrawingLegacyAnchorRules.Normalize(lang5);
        // Lang5 gets six anchors and Lang8 gets nine, so the ninth Lang8 anchor lands at 8 × 10 =
        // 80.
        Assert.Equal(6, lang5.KeyPoints.Count);

        var lang8 = Item(DrawingToolType.Lang8Line, (0, 100), (10, 110));
        DrawingLegacyAnchorRules.Normalize(lang8);
        Assert.Equal(9, lang8.KeyPoints.Count);
        Assert.Equal(80, lang8.KeyPoints[8].Distance);
    }

    [Fact]
    public void FixedCountLinesAreFilledOrTrimmedAndProfitLinesKeptFlat()
    {
        var parallel = Item(DrawingToolType.ParallelLine, (0, 100), (5, 104));
        DrawingLegacyAnchorRules.Normalize(parallel);
        Assert.Equal(3, parallel.KeyPoints.Count);
        // The added third point repeats the first step: distance 5 + 5 = 10 and price 104 + 4 =
        // 108.
        Assert.Equal(10, parallel.KeyPoints[2].Distance);
        Assert.Equal(108, parallel.KeyPoints[2].Price);

        var bull = Item(DrawingToolType.BullProfitLine, (0, 100), (5, 104), (9, 107));
        DrawingLegacyAnchorRules.Normalize(bull);
        // The third anchor is dropped, and the second anchor takes the first one's price of 100 so
        // the line stays flat.
        Assert.Equal(2, bull.KeyPoints.Count);
        Assert.Equal(100, bull.KeyPoints[1].Price);

        var empty = Item(DrawingToolType.HalfLine);
        DrawingLegacyAnchorRules.Normalize(empty);
        Assert.Empty(empty.KeyPoints);
    }
}
