/*
 * Checks that a Point serialized by JsonHelper reads back to the same value after the current
 * culture switches to German, whose decimal mark is a comma.
 */
using System.Globalization;
using Avalonia;
using GalvaRia.Util;
using Xunit;

namespace GalvaRia.Tests.Util;

public class IntelligentDataProfileTests
{
    [Fact]
    public void AStoredPointReadsBackTheSameUnderACommaDecimalCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Points are written as "1.5, 2.5" whatever the culture; a German user reads them back.
            var json = JsonHelper.SerializeObjectByModel(new Point(1.5, 2.5));
            // The culture changes only after serializing, so only the reading side runs under
            // de-DE; finally restores the old culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(new Point(1.5, 2.5), JsonHelper.DeserializeObjectByString<Point>(json));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
