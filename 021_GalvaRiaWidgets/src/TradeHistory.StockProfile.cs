/*
 * Supplies the stock-specific behaviour of the trade-history list: which quote fields to request,
 * how to trim each reply, how to turn each trade into a display row, and how to size the columns.
 * Reset uses the market and the user's Level-2 permission to decide between the count column and a
 * count-only layout, and it clears the running counters. NormalizeReply and CreateRow share those
 * counters. Each row's count text is the absolute difference from the previous cumulative value,
 * with separate baselines for upward paging and for other actions. CaptureState and RestoreState
 * let a caller save these counters and put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Media;

namespace GalvaRia.Widgets;

/// <summary>
/// 股票历史成交页特有行为。
/// </summary>
internal sealed class StockTradeHistoryProfile : TradeHistoryProfile
{
    /// <summary>
    /// When set, the single-stock layout and the wide multi-stock layout show the count column
    /// (index 3).
    /// </summary>
    private bool _isShowBidsCount;
    /// <summary>
    /// Set for foreign exchange, precious metals and markets where IsNeedReveal holds. These
    /// markets get a two-column layout and "--" for zero-volume rows.
    /// </summary>
    private bool _isShowCount;
    /// <summary>
    /// Last cumulative transaction count seen while not paging upward. The next row's count text is
    /// its difference from this value.
    /// </summary>
    private int _preBidCount;
    /// <summary>
    /// The same kind of baseline, used for PageUp and KeyUp.
    /// </summary>
    private int _preBidCountUp;
    /// <summary>
    /// For volclass 16, 17 and 21 the count delta comes from QZXCCBHL instead of transaction_count.
    /// This field is the marker baseline for upward paging, and the next field is the baseline for
    /// other actions.
    /// </summary>
    private int _firstLevel2PositionMarker;
    private int _lastLevel2PositionMarker;

    public override IReadOnlyList<QuoteField> TradeFields => _tradeFields;

    public override IReadOnlyList<string> Headers => _headers;

    public override void Reset(Security security, IAuthenticationService authService)
    {
        base.Reset(security, authService);
        _preBidCount = 0;
        _preBidCountUp = 0;
        _firstLevel2PositionMarker = 0;
        _lastLevel2PositionMarker = 0;
        // Level-2 users get the count column across Shanghai and Shenzhen A shares, funds, B
        // shares and bonds. Other users get it only for the markets listed below.
        if (authService.UserPermission.IsLevel2)
        {
            _isShowBidsCount = security.Market.IsOneOfShanghaiShenzhenStockA()
                || security.Market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund)
                || security.Market.IsOneOfStockB()
                || security.Market.IsOneofBonds();
        }
        else
        {
            _isShowBidsCount = security.Market.IsOneOf(
                Markets.ShenzhenStockA,
                Markets.ShanghaiFund,
                Markets.ShenzhenFund,
                Markets.ShanghaiBond,
                Markets.ShenzhenBond,
                Markets.ShanghaiStockB,
                Markets.ShenzhenStockB,
                Markets.ShanghaiCDR);
        }

        _isShowCount = security.Market.IsOneOf(
                Markets.BasicForeignExchange,
                Markets.ReverseForeignExchange,
                Markets.CrossForeignExchange,
                Markets.PreciousMetal)
            || security.Market.IsNeedReveal();
    }

    public override object? CaptureState()
    {
        // The tuple's order must match the pattern in RestoreState.
        return (_preBidCount, _preBidCountUp, _firstLevel2PositionMarker, _lastLevel2PositionMarker);
    }

    public override void RestoreState(object? state)
    {
        // Any value that is not a four-int tuple, including null, leaves the current counters
        // untouched.
        if (state is (int preBidCount, int preBidCountUp, int firstLevel2PositionMarker, int lastLevel2PositionMarker))
        {
            _preBidCount = preBidCount;
            _preBidCountUp = preBidCountUp;
            _firstLevel2PositionMarker = firstLevel2PositionMarker;
            _lastLevel2PositionMarker = lastLevel2PositionMarker;
        }
    }

    public override IEnumerable<TradeHistroyDataItem> NormalizeReply(
        IHistoryTradeReplyData reply,
        StreamingListBase.KeyAction action,
        int requestCount)
    {
        // Copies the reply rows so that the removals below do not alter reply.data.
        var data = new List<TradeHistroyDataItem>(reply.data);
        if (data.Count == 0)
        {
            return data;
        }

        var firstTrade = data[0];
        firstTrade.values.TryGetValue(QuoteFields.transaction_count, out var transactionCountFieldValue);
        var transactionCount = transactionCountFieldValue.ValueAsDouble();
        // A NaN count leaves the upward baseline unchanged.
        if (!double.IsNaN(transactionCount))
        {
            if (action == StreamingListBase.KeyAction.PageUp
                || action == StreamingListBase.KeyAction.KeyUp
                || action == StreamingListBase.KeyAction.PageDown
                || action == StreamingListBase.KeyAction.None)
            {
                _preBidCountUp = (int)transactionCount;
            }
        }

        // With no key action the reply can carry one more row than requested. That first row only
        // seeds the baseline and is removed before display. Example: requestCount 20 with 21 rows
        // sets _preBidCount from row 0 and returns 20 rows.
        if (action == StreamingListBase.KeyAction.None && data.Count > requestCount)
        {
            _preBidCount = (int)transactionCount;
            data.RemoveAt(0);
        }

        // volclass is still read from the first reply row, even when that row has just been
        // removed from the list.
        firstTrade.values.TryGetValue(QuoteFields.volclass, out var volClassFieldValue);
        var volClass = volClassFieldValue.ValueAsInt32();
        // Only a full page reseeds the upward marker baseline; shorter replies keep the previous
        // one.
        if (data.Count >= requestCount)
        {
            if (volClass == 16 || volClass == 17 || volClass == 21)
            {
                firstTrade.values.TryGetValue(QuoteFields.QZXCCBHL, out var markerFieldValue);
                _firstLevel2PositionMarker = markerFieldValue.ValueAsInt32();
            }
            else
            {
                _firstLevel2PositionMarker = 0;
            }
        }

        // Upward paging drops the first row of a full page and the last row of any non-empty one.
        if (action == StreamingListBase.KeyAction.KeyUp || action == StreamingListBase.KeyAction.PageUp)
        {
            if (data.Count >= requestCount)
            {
                data.RemoveAt(0);
            }

            if (data.Count > 0)
            {
                data.RemoveAt(data.Count - 1);
            }
        }
        else if (volClass == 16 || volClass == 17 || volClass == 21)
        {
            // For other actions, when the first row is in a marker class, the downward marker
            // baseline is aligned with the upward one.
            _lastLevel2PositionMarker = _firstLevel2PositionMarker;
        }

        return data;
    }

    public override TradeHistoryRowData CreateRow(
        TradeHistroyDataItem item,
        StreamingListBase.KeyAction action,
        string? priceFormat,
        double preClose)
    {
        item.values.TryGetValue(QuoteFields.latest, out var latestFieldValue);
        item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var latestTransactionVolumeFieldValue);
        item.values.TryGetValue(QuoteFields.volclass, out var volClassFieldValue);
        item.values.TryGetValue(QuoteFields.transaction_count, out var transactionCountFieldValue);

        double latest = latestFieldValue.ValueAsDouble();
        double latestTransactionVolume = latestTransactionVolumeFieldValue.ValueAsDouble();
        int volClass = volClassFieldValue.ValueAsInt32();
        double transactionCount = transactionCountFieldValue.ValueAsDouble();
        string countText = string.Empty;

        // A count of double.MinValue is replaced by the matching baseline, so the plain delta
        // comes out 0.
        if (transactionCount == double.MinValue)
        {
            transactionCount = action == StreamingListBase.KeyAction.PageUp || action == StreamingListBase.KeyAction.KeyUp
                ? _preBidCountUp
                : _preBidCount;
        }

        if (!double.IsNaN(transactionCount))
        {
            int currentTransactionCount = Convert.ToInt32(transactionCount);
            // Example outside the marker classes: a baseline of 1200 and a row count of 1205 give
            // count text "5" and move the baseline to 1205. The absolute value keeps the text
            // non-negative whichever way rows arrive.
            if (action == StreamingListBase.KeyAction.PageUp || action == StreamingListBase.KeyAction.KeyUp)
            {
                int delta = currentTransactionCount - _preBidCountUp;
                _preBidCountUp = currentTransactionCount;
                // For volclass 16, 17 and 21 the delta is replaced by the change in QZXCCBHL, and
                // the marker baseline advances with it.
                if (volClass == 16 || volClass == 17 || volClass == 21)
                {
                    item.values.TryGetValue(QuoteFields.QZXCCBHL, out var markerValue);
                    var marker = markerValue.ValueAsInt32();
                    delta = marker - _firstLevel2PositionMarker;
                    _firstLevel2PositionMarker = marker;
                }

                countText = Math.Abs(delta).ToString();
            }
            else
            {
                int delta = currentTransactionCount - _preBidCount;
                if (volClass == 16 || volClass == 17 || volClass == 21)
                {
                    item.values.TryGetValue(QuoteFields.QZXCCBHL, out var markerValue);
                    var marker = markerValue.ValueAsInt32();
                    delta = marker - _lastLevel2PositionMarker;
                    _lastLevel2PositionMarker = marker;
                }

                _preBidCount = currentTransactionCount;
                countText = Math.Abs(delta).ToString();
            }
        }

        var convertArg = GalvaRia.Business.TradeDayAndTimeManager.TradeTimeConvertArgFactory.GetTimeConvertArg(Security, false, Security);
        // Turns the convertArg offsets into hours by dividing by 3600 and negating, adding one for
        // each daylight flag set. The result is the TimeZoneConvert side minus the TimeZone side.
        // Equal zones and flags give 0, so the time is left unchanged.
        int hours = -convertArg.TimeZoneConvert / 60 / 60 + (convertArg.IsDayLightConvert ? 1 : 0)
            - ((-convertArg.TimeZone / 60 / 60) + (convertArg.IsDayLight ? 1 : 0));
        // A 1970 timestamp yields an empty time cell, which also prevents the "--" replacement
        // further down.
        var time = item.date_time.Year == 1970
            ? string.Empty
            : item.date_time.AddHours(hours).ToString("HH:mm:ss");
        var volume = !double.IsNaN(latestTransactionVolume) ? (int)latestTransactionVolume : 0;

        // Despite its name, latestText holds the volume column's text; the price text comes from
        // FormatPrice.
        string latestText = string.Empty;
        if (!double.IsNaN(latest))
        {
            // Hong Kong and US markets abbreviate volumes of 10000 and above in thousands using
            // integer division, so 25600 shows as "25K".
            latestText = Security.Market == Markets.HongkongStock
                        || Security.Market == Markets.UsaNyse
                        || Security.Market == Markets.UsaAmes
                        || Security.Market == Markets.UsaNasdaqQ
                        || Security.Market == Markets.UsaNasdaqS
                        || Security.Market == Markets.HongkongStockG
                        || Security.Market == Markets.USKM
                        || Security.Market == Markets.USKG
                        || Security.Market == Markets.UZKM
                    ? (volume < 10000 ? volume.ToString() : (volume / 1000) + "K")
                    : (Security.Market.IsFutureOrSpot()
                        ? volume.ToString()
                        : GalvaRia.Business.Formatting.FieldTextConverter.GetVolumeText(volume, Security.Market.Info().ShareCountPerUnit));
        }

        // volclass 1 and 17 take the falling colour, 5, 16 and 21 take the rising colour, and
        // anything else takes the primary text colour.
        string volumeBrushKey = volClass switch
        {
            1 or 17 => "Brush.DataFall",
            5 or 16 or 21 => "Brush.DataRise",
            _ => "Brush.TextPrimary"
        };

        // volclass 0 gets a white up arrow, and classes not listed get no icon.
        string markerIconKey = volClass switch
        {
            1 or 17 => "DrawingGroup.Trade.DownArrowGreen",
            5 or 16 or 21 => "DrawingGroup.Trade.UpArrowRise",
            0 => "DrawingGroup.Trade.UpArrowWhite",
            _ => string.Empty
        };

        // This runs after the text has been built, so a NaN price with zero volume still shows
        // "--" when _isShowCount is set.
        if (_isShowCount && volume <= 0 && !string.IsNullOrEmpty(time))
        {
            latestText = "--";
        }

        return new TradeHistoryRowData(
            new TradeHistoryRowDisplay(
                time,
                "Brush.TextSecondary",
                FormatPrice(latest, priceFormat),
                GetPriceBrush(latest, preClose),
                latestText,
                volumeBrushKey,
                markerIconKey,
                countText,
                "Brush.DataFieldValue",
                string.Empty,
                "Brush.TextSecondary"));
    }

    public override TradeHistoryColumnLayout BuildColumnLayout(
        double availableWidth,
        bool isMultiStockPage,
        TradeHistory.WidgetMode mode)
    {
        // Negative widths clamp to 0. Column 4 starts hidden, and none of the layouts below reveal
        // it.
        var width = Math.Max(0, availableWidth);
        var visibility = new[] { true, true, true, true, false };
        var widths = new double[5];
        // ToArray copies the headers, so the layout never shares the profile's array.
        var headers = _headers.ToArray();

        // Brief mode uses fixed widths whatever the available width.
        if (mode == TradeHistory.WidgetMode.Brief)
        {
            widths[0] = 40; // 时间列
            widths[1] = 45; // 成交列
            widths[2] = 65; // 现量列
            widths[3] = 40; // 笔数列
            return new TradeHistoryColumnLayout(widths, visibility, headers);
        }

        if (!isMultiStockPage)
        {
            var timeTypeface = new Typeface(Themes.Fonts.JALSAVANJinRongTi, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            // The time column is sized to the measured width of "00:00:00" in the time typeface,
            // plus 20.
            var fmtWidth = FormattedTextHelpers.MakeFormattedText("00:00:00", Themes.Brushes["Brush.TextPrimary"], Themes.Fonts[FontKeys.Normal], timeTypeface).Width + 20;
            if (_isShowBidsCount)
            {
                // Example: a width of 300 and a fmtWidth of 70 give columns of 70, 80, 80 and 70.
                var other = Math.Max(0, (width - fmtWidth * 2) / 2);
                widths[0] = fmtWidth;
                widths[1] = other;
                widths[2] = other;
                widths[3] = fmtWidth;
            }
            else if (_isShowCount)
            {
                widths[0] = fmtWidth;
                // 5 is left spare at the right edge.
                widths[1] = Math.Max(0, width - fmtWidth - 5);
                widths[2] = 0;
                widths[3] = 0;
                visibility[2] = false;
                visibility[3] = false;
            }
            else
            {
                // Without the count column, the time column gets 15 more and the other two split
                // the rest.
                var halfWidth = Math.Max(0, (width - fmtWidth - 15) / 2);
                widths[0] = fmtWidth + 15;
                widths[1] = halfWidth;
                widths[2] = halfWidth;
                widths[3] = 0;
                visibility[3] = false;
            }

            return new TradeHistoryColumnLayout(widths, visibility, headers);
        }

        // Every multi-stock branch except the four-column one subtracts multiPadding from its last
        // visible column.
        const double multiPadding = 8;
        if (_isShowCount)
        {
            widths[0] = width * 0.5;
            widths[1] = Math.Max(0, width * 0.5 - multiPadding);
            widths[2] = 0;
            widths[3] = 0;
            visibility[2] = false;
            visibility[3] = false;
        }
        else if (width >= 196)
        {
            if (_isShowBidsCount)
            {
                // Shares of 1.2, 0.8, 1 and 1 quarters, so a width of 200 gives 60, 40, 50 and 50.
                widths[0] = width * 1.2 / 4;
                widths[1] = width * 0.8 / 4;
                widths[2] = width / 4;
                widths[3] = width / 4;
            }
            else
            {
                // Example: a width of 200 gives 80, 53.3 and 66.7 - 8 ≈ 58.7.
                widths[0] = width * 1.2 / 3;
                widths[1] = width * 0.8 / 3;
                widths[2] = Math.Max(0, width / 3 - multiPadding);
                widths[3] = 0;
                visibility[3] = false;
            }
        }
        else if (width >= 176)
        {
            // Example: a width of 180 gives 72, 48 and 60 - 8 = 52.
            widths[0] = width * 1.2 / 3;
            widths[1] = width * 0.8 / 3;
            widths[2] = Math.Max(0, width / 3 - multiPadding);
            widths[3] = 0;
            visibility[3] = false;
        }
        else
        {
            widths[0] = width * 0.5;
            widths[1] = Math.Max(0, width * 0.5 - multiPadding);
            widths[2] = 0;
            widths[3] = 0;
            visibility[2] = false;
            visibility[3] = false;
        }

        return new TradeHistoryColumnLayout(widths, visibility, headers);
    }

    /// <summary>
    /// Fields requested for each trade. NormalizeReply and CreateRow read volclass, latest,
    /// latest_transaction_volume, transaction_count and QZXCCBHL from each item's values.
    /// </summary>
    private readonly IReadOnlyList<QuoteField> _tradeFields = new List<QuoteField>
    {
        QuoteFields.date_time,
        QuoteFields.volclass,
        QuoteFields.latest_transaction_volume,
        QuoteFields.latest,
        QuoteFields.transaction_count,
        QuoteFields.QZXCCBHL
    };

    /// <summary>
    /// The fifth entry is empty to match the hidden column 4.
    /// </summary>
    private readonly IReadOnlyList<string> _headers = new[] { "时间", "成交", "现量", "笔数", string.Empty };
}
