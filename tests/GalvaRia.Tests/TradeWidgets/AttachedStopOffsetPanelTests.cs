/*
 * Checks that a stop-offset panel reads a dot-decimal loss offset as a price difference even under
 * German culture, where the comma is the decimal mark. The test writes the value into the panel's
 * private input, found through reflection.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using GalvaRia.Tests.UI;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.TradeWidgets;

public class AttachedStopOffsetPanelTests
{
    [Fact]
    public void DotDecimalOffsetKeepsItsValueWhereCommaIsTheDecimalMark()
    {
        HeadlessSession.Run(() =>
        {
            var culture = CultureInfo.CurrentCulture;
            // The culture swap sits inside try so that finally puts the old culture back for later
            // work on the same session thread.
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                ThemeManager.Current.Initialize(Application.Current!);
                var panel = new AttachedStopOffsetPanel(() => 0m, () => 1d);
                // 0.2 is the tick step used below, so a 1.0 offset divides into 1.0 / 0.2 = 5
                // ticks; reading "1.0" with the dot as the German group separator would give 10
                // and so 50.
                panel.UpdatePricePrecision(0.2, 1);
                // The loss input is a private field, so reflection fetches it by name; renaming
                // _lossValueInput makes this lookup return null.
                var loss = (FxNumericStepper)typeof(AttachedStopOffsetPanel)
                    .GetField("_lossValueInput", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(panel)!;

                // A price-difference offset of 1.0 at step 0.2 is 5 ticks, not 50.
                loss.Text = "1.0";
                Assert.Equal(5, panel.GetDraft().LossTicks);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        });
    }
}
