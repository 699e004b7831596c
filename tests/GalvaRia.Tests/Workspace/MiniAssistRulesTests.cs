/*
 * Checks the mini assist's pure rules: where a dragged row lands, how its neighbours shift, and
 * when the night session badge shows.
 */
using System;
using GalvaRia.Workspace.MiniAssist;
using Xunit;

namespace GalvaRia.Tests.Workspace;

public class MiniAssistRulesTests
{
    [Fact]
    public void DraggingARowResolvesTheInsertSlotAndTheIndexAfterRemoval()
    {
        // Rows of 20 scrolled to row 2: pointer 15 is absolute 55, past the middle of slot 2.
        Assert.Equal(3, MiniAssistRowReorderCalculator.ResolveInsertIndex(2, 15, 20, 10));
        // A pointer far below the rows is clamped to 10, the last argument.
        Assert.Equal(10, MiniAssistRowReorderCalculator.ResolveInsertIndex(0, 500, 20, 10));

        // Row 1 dropped at slot 2 is not a real move. Row 1 dropped at slot 4 ends at index 3,
        // because removing it first shifts the later rows up by one.
        Assert.False(MiniAssistRowReorderCalculator.IsMeaningfulReorder(1, 2));
        Assert.Equal(3, MiniAssistRowReorderCalculator.ResolveDroppedIndex(1, 4));
        Assert.Equal(-20.0, MiniAssistRowReorderCalculator.ResolvePeerOffset(2, 1, 4, 20));
        Assert.Equal(20.0, MiniAssistRowReorderCalculator.ResolvePeerOffset(1, 3, 0, 20));
    }

    [Fact]
    public void NightSessionBadgeShowsOnlyInsideAConfiguredNightWindow()
    {
        var start = new DateTime(2024, 3, 4, 21, 0, 0);
        var end = new DateTime(2024, 3, 5, 2, 30, 0);

        Assert.True(MiniAssistNightSessionPolicy.IsInNightSession(new DateTime(2024, 3, 5, 1, 0, 0), start, end, true));
        // The window runs past midnight, from 21:00 to 02:30, and its end time still counts as
        // inside.
        Assert.True(MiniAssistNightSessionPolicy.IsInNightSession(end, start, end, true));
        Assert.False(MiniAssistNightSessionPolicy.IsInNightSession(new DateTime(2024, 3, 4, 20, 59, 0), start, end, true));
        // A false flag or a default start hides the badge even inside the window.
        Assert.False(MiniAssistNightSessionPolicy.IsInNightSession(new DateTime(2024, 3, 4, 22, 0, 0), start, end, false));
        Assert.False(MiniAssistNightSessionPolicy.IsInNightSession(new DateTime(2024, 3, 4, 22, 0, 0), default, end, true));
    }
}
