/*
 * Checks how a history trend window turns the cumulative day volumes of a trend reply into
 * per-minute volumes. A helper builds each reply point with a latest price and an optional day
 * total.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets;
using GalvaRia.Widgets.Chart.Controls;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class HistoryTrendWindow_Tests
{
    /// <summary>
    /// Day totals 1000, (missing), 1500: the minute without a total adds nothing, and the next
    /// minute adds only the 500 traded since 1000.
    /// </summary>
    [Fact]
    public void MinuteWithoutDayTotalDoesNotTurnTheNextMinuteIntoTheWholeDay()
    {
        var start = new DateTime(2026, 1, 5, 9, 31, 0);
        var reply = new BottomIndexTrendSnapshot
        {
            data =
            [
                Point(start, 10.0, 1000),
                Point(start.AddMinutes(1), 10.1, null),
                Point(start.AddMinutes(2), 10.2, 1500),
            ]
        };

        // The first minute counts its whole total of 1000, since no earlier total exists to
        // subtract.
        var items = HistoryTrendWindow.ConvertReplyToHistoricalTrendItems(new Security("SH", "600000"), reply, 10.0);

        Assert.Equal(new[] { 1000d, 0, 500 }, items.Select(item => item.Volume));
    }

    private static TrendReplyDataItem Point(DateTime time, double price, long? dayVolume)
    {
        var fields = new Dictionary<QuoteField, FieldValue> { [QuoteFields.latest] = new FieldValue(price) };
        // A null total leaves transaction_volume out of the fields entirely, which is how a
        // missing total reaches the converter.
        if (dayVolume.HasValue)
        {
            fields[QuoteFields.transaction_volume] = new FieldValue(dayVolume.Value);
        }
        return new TrendReplyDataItem(time, fields);
    }
}
