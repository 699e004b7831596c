using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class KeyboardElfPopupHostTests
{
    /// <summary>
    /// The title-bar search shows its results in an owned window: the results fill it from its top,
    /// with no title bar (no ─ or ×) above them.
    /// </summary>
    [Fact]
    public void SearchResultWindowHasNoTitleBar()
    {
        HeadlessSession.Run(() =>
        {
            var results = new Border();
            var searchBox = new TextBox();
            var owner = new Window { Content = searchBox };
            owner.Show();
            using var host = new KeyboardElfPopupHost(
                () => new FxPopup { Child = results, Width = 294, Height = 315 },
                () => { }, () => { }, () => { }, () => { }, () => { });

            host.Show(searchBox, owner, takeFocus: false, useOwnedWindow: true);
            Dispatcher.UIThread.RunJobs();

            var window = GalvaRiaWindow.GetVisibleDetachedModelessWindows().Single(w => w.WindowContent == results);
            Assert.Empty(window.GetVisualDescendants().OfType<Button>());
            Assert.Equal(new Point(0, 0), results.TranslatePoint(default, window));
            owner.Close();
        });
    }

    /// <summary>A second Show while the owned window is up keeps that window and opens no empty popup.</summary>
    [Fact]
    public void SecondShowKeepsOwnedWindow()
    {
        HeadlessSession.Run(() =>
        {
            var searchBox = new TextBox();
            var owner = new Window { Content = searchBox };
            owner.Show();
            var opened = 0;
            using var host = new KeyboardElfPopupHost(
                () => new FxPopup { Child = new Border(), Width = 294, Height = 315 },
                () => opened++, () => { }, () => { }, () => { }, () => { });

            host.Show(searchBox, owner, takeFocus: false, useOwnedWindow: true);
            host.Show(searchBox, owner, takeFocus: false, useOwnedWindow: true);
            Dispatcher.UIThread.RunJobs();

            Assert.False(host.Popup!.IsOpen);
            Assert.Equal(1, opened);
            owner.Close();
        });
    }
}
