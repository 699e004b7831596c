/*
 * Opens an indicator-library drawer through the main shell window's drawer host, then presses
 * Escape and checks that the content is detached and its cancel action ran once.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using GalvaRia.Product.Shell;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class MainShellWindowDrawerTests
{
    [Fact]
    public void TheFuturesShellHostsTheChartsIndicatorDrawerAndEscapeCancelsIt()
    {
        HeadlessSession.Run(() =>
        {
            var shell = new MainShellWindow();
            shell.Show();
            var library = new Border();
            var cancelled = 0;

            // As the chart's 指标 button opens the indicator library in the window it sits in.
            var host = Assert.IsAssignableFrom<CalreVioShellDrawerHost>(shell);
            // The shell window itself implements the drawer host.
            host.OpenShellDrawer(new GalvaRiaShellDrawerRequest(library)
            {
                ChromeMode = GalvaRiaShellDrawerChromeMode.ContentOnly,
                DrawerWidth = 360,
                CancelAction = () => cancelled++,
            });
            Dispatcher.UIThread.RunJobs();
            // The drawer's content is attached to the shell's own visual tree.
            Assert.Same(shell, TopLevel.GetTopLevel(library));

            // The headless KeyPress sends Escape straight to the window.
            shell.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Null(TopLevel.GetTopLevel(library));
            Assert.Equal(1, cancelled);
            shell.Close();
        });
    }
}
