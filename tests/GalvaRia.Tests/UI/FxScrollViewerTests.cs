/*
 * Checks that, once the hover scroll bar behaviour is registered, a ScrollViewer that sets only
 * its horizontal bar still scrolls vertically.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.UI;

public class FxScrollViewerTests
{
    [Fact]
    public void SettingOnlyTheHorizontalBarKeepsVerticalScrolling()
    {
        HeadlessSession.Run(() =>
        {
            // Registration comes before the viewer is built so the behaviour is already in place
            // for it.
            FxScrollViewer.EnsureHoverScrollBarBehaviorRegistered();
            var viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };

            Assert.NotEqual(ScrollBarVisibility.Disabled, viewer.VerticalScrollBarVisibility);
        });
    }
}
