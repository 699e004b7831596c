/*
 * Supplies the stock-specific trade-history behaviour: which quote fields to request, how replies
 * are merged into a sorted cache, how each cached trade becomes a display row, and how columns are
 * laid out. Reset must run before replies arrive, because it clears the cache and fixes the two
 * display modes from the market and the user's Level-2 permission. NormalizeReply stores every
 * reply row in _records, keyed and ordered by StockTradeKey, and returns only the visible rows
 * whose display may have changed. CreateRow reads that same cache through GetBidCount, so a row's
 * bid count depends on the rows stored before it.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Widgets.TradeHistory;

namespace GalvaRia.Widgets;

internal sealed class StockTradeHistoryProfile : TradeHistoryProfile
{
    /// <summary>
    /// Requested for non-index markets; the last two fields supply StockTradeKey's counter and
    /// marker, which GetBidCount takes differences of.
    /// </summary>
    private readonly IReadOnlyList<QuoteField> _tradeFields = new List<QuoteField>
    {
        QuoteFields.date_time,
        QuoteFields.volclass,
        QuoteFields.latest_transaction_volume,
        QuoteFields.latest,
        QuoteFields.transaction_count,
        QuoteFields.QZXCCBHL,
    };

    private readonly IReadOnlyList<string> _headers =
    [
        "时间",
        "成交",
        "现量",
        "笔数",
        string.Empty,
    ];

    /// <summary>
    /// Every row received since the last reset or full refresh, ordered by StockTradeKey.CompareTo
    /// (time first); a row with an equal key overwrites the earlier entry.
    /// </summary>
    private readonly SortedList<StockTradeKey, TradeHistroyDataItem> _records = new();
    /// <summary>
    /// Keys of rows the list actually shows; cached rows outside this set only serve as
    /// predecessors for bid-count deltas.
    /// </summary>
    private readonly HashSet<StockTradeKey> _visibleRecords = [];

    private bool _isShowBidsCount;
    private bool _isShowCount;

    /// <summary>
    /// Index markets request only time and latest, matching the two-column index layout.
    /// </summary>
    public override IReadOnlyList<QuoteField> TradeFields =>
        Security.Market.IsIndexMarket()
            ? _indexFields
            : _tradeFields;

    public override IReadOnlyList<string> Headers => _headers;

    public override void Reset(
        Security security,
        IAuthenticationService authService)
    {
        // Base reset runs first so Security is current before the market checks below.
        base.Reset(security, authService);

        // 清空历史记录
        _records.Clear();

        // 清空可见记录
        _visibleRecords.Clear();

        // 绑定买笔数模式
        if (authService.UserPermission.IsLevel2)
        {
            // With Level-2 permission, bid counts show for all Shanghai/Shenzhen A shares, funds,
            // B shares and bonds; without it, only the narrower fixed list in the else branch
            // qualifies.
            _isShowBidsCount =
                security.Market.IsOneOfShanghaiShenzhenStockA() ||
                security.Market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund) ||
                security.Market.IsOneOfStockB() ||
                security.Market.IsOneofBonds();
        }
        else
        {
            _isShowBidsCount =
                security.Market.IsOneOf(
                    Markets.ShenzhenStockA,
                    Markets.ShanghaiFund,
                    Markets.ShenzhenFund,
                    Markets.ShanghaiBond,
                    Markets.ShenzhenBond,
                    Markets.ShanghaiStockB,
                    Markets.ShenzhenStockB,
                    Markets.ShanghaiCDR);
        }

        // 绑定笔数模式
        _isShowCount =
            security.Market.IsOneOf(
                Markets.BasicForeignExchange,
                Markets.ReverseForeignExchange,
                Markets.CrossForeignExchange,
                Markets.PreciousMetal) ||
            security.Market.IsNeedReveal();
    }

    public override IEnumerable<TradeHistroyDataItem> NormalizeReply(
        IHistoryTradeReplyData reply,
        StreamingListBase.KeyAction action,
        int requestCount)
    {
        // 主动刷新时全量替换缓存
        if (action == StreamingListBase.KeyAction.None)
        {
            // 清空历史记录
            _records.Clear();

            // 清空可见记录
            _visibleRecords.Clear();
        }

        // Copied into a list so the count can be compared with requestCount and the rows
        // enumerated several times.
        var replyRows = new List<TradeHistroyDataItem>(reply.data);
        var insertRows = replyRows.AsEnumerable();
        // A full refresh that returns more rows than requested drops the first row from the
        // visible set; e.g. 51 rows for a request of 50 mark rows 2 to 51.
        if (action == StreamingListBase.KeyAction.None && replyRows.Count > requestCount)
        {
            insertRows = insertRows.Skip(1);
        }

        // Scrolling up: a full reply drops its first row, and the last row is always dropped, so
        // 50 rows for a request of 50 mark rows 2 to 49 visible.
        if (action == StreamingListBase.KeyAction.KeyUp || action == StreamingListBase.KeyAction.PageUp)
        {
            if (replyRows.Count >= requestCount)
            {
                insertRows = insertRows.Skip(1);
            }

            insertRows = insertRows.SkipLast(1);
        }

        var refreshRows = new HashSet<StockTradeKey>();
        foreach (var row in insertRows)
        {
            var rowKey = StockTradeKey.From(row);
            _visibleRecords.Add(rowKey);
            refreshRows.Add(rowKey);
        }

        // All reply rows, visible or not, go into the cache, each with its own copy of the values
        // dictionary, so dropped rows still act as bid-count predecessors.
        foreach (var row in replyRows)
        {
            _records[StockTradeKey.From(row)] = new TradeHistroyDataItem
            {
                date_time = row.date_time,
                values = new Dictionary<QuoteField, FieldValue>(row.values),
            };
        }

        foreach (var row in replyRows)
        {
            var rowKey = StockTradeKey.From(row);
            var index = _records.IndexOfKey(rowKey);

            // GetBidCount looks backwards, so a newly stored row can change the following row's
            // delta; that neighbour is re-emitted.
            var nextIndex = index + 1;
            if (nextIndex < _records.Count)
            {
                refreshRows.Add(_records.Keys[nextIndex]);
            }

            // 当前行是 LEVEL2 时, 刷新同日下一条 LEVEL2 成交的买笔数.
            if (!rowKey.IsLevel2)
                continue;

            // A Level-2 row takes its delta from the previous Level-2 row on the same date,
            // skipping other rows, so the next such row may lie several entries ahead.
            for (var i = index + 1; i < _records.Count; i++)
            {
                if (_records.Keys[i].Time.Date != rowKey.Time.Date)
                    break;

                if (!_records.Keys[i].IsLevel2)
                    continue;

                refreshRows.Add(_records.Keys[i]);
                break;
            }
        }

        // Only visible keys are returned, in ascending key order, as the cached items rather than
        // the reply rows.
        return refreshRows.Where(_visibleRecords.Contains)
            .Order()
            .Select(key => _records[key])
            .ToArray();
    }

    /// <summary>
    /// Walks back to the nearest usable same-date predecessor: any row for a non-Level-2 trade,
    /// comparing Counter, or only Level-2 rows for a Level-2 trade, comparing Marker. Example:
    /// Counter 120 after 115 gives "5". A missing or decreasing value, a date change, no
    /// predecessor, or an item not in the cache (IndexOfKey gives -1) yields an empty string.
    /// </summary>
    private string GetBidCount(TradeHistroyDataItem item)
    {
        var key = StockTradeKey.From(item);
        var index = _records.IndexOfKey(key);
        for (var i = index - 1; i >= 0; i--)
        {
            var previous = _records.Keys[i];
            if (previous.Time.Date != key.Time.Date)
                return string.Empty;

            if (!key.IsLevel2 || previous.IsLevel2)
            {
                var current = key.IsLevel2 ? key.Marker : key.Counter;
                var before = key.IsLevel2 ? previous.Marker : previous.Counter;
                if (current is null || before is null || current.Value < before.Value)
                    return string.Empty;
                return (current.Value - before.Value).ToString();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 将行情原始成交字段转换为内部稳定展示模型.
    /// </summary>
    public override TradeHistoryRowData CreateRow(
        TradeHistroyDataItem item,
        StreamingListBase.KeyAction action,
        string priceFormat,
        double preClose)
    {
        item.values.TryGetValue(QuoteFields.latest, out var latestField);
        item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volumeField);
        item.values.TryGetValue(QuoteFields.volclass, out var volClass);

        var latest = latestField.ValueAsDouble();
        var volume = volumeField.ValueAsDouble();
        var volClassValue = volClass.ValueAsInt32();

        // 当前行情买笔数.
        var deltaBidCount = GetBidCount(item);

        // 成交时间偏移换算.
        var arg = TradeTimeConvertArgFactory.GetTimeConvertArg(Security, false, Security);
        // Offsets are hours from second-based fields plus one for daylight time; e.g. a server
        // offset of 8 and a stock offset of -4 shift the displayed time by 12 hours.
        var serverTimeZone = -arg.TimeZoneConvert / 3600 + (arg.IsDayLightConvert ? 1 : 0);
        var stockTimeZone = -arg.TimeZone / 3600 + (arg.IsDayLight ? 1 : 0);
        var toUtcDiff = serverTimeZone - stockTimeZone;
        // A 1970 timestamp renders as an empty time, which also exempts the row from the
        // count-mode dash below.
        var dateTime = item.date_time.Year == 1970
            ? string.Empty
            : item.date_time.AddHours(toUtcDiff).ToString("HH:mm:ss");

        // Non-finite or negative volumes show "--" and count as zero in the later checks.
        var isVolumeValid = double.IsFinite(volume) && volume >= 0.0d;

        var displayValue = isVolumeValid
            ? Math.Truncate(volume)
            : 0.0d;

        var volumeText = "--";
        if (isVolumeValid)
        {
            if (Security.Market.IsOneOfHongkong()
                || Security.Market.IsOneOfUsa()
                || Security.Market == Markets.UKQBYG
                || Security.Market.IsOneOf(Markets.USKM, Markets.USKG, Markets.UZKM))
            {
                // E.g. 9999 shows "9999", while 12345 shows "12K" because thousands are truncated.
                volumeText = displayValue < 10000.0d
                    ? displayValue.ToString("F0")
                    : Math.Truncate(displayValue / 1000).ToString("F0") + "K";
            }
            else if (Security.Market.IsFutureOrSpot())
            {
                volumeText = displayValue.ToString("F0");
            }
            else
            {
                volumeText = FieldTextConverter.GetVolumeText(
                    displayValue,
                    Security.Market.Info().ShareCountPerUnit);
            }
        }

        // Volume-class codes 1 and 17 colour the volume as falling and 5, 16 and 21 as rising; the
        // icon switch uses the same codes, adds 0 for the unchanged icon, and gives any other code
        // no icon.
        var deltaVolBrush = volClassValue switch
        {
            1 => "Brush.DataFall",
            5 => "Brush.DataRise",
            17 => "Brush.DataFall",
            16 => "Brush.DataRise",
            21 => "Brush.DataRise",
            _ => "Brush.TextPrimary"
        };
        var deltaIconKey = volClassValue switch
        {
            1 => IconKeys.TradeFall,
            5 => IconKeys.TradeRise,
            17 => IconKeys.TradeFall,
            16 => IconKeys.TradeRise,
            21 => IconKeys.TradeRise,
            0 => IconKeys.TradeUnchanged,
            _ => string.Empty
        };

        // In count mode a zero volume on a timed row shows "--" even when the volume itself was
        // valid.
        if (_isShowCount && displayValue <= 0.0d && !string.IsNullOrEmpty(dateTime))
            volumeText = "--";

        return new TradeHistoryRowData(new TradeHistoryRowDisplay(
            dateTime,
            "Brush.TextPrimary",
            FormatPrice(latest, priceFormat),
            GetPriceBrush(latest, preClose),
            volumeText,
            deltaVolBrush,
            deltaIconKey,
            deltaBidCount,
            "Brush.DataFieldValue",
            string.Empty,
            "Brush.TextSecondary"));
    }

    /// <summary>
    /// 构建股票成交表的列布局.
    /// </summary>
    public override TradeHistoryColumnLayout BuildColumnLayout(double availableWidth, bool isMultiStockPage, WidgetMode mode)
    {
        // Index markets show only time and price, with their own header texts.
        if (Security.Market.IsIndexMarket())
        {
            var indexVisibility = new[] { true, true, false, false, false };
            return TradeHistoryColumnLayout.CreateDesigned(
                availableWidth,
                indexVisibility,
                ["时间", "点位", string.Empty, string.Empty, string.Empty]);
        }

        var showBidsCount = _isShowBidsCount;
        var showCount = _isShowCount;
        var isEquityStockPage = Security.Market.IsEquityStockMarket();

        // Columns 2 and 3 always show on equity stock pages; otherwise column 2 hides in count
        // mode, and column 3 needs bid-count mode without count mode. The fifth column never shows
        // here.
        var visibility = new[] { true, true, isEquityStockPage || !showCount, isEquityStockPage || (!showCount && showBidsCount), false };

        return TradeHistoryColumnLayout.CreateDesigned(
            availableWidth,
            visibility,
            _headers.ToArray());
    }

    private static readonly IReadOnlyList<QuoteField> _indexFields =
    [
        QuoteFields.date_time,
        QuoteFields.latest,
    ];

}
