/*
 * Checks, through reflection, that the settings window's private numeric parser reads "1.5" as 1.5
 * under a culture whose decimal mark is a comma.
 */
using System.Globalization;
using System.Reflection;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class IndicatorSettingWindow_Tests
{
    [Fact]
    public void DotDecimalParameterKeepsItsValueWhereCommaIsTheDecimalMark()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses a comma for decimals and a dot for grouping, so a parse bound to this
            // culture would turn "1.5" into 15.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var parse = typeof(IndicatorSettingWindow).GetMethod("TryParseNumericText", BindingFlags.NonPublic | BindingFlags.Static)!;
            var args = new object?[] { "1.5", null };

            // A parameter typed as "1.5" is 1.5, not 15.
            Assert.True((bool)parse.Invoke(null, args)!);
            Assert.Equal(1.5, (double)args[1]!);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
