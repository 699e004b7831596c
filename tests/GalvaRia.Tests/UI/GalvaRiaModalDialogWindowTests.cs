/*
 * Checks that a modal dialog closes after its footer action with Custom behaviour runs its
 * callback. The content is a plain TextBlock, so no content-side behaviour takes part in the
 * close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.UI;

public class GalvaRiaModalDialogWindowTests
{
    [Fact]
    public void ACustomActionClosesADialogWithoutContentBehavior()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRiaUiInstaller.Install(Application.Current!);
            var ran = false;
            var closed = false;
            var dialog = new GalvaRiaModalDialogWindow("提示", new TextBlock());
            dialog.ConfigureStandardDialogContent(new TextBlock { Text = "继续？" }, new GalvaRiaModalDialogFooterConfig(new[]
            {
                new GalvaRiaModalDialogActionConfig("确定", GalvaRiaButtonVariant.Primary, GalvaRiaModalDialogActionBehavior.Custom,
                    _ => { ran = true; return Task.FromResult(true); }),
            }));
            dialog.Closed += (_, _) => closed = true;
            dialog.Show();

            // Single finds the footer button by its caption and fails if none or more than one is
            // drawn.
            var confirm = dialog.GetVisualDescendants().OfType<FxButton>().Single(b => Equals(b.Content, "确定"));
            // Raising Click directly runs the action without any pointer input.
            confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(ran);
            Assert.True(closed);
        });
    }
}
