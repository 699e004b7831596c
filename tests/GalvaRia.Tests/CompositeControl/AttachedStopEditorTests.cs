/*
 * Inside a headless UI session, checks that AttachedStopEditor reads a loss trigger price typed
 * with a dot as that exact value. It does so with the current culture set to German, where the
 * comma is the decimal mark.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class AttachedStopEditorTests
{
    [Fact]
    public void DotDecimalTriggerPriceKeepsItsValueWhereCommaIsTheDecimalMark()
    {
        HeadlessSession.Run(() =>
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // In de-DE the dot is the group separator, so culture-sensitive parsing of "1.5"
                // would give 15.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                ThemeManager.Current.Initialize(Application.Current!);
                var editor = new AttachedStopEditor(0.5, 1);
                // The stepper is private, so the test reads the _lossPriceInput field through
                // reflection in order to type into it directly.
                var lossPrice = (FxNumericStepper)typeof(AttachedStopEditor)
                    .GetField("_lossPriceInput", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(editor)!;

                // The stepper shows "1.5"; the trigger price is 1.5, not 15.
                lossPrice.Text = "1.5";
                Assert.Equal(1.5, editor.GetDraft().LossTriggerPrice);
            }
            finally
            {
                // Restores the culture even when the assertion fails, because CurrentCulture is
                // shared by whatever runs next on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        });
    }
}
