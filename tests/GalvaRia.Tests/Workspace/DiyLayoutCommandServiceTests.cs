/*
 * Drives the layout command service with dock, move, tab-select and tab-close commands on small
 * container trees. It checks the splits, tab lists and active tab index that result, reading each
 * command result's root, inserted node and success flag.
 */
using GalvaRia.Workspace.DiyPage;
using Xunit;

namespace GalvaRia.Tests.Workspace;

public class DiyLayoutCommandServiceTests
{
    private readonly DiyLayoutCommandService _service = new();

    [Fact]
    public void DockingBesideSplitsTheLayoutAndDockingAtCenterAddsATab()
    {
        var a = DiyLayoutNode.CreateContainer("quote", "A");

        // Docking to the right of A wraps it in a new horizontal split. A stays the first child
        // and the new container becomes the second, at an even 0.5 ratio.
        var right = _service.Apply(new DockWidgetCommand(a, DockPosition.Right, "chart", "B"));
        Assert.Equal(DiyLayoutNode.SplitDirection.Horizontal, right.Root.Direction);
        Assert.Same(a, right.Root.FirstChild);
        Assert.Same(right.InsertedNode, right.Root.SecondChild);
        Assert.Equal(0.5, right.Root.SplitRatio);

        // Docking at center returns A itself, adds a tab to it and makes the docked widget A's
        // current key.
        var center = _service.Apply(new DockWidgetCommand(a, DockPosition.Center, "news", "C"));
        Assert.Same(a, center.InsertedNode);
        Assert.Equal(2, a.Tabs.Count);
        Assert.Equal("news", a.WidgetKey);
    }

    [Fact]
    public void MovingAPanelToCenterMergesItsTabsAndARootCannotMove()
    {
        var a = DiyLayoutNode.CreateContainer("quote", "A");
        var root = _service.Apply(new DockWidgetCommand(a, DockPosition.Right, "chart", "B")).Root;
        var b = root.SecondChild!;

        var move = _service.Apply(new MovePanelCommand(b, a, DockPosition.Center));
        Assert.True(move.Succeeded);
        Assert.Equal(new[] { "quote", "chart" }, a.Tabs.Select(t => t.WidgetKey));
        Assert.Equal(1, a.ActiveTabIndex);

        Assert.False(_service.Apply(new MovePanelCommand(a, DiyLayoutNode.CreateContainer("x", "X"), DockPosition.Left)).Succeeded);
    }

    [Fact]
    public void ClosingATabBeforeTheActiveOneKeepsTheSameTabActive()
    {
        var node = DiyLayoutNode.CreateContainer("quote", "A");
        _service.Apply(new DockWidgetCommand(node, DockPosition.Center, "chart", "B"));
        _service.Apply(new DockWidgetCommand(node, DockPosition.Center, "news", "C"));
        _service.Apply(new SetActivePanelTabCommand(node, 1));

        // Removing tab 0 shifts the remaining tabs left, so the active index must drop from 1 to 0
        // to stay on "chart".
        Assert.True(_service.Apply(new ClosePanelTabCommand(node, 0)).Succeeded);
        Assert.Equal("chart", node.Tabs[node.ActiveTabIndex].WidgetKey);
    }
}
