/*
 * Applies a full cloud snapshot to a drawing manager that holds a pending local line with the same
 * cloud id as a remote one. The local item must be kept, and not duplicated or replaced.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Interaction;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class DrawingCloudSnapshotTests
{
    [Fact]
    public void FullSnapshotKeepsPendingLocalLineWithTheSameCloudId()
    {
        var manager = new DrawingToolManager();
        var local = new DrawingItem { ToolType = DrawingToolType.HalfLine, CloudLineId = 7 };
        manager.AddItem(local);
        var remote = new DrawingItem { ToolType = DrawingToolType.HalfLine, CloudLineId = 7 };

        manager.ApplyCloudSnapshot("", "", false, new[] { remote }, new HashSet<string>(),
            new HashSet<string> { local.Id }, isFullSnapshot: true);

        Assert.Same(local, Assert.Single(manager.Items));
    }
}
