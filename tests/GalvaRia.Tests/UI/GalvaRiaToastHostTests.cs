/*
 * Checks that a toast added to a toast host appears at full opacity at once, inside the StackPanel
 * that is the host's first child.
 */
using Avalonia.Controls;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.UI;

public class GalvaRiaToastHostTests
{
    [Fact]
    public void AnEnqueuedToastIsShownOpaque()
    {
        HeadlessSession.Run(() =>
        {
            var host = new GalvaRiaToastHost();
            host.Enqueue("委托提交成功", GalvaRiaToastKind.Success, 3000);

            // Exactly one toast is expected right after Enqueue, with no dispatcher run in
            // between.
            var toast = Assert.IsType<GalvaRiaToast>(Assert.Single(((StackPanel)host.Children[0]).Children));
            Assert.Equal(1, toast.Opacity);
        });
    }
}
