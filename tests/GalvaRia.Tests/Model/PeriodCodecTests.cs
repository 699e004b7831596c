/*
 * Exercises PeriodCodec.TryCreateCustomPeriod, which turns a unit letter and a count into a period
 * and reports failure through its return value.
 */
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.Model;

public class PeriodCodecTests
{
    [Fact]
    public void CustomKeyNamesItsBandAndReadsBackFromThePeriod()
    {
        Assert.True(PeriodCodec.TryCreateCustomPeriod("mo3", out var month));
        Assert.Equal(24579, month.Id());
        Assert.Equal(PeriodTypes.Month, month.PeriodType);
        // The lower-case input key comes back upper-cased.
        Assert.Equal("MO3", month.Key);
        Assert.True(month.IsOverWeek);

        Assert.True(PeriodCodec.TryCreateCustomPeriod("M240", out var minutes));
        Assert.True(minutes.IsMinute);
        Assert.False(minutes.IsOverDay);
        // The display name is the count followed by the unit's character.
        Assert.Equal("240分", minutes.name);

        // Beyond the unit's maximum, signed, countless or of an unknown unit: refused, never null.
        foreach (var key in new[] { "M241", "D0", "M+5", "M", "Q5" })
        {
            Assert.False(PeriodCodec.TryCreateCustomPeriod(key, out var bad));
            Assert.True(bad.IsBad);
        }
    }
}
