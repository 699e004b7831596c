using GalvaRia.Model;
using PeriodParser = GalvaRia.Business.AI.PeriodParser;
using Xunit;

namespace GalvaRia.Tests.Business;

public class PeriodParserTests
{
    [Fact]
    public void IntervalTextBecomesAPeriodAndFormatsBackInShortForm()
    {
        foreach (var (text, shortForm) in new[] { ("45m", "45m"), ("2mo", "2mo"), ("MO3", "3mo"), ("W2", "2w"), (" 日线 ", "1d"), ("M5", "5m") })
            Assert.Equal(shortForm, PeriodParser.Format(PeriodParser.Parse(text)));

        Assert.Equal(Periods.week, PeriodParser.Parse("周线"));
        // Past the unit's maximum, a zero count or unknown text: not a period, and Parse falls back to the day.
        Assert.False(PeriodParser.TryParse("241m", out _));
        Assert.False(PeriodParser.TryParse("0d", out _));
        Assert.Equal(Periods.day, PeriodParser.Parse("fortnight"));
    }
}
