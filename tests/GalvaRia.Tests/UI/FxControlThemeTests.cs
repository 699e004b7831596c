/*
 * Runs Fx controls in the shared headless session. An icon toggle button builds its icon as
 * content and changes the icon key when checked. Installed buttons stretch to their container and
 * take a class style set by their window, and check boxes draw a box border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.UI;

public class FxControlThemeTests
{
    [Fact]
    public void AnIconToggleButtonShowsItsIconAsContentAndSwapsItWhenChecked()
    {
        HeadlessSession.Run(() =>
        {
            var button = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.Icon,
                IconKey = FigmaIconKeys.CommonArrowDown12,
                ActiveIconKey = FigmaIconKeys.CommonArrowUp12,
            };

            // The content is a single GalvaRiaIcon kept across the check, since the same instance
            // is read again after IsChecked changes.
            var icon = Assert.IsType<GalvaRiaIcon>(button.Content);
            Assert.Equal(FigmaIconKeys.CommonArrowDown12, icon.IconKey);
            button.IsChecked = true;
            Assert.Equal(FigmaIconKeys.CommonArrowUp12, icon.IconKey);
        });
    }

    [Fact]
    public void ButtonsFillTheirCellTakeTheirCallersStylesAndCheckBoxesDrawABox()
    {
        HeadlessSession.Run(() =>
        {
            // The UI library is installed on the application before the window shows, so its
            // control themes apply when the window lays the controls out.
            GalvaRiaUiInstaller.Install(Application.Current!);
            var button = new FxButton { Content = "登录" };
            var link = new FxButton { Content = "忘记密码?", Classes = { "login-link" } };
            var check = new FxCheckBox { Content = "记住密码" };
            var window = new Window { Width = 300, Height = 200, Content = new StackPanel { Children = { button, link, check } } };
            // The window-level style sets only the link's height, which the 18 below reads back.
            window.Styles.Add(new Style(x => x.OfType<FxButton>().Class("login-link"))
            {
                Setters = { new Setter(Layoutable.HeightProperty, 18d) }
            });
            window.Show();

            // Width 300 equals the window width: the button fills the StackPanel rather than
            // shrinking to its text.
            Assert.Equal(300, button.Bounds.Width);
            Assert.Equal(18, link.Bounds.Height);
            // A descendant Border named NormalRectangle is the box the check box draws.
            Assert.Contains(check.GetVisualDescendants(), v => v is Border { Name: "NormalRectangle" });
            window.Close();
        });
    }
}
