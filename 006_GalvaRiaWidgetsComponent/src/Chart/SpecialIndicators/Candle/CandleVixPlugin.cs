/*
 * Loads a VIX close series for the charted security's variety and shows it only as a title line;
 * Render draws nothing. RefreshAsync builds the VIX security, requests as many VIX candles as the
 * chart holds, and builds a date-to-close map plus min/max off the UI thread. It then swaps these
 * into the fields on the UI thread, clears the title cache and asks for a redraw. GetTitleLines
 * joins each chart candle to the map by calendar date, using NaN where no VIX close exists.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

public class CandleVixPlugin : SpecialIndicatorPluginBase, IAsyncIndicatorDataFeeder
{
    public override string IndicatorId => IndicatorIds.CandleVIXIndicatorId;
    public override string IndicatorName => "VIX";
    public override bool IsMainIndicator => false;

    /// <summary>
    /// Keys are dates without a time part, so all candles on one calendar day share that day's
    /// value.
    /// </summary>
    private readonly Dictionary<DateTime, double> _vixByDate = new();
    private double _minVix, _maxVix;
    private GalvaRia.Interface.Chart.SpecialIndicatorTitleLine[]? _cachedTitleLines;
    private int _cachedTitleLinesCount = -1;

    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = _minVix;
        max = _maxVix;
        // Before the first refresh both bounds are 0, so the axis falls back to 0..100.
        if (min >= max)
        {
            min = 0;
            max = 100;
        }
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // 不需要作为独立副图绘制，由TitleBar显示文本
    }

    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        var count = (DataProvider as ICandleDataProvider)?.Candles?.Count ?? 0;
        // The array is reused while the count holds, and its values are rewritten on every call.
        var reuse = _cachedTitleLines != null && _cachedTitleLinesCount == count &&
                    _cachedTitleLines[0].Values.Length == count;
        var vixValues = reuse ? _cachedTitleLines![0].Values : new double[count];
        if (count > 0 && (DataProvider as ICandleDataProvider)?.Candles != null)
        {
            var candles = (DataProvider as ICandleDataProvider)!.Candles;
            for (int i = 0; i < count; i++)
            {
                vixValues[i] = _vixByDate.TryGetValue(candles[i].Time.Date, out var v) ? v : double.NaN;
            }
        }

        if (!reuse)
        {
            _cachedTitleLines =
            [
                new SpecialIndicatorTitleLine("VIX", "Brush.NewTrend1", vixValues, IndicatorDrawType.Curve)
            ];
            _cachedTitleLinesCount = count;
        }

        return _cachedTitleLines;
    }

    public async Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
    {
        var security = context.Security;
        var candles = context.Candles;
        var period = context.Period;

        // Any early return here or below leaves the previously loaded VIX data in place.
        if (security == null || Security.IsNullOrBad(security) || candles == null ||
            candles.Count == 0 || period == null)
            return;

        var varietyCode = MainContractClass.Getinstance().GetQuoteVarietyCode(security.Code.ToString(), security.Market);
        if (string.IsNullOrEmpty(varietyCode))
            return;

        // The VIX code is the variety code with a "VIX" suffix, placed in the VIX market.
        var vixCode = varietyCode + "VIX";
        var vixSecurity = new Security(Markets.VIX, vixCode);

        var quoteCore = ServiceLocator.TryGetService<IQuoteDataCore>();
        if (quoteCore == null) return;

        ICandleReplyData? rawReply;
        try
        {
            rawReply = await quoteCore.RequestCandleV2(
                vixSecurity,
                period,
                candles.Count,
                "0",
                new[] { QuoteFields.date_time, QuoteFields.close },
                new RightArgs { Status = RightStatus.Exclude });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleVixPlugin] 请求 VIX K线失败 {vixSecurity}: {ex}");
            return;
        }

        // Stops here if cancellation arrived while the request was in flight.
        cancellationToken.ThrowIfCancellationRequested();

        // The results are built in locals so the fields are only touched on the UI thread, in one
        // step.
        var vixByDate = new Dictionary<DateTime, double>();
        double minVix = double.MaxValue;
        double maxVix = double.MinValue;
        if (rawReply?.data != null)
        {
            foreach (var row in rawReply.data)
            {
                if (row.TryGetValue(QuoteFields.date_time, out var dtField)
                    && !dtField.IsBad
                    && row.TryGetValue(QuoteFields.close, out var closeField)
                    && !closeField.IsBad)
                {
                    // Rows whose date cannot be parsed come back as DateTime.MinValue and are
                    // skipped.
                    var date = ParseDate(dtField);
                    if (date == DateTime.MinValue)
                        continue;

                    var close = closeField.ValueAsDouble();
                    if (double.IsNaN(close))
                        continue;

                    // A later row for the same date overwrites an earlier one.
                    vixByDate[date.Date] = close;
                    if (close < minVix) minVix = close;
                    if (close > maxVix) maxVix = close;
                }
            }
        }

        // With no usable rows, the min stays above the max and the range falls back to 0..100.
        if (minVix > maxVix)
        {
            minVix = 0;
            maxVix = 100;
        }

        await context.InvokeOnUIThreadAsync(() =>
        {
            // Rechecked on the UI thread so a refresh cancelled after loading does not overwrite
            // newer state.
            if (cancellationToken.IsCancellationRequested)
                return;

            _vixByDate.Clear();
            foreach (var kv in vixByDate)
                _vixByDate[kv.Key] = kv.Value;

            _minVix = minVix;
            _maxVix = maxVix;
            _cachedTitleLines = null;
            _cachedTitleLinesCount = -1;
            IsDirty = false;
        }, cancellationToken);

        // Runs after the UI-thread update has been awaited, so the redraw sees the new values.
        context.RequestRedraw();
    }
    private static DateTime ParseDate(FieldValue fv)
    {
        // Tries, in order: a DateTime value, the first eight characters as yyyyMMdd, a dashed date
        // string, and Unix seconds converted to a local date. If none succeeds it returns
        // DateTime.MinValue.
        if (fv.value is DateTime dt)
            return dt.Date;

        var intVal = fv.ValueAsString();
        if (string.IsNullOrEmpty(intVal))
            return DateTime.MinValue;

        // 8位 YYYYMMDD
        if (DateTime.TryParseExact(intVal.Length >= 8 ? intVal.Substring(0, 8) : intVal,
            "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed;

        // 带分隔符的日期字符串
        if (intVal.IndexOf('-') >= 0)
        {
            if (DateTime.TryParse(intVal, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsedDt))
                return parsedDt.Date;
        }

        // 纯数字时间戳
        if (long.TryParse(intVal, out var unixTime))
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime.Date;

        return DateTime.MinValue;
    }
}
