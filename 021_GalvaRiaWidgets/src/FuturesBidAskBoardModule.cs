/*
 * Creates the shared bid/ask board widget for the generic futures key, either with defaults or
 * from a JSON config that picks stacked presentation and a list of single-level markets.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Util;

namespace GalvaRia.Widgets;

/// <summary>
/// 通用买卖盘模块，使用 <see cref="WidgetKeys.FuturesBidAskBoard"/> 标识。
/// 参见 <see cref="DiyBidAskBoardModule"/> 说明。
/// </summary>
public sealed class FuturesBidAskBoardModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesBidAskBoard;

    public override Widget CreateWidget() => new FuturesBidAskBoardWidget();

    /// <summary>
    /// 按配置创建；configJson 形状为
    /// {"presentation":"Stacked",...,"singleLevelMarkets":["市场Key",...]}，空数组或缺省时不设置 SingleLevelMarkets。
    /// </summary>
    public override Widget CreateWidget(string widgetConfigJson)
    {
        // A null, empty or whitespace config skips deserialization and returns the default widget.
        if (string.IsNullOrWhiteSpace(widgetConfigJson))
            return CreateWidget();

        var config = JsonHelper.DeserializeObjectByString<BidAskBoardConfig>(widgetConfigJson);
        // A null config gives a null Presentation, so the widget is not stacked; the match is
        // case-sensitive, so "stacked" is also not stacked.
        var widget = new FuturesBidAskBoardWidget(config?.Presentation == "Stacked");

        var marketKeys = config?.SingleLevelMarkets;
        // Only a non-empty array is copied into a new collection, so null or [] leaves the
        // widget's own default.
        if (marketKeys is { Length: > 0 })
            widget.SingleLevelMarkets = [.. marketKeys];

        return widget;
    }

    /// <summary>
    /// 组件配置 JSON 的形状。
    /// presentation：为 Stacked 时使用概览模式；
    /// singleLevelMarkets：指定的市场 Key 列表。
    /// </summary>
    private sealed class BidAskBoardConfig
    {
        public string? Presentation { get; set; }

        [JsonPropertyName("singleLevelMarkets")]
        public string[]? SingleLevelMarkets { get; set; }
    }
}
