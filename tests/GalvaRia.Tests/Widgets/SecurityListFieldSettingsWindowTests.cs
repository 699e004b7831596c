using Avalonia;
using Avalonia.LogicalTree;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using GalvaRia.Widgets.Diagnostics;
using GalvaRia.Widgets.FutureSecurityList;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class SecurityListFieldSettingsWindowTests
{
    /// <summary>
    /// A frozen column count typed past the int range and left uncommitted is clamped to 10 when
    /// the tab switches, instead of throwing.
    /// </summary>
    [Fact]
    public void AHugeTypedFrozenCountIsClampedOnTabSwitch()
    {
        HeadlessSession.Run(() =>
        {
            ThemeManager.Current.Initialize(Application.Current!);
            var window = (SecurityListFieldSettingsWindow)WidgetDialogPreviewSamples.CreateSecurityListFieldSettingsWindow();
            var stepper = window.GetLogicalDescendants().OfType<FxNumericStepper>().Single();

            stepper.Text = "99999999999";
            Assert.True(window.TrySelectProvider(1));
            Assert.True(window.TrySelectProvider(0));

            Assert.Equal(10m, stepper.Value);
        });
    }
}
