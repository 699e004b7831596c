/*
 * Picks one of eleven fixed detail-page profiles for a security and decides which widgets and
 * saved layouts that profile accepts. For() tests the market and the resolved instrument type in a
 * fixed order, and the first match wins. SupportsWidget compares the current profile against the
 * static instances, and SupportsLayout applies that check to every tab of a layout. StorageKey and
 * CreateLayout give each profile its own storage name and default layout.
 */
using GalvaRia.Business;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Pages;

/// <summary>
/// One application-shell profile for every kind of stock detail page. Page shape and widget
/// membership are product application vocabulary; the actual widget definitions and
/// presentation remain in their domain/product implementations.
/// </summary>
internal sealed record StockDetailProfile(
    string Key,
    bool IncludesTrading,
    bool IncludesDerivativesAnalysis,
    bool IncludesOrderBook = true,
    bool IncludesConstituents = false)
{
    /// <summary>
    /// Records compare by value, so Key is what keeps profiles with identical flags (Securities,
    /// Fund, GoldSpot, and the three index kinds) distinct in the == checks of SupportsWidget.
    /// </summary>
    public static readonly StockDetailProfile Securities = new("securities", false, false);
    public static readonly StockDetailProfile Fund = new("fund", false, false);
    public static readonly StockDetailProfile Derivatives = new("derivatives", true, true);
    public static readonly StockDetailProfile OverseasFutures = new("overseas-futures", false, true);
    public static readonly StockDetailProfile GoldSpot = new("gold-spot", false, false);
    public static readonly StockDetailProfile Forex = new("forex", false, false, IncludesOrderBook: false);
    public static readonly StockDetailProfile IndexFutures = new("index-futures", false, true);
    public static readonly StockDetailProfile Sector = new("sector", false, false, IncludesOrderBook: false, IncludesConstituents: true);
    public static readonly StockDetailProfile Index = new("index", false, false, IncludesOrderBook: false);
    public static readonly StockDetailProfile DomesticIndex = new("domestic-index", false, false, IncludesOrderBook: false);
    public static readonly StockDetailProfile CommodityIndex = new("commodity-index", false, false, IncludesOrderBook: false);

    /// <summary>
    /// Widgets that pass the final rule of SupportsWidget only on profiles with
    /// IncludesDerivativesAnalysis set.
    /// </summary>
    private static readonly HashSet<string> DerivativesAnalysisWidgets = [
        WidgetKeys.OptionTQuote,
        WidgetKeys.PositionAnalysis,
        WidgetKeys.RelatedContractGrid,
        WidgetKeys.OverseasContractGrid,
        WidgetKeys.FuturesProductChains];

    /// <summary>
    /// Order matters because several tests can match one market: sector markets are caught before
    /// the instrument-type lookup, and the index test runs before the fund and gold tests.
    /// </summary>
    public static StockDetailProfile For(GalvaRia.Model.Security security)
    {
        if (security.Market == Markets.JalsavanIndex || security.Market == Markets.JalsavanTreeIndustry)
            return Sector;
        if (security.Market == Markets.CommodityIndex)
            return CommodityIndex;

        // The Boolean result is ignored; the later tests only compare instrumentType against
        // specific strings.
        CapabilityMarketInstrumentTypes.TryResolve(security.Market.ToString(), out var instrumentType);
        if (instrumentType == "index")
            return security.Market.IsOneOf(Markets.ShanghaiIndex, Markets.ShenzhenIndex)
                ? DomesticIndex
                : Index;
        if (security.Market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund))
            return Fund;
        if (security.Market.IsOneOf(Markets.ShangHaiGold, Markets.PreciousMetal))
            return GoldSpot;
        if (instrumentType == "forex")
            return Forex;
        // Checked before the general future tests, so an index-future market never falls through
        // to OverseasFutures or Derivatives.
        if (security.Market == Markets.IndexFuture)
            return IndexFutures;
        // A future on a home market skips this test and reaches the next one, so it becomes
        // Derivatives; only non-home futures get OverseasFutures.
        if (instrumentType == "future" && security.Market.IsNotHomeFutures())
            return OverseasFutures;
        if (instrumentType == "option" || security.Market.IsArbitrageMarket() || instrumentType == "future")
            return Derivatives;
        return Securities;
    }

    /// <summary>
    /// Rules are tried top to bottom and the first one matching the key decides; keys matched by no
    /// earlier rule fall to the derivatives-analysis check at the end.
    /// </summary>
    public bool SupportsWidget(string? widgetKey)
    {
        if (widgetKey == WidgetKeys.StockResearch ||
            widgetKey == WidgetKeys.StockIndustryNews ||
            widgetKey == WidgetKeys.StockRelatedQuotes ||
            widgetKey == "__stock_related_stocks" ||
            widgetKey == WidgetKeys.StockHoldingFunds)
            return this == Securities;

        // On fixed-sidebar pages the header widget is rejected here before any later rule can
        // accept it.
        if (UsesFixedSidebar && widgetKey == WidgetKeys.SecurityHeader)
            return false;
        if (widgetKey == WidgetKeys.TradingHistory)
            return IncludesOrderBook;
        if (widgetKey == WidgetKeys.FundsSummary)
            return this == Securities || this == Sector;
        if (widgetKey == WidgetKeys.InvestmentCalendar || widgetKey == WidgetKeys.MarketEvents)
            return this == DomesticIndex;
        if (widgetKey == WidgetKeys.StockKeyData)
            return this == Securities || this == DomesticIndex;
        if (widgetKey == WidgetKeys.StockFunds ||
            widgetKey == WidgetKeys.StockFinancial ||
            widgetKey == WidgetKeys.StockFinanceOverview ||
            widgetKey == WidgetKeys.StockCharacterOverview ||
            widgetKey == WidgetKeys.StockCharacter ||
            widgetKey == WidgetKeys.StockBidAsk)
            return this == Securities;
        if (widgetKey == WidgetKeys.FuturesMainInvest)
            return IncludesTrading;
        if (widgetKey == WidgetKeys.SectorConstituentGrid)
            return IncludesConstituents || this == DomesticIndex;
        // Securities has IncludesOrderBook set but is still excluded here; it gets StockBidAsk
        // from the earlier rule instead.
        if (widgetKey == WidgetKeys.FuturesBidAskBoard || widgetKey == WidgetKeys.DiyBidAskBoard)
            return IncludesOrderBook && this != Securities;

        // A null key or any key outside DerivativesAnalysisWidgets is accepted; the keys in that
        // set pass only when the profile includes derivatives analysis.
        return IncludesDerivativesAnalysis || widgetKey is null || !DerivativesAnalysisWidgets.Contains(widgetKey);
    }

    /// <summary>
    /// Derivatives, overseas-futures and spot-gold pages keep the page-owned market row inside
    /// the main tab panel; all other pages use the fixed shell sidebar.
    /// </summary>
    public bool UsesFixedSidebar => this != Derivatives && this != OverseasFutures && this != GoldSpot;

    /// <summary>
    /// A layout is supported only when every tab in every container holds a supported widget.
    /// </summary>
    public bool SupportsLayout(DiyLayoutNode layout) =>
        layout.EnumerateContainers().SelectMany(node => node.Tabs).All(tab => SupportsWidget(tab.WidgetKey));

    /// <summary>
    /// Profiles without derivatives analysis get a suffix: Derivatives gives
    /// "market-stock-detail-derivatives", while Fund gives "market-stock-detail-fund-information".
    /// </summary>
    public string StorageKey => "market-stock-detail-" + Key +
        (IncludesDerivativesAnalysis ? string.Empty : "-information");

    /// <summary>
    /// Builds a fresh default layout by passing this profile to
    /// ProductWorkspace.BuildSecurityDetailLayout.
    /// </summary>
    public DiyLayoutNode CreateLayout() => ProductWorkspace.BuildSecurityDetailLayout(this);
}
