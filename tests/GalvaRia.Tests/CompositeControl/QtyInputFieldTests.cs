/*
 * Checks, in a headless window, that a horizontal wheel over a focused QtyInputField leaves its
 * value unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class QtyInputFieldTests
{
    /// <summary>A sideways scroll over the focused quantity box leaves the quantity as it is.</summary>
    [Fact]
    public void SidewaysWheel_keepsQuantity()
    {
        HeadlessSession.Run(() =>
        {
            // The preset popup is turned off so that no preset popup opens while the wheel is
            // tested.
            var field = new QtyInputField { Value = 5, EnablePresetPopup = false };
            var window = new Window { Content = field, Width = 300, Height = 100 };
            window.Show();
            // RunJobs completes layout so that Bounds has a real height and the inner TextBox can
            // take focus.
            Dispatcher.UIThread.RunJobs();
            field.GetVisualDescendants().OfType<TextBox>().First().Focus();

            // The point is 20 pixels in and halfway down the field, converted to window
            // coordinates. The delta (1, 0) has no vertical part.
            window.MouseWheel(field.TranslatePoint(new Point(20, field.Bounds.Height / 2), window)!.Value, new Vector(1, 0));

            Assert.Equal(5, field.Value);
            window.Close();
        });
    }
}
