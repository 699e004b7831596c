using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 工具箱组件预览工厂，将组件 Key 映射到 widget Key 后委托通用渲染器。
/// </summary>
public static class ToolboxWidgetPreviewFactory
{
    /// <summary>
    /// Several widget keys deliberately share one preview kind. The initializer uses indexer
    /// assignment, so a repeated key silently overwrites the earlier entry instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WidgetPreviewKind> KindByWidgetKey =
        new Dictionary<string, WidgetPreviewKind>
        {
            [WidgetKeys.ComboChart] = WidgetPreviewKind.KLineChart,
            [WidgetKeys.FuturesF10] = WidgetPreviewKind.FuturesF10,
            [WidgetKeys.FuturesBidAskBoard] = WidgetPreviewKind.BidAskBoard,
            [WidgetKeys.TradingHistory] = WidgetPreviewKind.TradeList,
            [WidgetKeys.BigOrderWindow] = WidgetPreviewKind.BigOrder,
            [WidgetKeys.PriceVolumeDistribution] = WidgetPreviewKind.PriceVolumeDistribution,
            [WidgetKeys.PriceVolumeStatistics] = WidgetPreviewKind.PriceVolumeStatistics,
            [WidgetKeys.SecurityPaintGridAgent] = WidgetPreviewKind.SecurityGrid,
            [WidgetKeys.SecurityHeader] = WidgetPreviewKind.StockInfo,
            [WidgetKeys.News] = WidgetPreviewKind.MarketEvents,
            [WidgetKeys.RelatedContractGrid] = WidgetPreviewKind.RelatedContractGrid,
            [WidgetKeys.FuturesProductChains] = WidgetPreviewKind.FuturesProductChains,
            [WidgetKeys.Community] = WidgetPreviewKind.Community,
            [WidgetKeys.Basis] = WidgetPreviewKind.Basis,
            [WidgetKeys.QuoteRangeList] = WidgetPreviewKind.QuoteRangeList,
            [WidgetKeys.OptionBuyProfitChart] = WidgetPreviewKind.OptionBuyProfitChart,
            [WidgetKeys.OptionTQuote] = WidgetPreviewKind.OptionTQuote,
            [WidgetKeys.OptionTargetTrendChart] = WidgetPreviewKind.OptionTargetTrendChart,
            [WidgetKeys.OptionAnalysis] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.OptionScan] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.PositionAnalysis] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.SectorHeatmap] = WidgetPreviewKind.SectorHeatmap,
            [WidgetKeys.StockBidAsk] = WidgetPreviewKind.BidAskBoard,
            [WidgetKeys.StockKeyData] = WidgetPreviewKind.StockInfo,
            [WidgetKeys.FundsSummary] = WidgetPreviewKind.PriceVolumeStatistics,
            [WidgetKeys.SectorConstituentGrid] = WidgetPreviewKind.StockInfo,
            [WidgetKeys.InvestmentCalendar] = WidgetPreviewKind.StockInfo,
            [WidgetKeys.MarketEvents] = WidgetPreviewKind.StockInfo,
            [WidgetKeys.StockFunds] = WidgetPreviewKind.PriceVolumeStatistics,
            [WidgetKeys.StockFinancial] = WidgetPreviewKind.KLineChart,
            [WidgetKeys.StockFinanceOverview] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.StockCharacterOverview] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.StockCharacter] = WidgetPreviewKind.LiquidityTrap,
            [WidgetKeys.FuturesMainInvest] = WidgetPreviewKind.MainInvest,
            [TradeWidgetKeys.AccountOverview] = WidgetPreviewKind.AccountOverview,
            [TradeWidgetKeys.AssetControl] = WidgetPreviewKind.AssetControl,
            [TradeWidgetKeys.ContractControl] = WidgetPreviewKind.LiquidityTrap,
            [WidgetKeys.FuturePosition] = WidgetPreviewKind.FuturePosition,
            [WidgetKeys.FuturesOrderList] = WidgetPreviewKind.OrderList,
            [WidgetKeys.FuturesTransaction] = WidgetPreviewKind.FuturesTransaction,
            [WidgetKeys.PositionProfit] = WidgetPreviewKind.OptionBuyProfitChart,
        };

    /// <summary>
    /// The isDisabled flag is passed to the renderer unchanged. The key is not checked against
    /// Catalog, so any string yields a preview.
    /// </summary>
    public static Control Build(string widgetKey, bool isDisabled) =>
        WidgetPreviewRenderer.Build(ResolveKind(widgetKey), isDisabled);

    /// <summary>
    /// An unknown key falls back to the StockInfo preview. Matching uses the default ordinal,
    /// case-sensitive string comparison. A null key throws ArgumentNullException from TryGetValue.
    /// </summary>
    private static WidgetPreviewKind ResolveKind(string widgetKey) =>
        KindByWidgetKey.TryGetValue(widgetKey, out var kind)
            ? kind
            : WidgetPreviewKind.StockInfo;

    /// <summary>
    /// This is a snapshot taken once, when the type is first used. Items added to ToolboxItems
    /// afterwards do not appear here. Catalog entries are not required to have a KindByWidgetKey
    /// mapping.
    /// </summary>
    public static IReadOnlyList<(string Key, string Name)> Catalog { get; } =
        WidgetCapabilityCatalog.ToolboxItems
            .Select(item => (item.WidgetKey, item.DisplayName))
            .ToArray();
}
