/*
 * Turns a toolbox widget key into a preview control. The key is looked up in a fixed table of
 * preview kinds, and the result is passed to WidgetPreviewRenderer together with the disabled
 * flag. Many widgets share a kind: OptionAnalysis, OptionScan, PositionAnalysis,
 * StockFinanceOverview and StockCharacterOverview all render the OptionAnalysis preview. Catalog
 * separately exposes the toolbox's key and display-name pairs for listing.
 */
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
    /// The table is built with indexer assignments, so if two key constants hold the same string,
    /// the later entry silently replaces the earlier one instead of throwing. Any key missing here,
    /// including a toolbox item that is not listed, takes the fallback in ResolveKind rather than
    /// failing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WidgetPreviewKind> KindByWidgetKey =
        new Dictionary<string, WidgetPreviewKind>
        {
            [WidgetKeys.ComboChart] = WidgetPreviewKind.Chart,
            [WidgetKeys.FuturesF10] = WidgetPreviewKind.F10,
            [WidgetKeys.FuturesBidAskBoard] = WidgetPreviewKind.BidAsk,
            [WidgetKeys.TradingHistory] = WidgetPreviewKind.TradeHistory,
            [WidgetKeys.BigOrderWindow] = WidgetPreviewKind.BigOrder,
            [WidgetKeys.PriceVolumeDistribution] = WidgetPreviewKind.PvDist,
            [WidgetKeys.PriceVolumeStatistics] = WidgetPreviewKind.TradeStats,
            [WidgetKeys.SecurityPaintGridAgent] = WidgetPreviewKind.Grid,
            [WidgetKeys.SecurityHeader] = WidgetPreviewKind.WatchQuote,
            [WidgetKeys.News] = WidgetPreviewKind.News,
            [WidgetKeys.RelatedContractGrid] = WidgetPreviewKind.RelatedContract,
            [WidgetKeys.FuturesProductChains] = WidgetPreviewKind.ProductChains,
            [WidgetKeys.Community] = WidgetPreviewKind.Community,
            [WidgetKeys.Basis] = WidgetPreviewKind.Basis,
            [WidgetKeys.QuoteRangeList] = WidgetPreviewKind.QuoteList,
            [WidgetKeys.OptionBuyProfitChart] = WidgetPreviewKind.ProfitChart,
            [WidgetKeys.OptionTQuote] = WidgetPreviewKind.TQuote,
            [WidgetKeys.OptionTargetTrendChart] = WidgetPreviewKind.Candles,
            [WidgetKeys.OptionAnalysis] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.OptionScan] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.PositionAnalysis] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.SectorHeatmap] = WidgetPreviewKind.Heatmap,
            [WidgetKeys.StockBidAsk] = WidgetPreviewKind.BidAsk,
            [WidgetKeys.StockKeyData] = WidgetPreviewKind.WatchQuote,
            [WidgetKeys.FundsSummary] = WidgetPreviewKind.TradeStats,
            [WidgetKeys.SectorConstituentGrid] = WidgetPreviewKind.WatchQuote,
            [WidgetKeys.InvestmentCalendar] = WidgetPreviewKind.WatchQuote,
            [WidgetKeys.MarketEvents] = WidgetPreviewKind.WatchQuote,
            [WidgetKeys.StockFunds] = WidgetPreviewKind.TradeStats,
            [WidgetKeys.StockFinancial] = WidgetPreviewKind.Chart,
            [WidgetKeys.StockFinanceOverview] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.StockCharacterOverview] = WidgetPreviewKind.OptionAnalysis,
            [WidgetKeys.StockCharacter] = WidgetPreviewKind.Contract,
            [WidgetKeys.FuturesMainInvest] = WidgetPreviewKind.OrderEntry,
            [TradeWidgetKeys.AccountOverview] = WidgetPreviewKind.Account,
            [TradeWidgetKeys.AssetControl] = WidgetPreviewKind.Funds,
            [TradeWidgetKeys.ContractControl] = WidgetPreviewKind.Contract,
            [WidgetKeys.FuturePosition] = WidgetPreviewKind.Position,
            [WidgetKeys.FuturesOrderList] = WidgetPreviewKind.OrderList,
            [WidgetKeys.FuturesTransaction] = WidgetPreviewKind.Deals,
            [WidgetKeys.PositionProfit] = WidgetPreviewKind.ProfitChart,
        };

    /// <summary>
    /// Each call resolves the kind afresh and passes it straight to the renderer with no caching
    /// here. For example, Build(WidgetKeys.StockBidAsk, true) renders the BidAsk kind disabled,
    /// which is the same preview as FuturesBidAskBoard.
    /// </summary>
    public static Control Build(string widgetKey, bool isDisabled) =>
        WidgetPreviewRenderer.Build(ResolveKind(widgetKey), isDisabled);

    /// <summary>
    /// An unknown key falls back to the WatchQuote (stock info) preview. Matching uses the default ordinal,
    /// case-sensitive string comparison. A null key throws ArgumentNullException from TryGetValue.
    /// </summary>
    private static WidgetPreviewKind ResolveKind(string widgetKey) =>
        KindByWidgetKey.TryGetValue(widgetKey, out var kind)
            ? kind
            : WidgetPreviewKind.WatchQuote;

    /// <summary>
    /// Evaluated once, when the type initialises. ToArray copies the key and name pairs into an
    /// array, so later changes to ToolboxItems are not reflected here. The tuple element names Key
    /// and Name come from the declared property type, not from the projected member names WidgetKey
    /// and DisplayName.
    /// </summary>
    public static IReadOnlyList<(string Key, string Name)> Catalog { get; } =
        WidgetCapabilityCatalog.ToolboxItems
            .Select(item => (item.WidgetKey, item.DisplayName))
            .ToArray();
}
