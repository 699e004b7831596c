/*
 * Turns futures trade items into display rows of time, price, volume, position change and an
 * open/close label. Position change carries across rows: a missing value reuses the last known
 * one, and that last value is what CaptureState and RestoreState exchange. Reset chooses a compact
 * mode for a set of markets, and that mode hides the last two columns in BuildColumnLayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.TradeHistory;

internal sealed class FuturesTradeHistoryProfile : TradeHistoryProfile
{
    private readonly IReadOnlyList<QuoteField> _tradeFields = new List<QuoteField>
    {
        QuoteFields.date_time,
        QuoteFields.latest,
        QuoteFields.volclass,
        QuoteFields.latest_transaction_volume,
        QuoteFields.position_increase,
    };

    /// <summary>
    /// Five headers that line up with the five visibility flags built in BuildColumnLayout.
    /// </summary>
    private readonly IReadOnlyList<string> _headers = new[] { "时间", "成交", "现手", "增仓", "开平" };

    /// <summary>
    /// NaN means no position value has been seen since Reset; CreateRow fills gaps from this value.
    /// </summary>
    private double _lastPositionIncrease = double.NaN;
    private bool _compactMode;

    public override IReadOnlyList<QuoteField> TradeFields => _tradeFields;
    public override IReadOnlyList<string> Headers => _headers;

    public override void Reset(Security security, IAuthenticationService authService)
    {
        base.Reset(security, authService);
        _compactMode = security.Market == Markets.ForeignFutures ||
                       security.Market == Markets.SpecialFutures ||
                       security.Market.IsHongKongFutures() ||
                       security.Market == Markets.LondonIce ||
                       security.Market.IsArbitrageMarket() ||
                       security.Market.IsCMERealtimeMarket() ||
                       security.Market.IsDiyArbitrageMarket();
        // Cleared so a value from the previous security does not carry into the new one.
        _lastPositionIncrease = double.NaN;
    }

    public override object CaptureState()
    {
        // A boxed double; RestoreState ignores any other type, such as the base placeholder
        // object.
        return _lastPositionIncrease;
    }

    public override void RestoreState(object state)
    {
        if (state is double previousPositionIncrease)
        {
            _lastPositionIncrease = previousPositionIncrease;
        }
    }

    public override TradeHistoryRowData CreateRow(
        TradeHistroyDataItem item,
        StreamingListBase.KeyAction action,
        string priceFormat,
        double preClose)
    {
        item.values.TryGetValue(QuoteFields.latest, out var latest);
        item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volume);
        item.values.TryGetValue(QuoteFields.volclass, out var volclass);
        item.values.TryGetValue(QuoteFields.position_increase, out var positionIncrease);

        var latestValue = latest.ValueAsDouble();
        var volumeValue = volume.ValueAsDouble();
        var currentPosition = positionIncrease.ValueAsDouble();
        // double.MinValue is replaced by the last known value, which may itself be NaN.
        if (currentPosition == double.MinValue)
        {
            currentPosition = _lastPositionIncrease;
        }

        // Only a non-NaN value updates the remembered position.
        if (!double.IsNaN(currentPosition))
        {
            _lastPositionIncrease = currentPosition;
        }

        var volumeClass = volclass.ValueAsInt32();
        var convertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(Security, false, Security);
        // Hour offset between two zones, each side computed as minus the zone divided by 3600,
        // plus 1 when daylight applies. For example, a convert zone of -28800 without daylight
        // gives 8, and a zone of 18000 with daylight gives -4, so the offset is 12.
        var timeOffset = (-convertArg.TimeZoneConvert / 3600 + (convertArg.IsDayLightConvert ? 1 : 0)) -
                         ((-convertArg.TimeZone / 3600) + (convertArg.IsDayLight ? 1 : 0));
        var dateTime = item.date_time.AddHours(timeOffset);

        var time = dateTime.ToString("HH:mm:ss");
        // Volume class 1 maps to the fall brush, 5 to the rise brush, and anything else to the
        // primary text brush.
        var volumeBrushKey = volumeClass switch
        {
            1 => "Brush.DataFall",
            5 => "Brush.DataRise",
            _ => "Brush.TextPrimary",
        };
        // Shows "--" when no position is known; otherwise it shows the value with no decimals.
        var positionText = double.IsNaN(currentPosition) ? "--" : currentPosition.ToString("F0");
        var positionBrushKey = "Brush.TextPrimary";

        // The classifier receives the position even when it is NaN.
        var openClose = FuturesTradeOpenCloseClassifier.Resolve(volumeValue, currentPosition, volumeClass);
        if (!double.IsNaN(currentPosition))
        {
            // A positive value gets "+" and the rise brush, so 12 shows "+12". A negative value
            // keeps its own minus sign and gets the fall brush. Zero shows "+0" with the primary
            // brush.
            if (currentPosition > 0)
            {
                positionText = "+" + positionText;
                positionBrushKey = "Brush.DataRise";
            }
            else if (currentPosition < 0)
            {
                positionBrushKey = "Brush.DataFall";
            }
            else
            {
                positionText = "+0";
            }
        }

        var display = new TradeHistoryRowDisplay(
            time,
            "Brush.TextPrimary",
            FormatPrice(latestValue, priceFormat),
            GetPriceBrush(latestValue, preClose),
            double.IsNaN(volumeValue) ? string.Empty : volumeValue.ToString("F0"),
            volumeBrushKey,
            string.Empty,
            positionText,
            positionBrushKey,
            openClose.Text,
            openClose.BrushKey);

        return new TradeHistoryRowData(display);
    }

    public override TradeHistoryColumnLayout BuildColumnLayout(
        double availableWidth,
        bool isMultiStockPage,
        WidgetMode mode)
    {
        // Time, price and volume always show; compact mode hides the position and open/close
        // columns.
        var columnVisibility = new[] { true, true, true, !_compactMode, !_compactMode };
        var requestedHeaders = _headers.ToArray();
        return TradeHistoryColumnLayout.CreateDesigned(
            availableWidth,
            columnVisibility,
            requestedHeaders);
    }
}
