/*
 * Builds the market page: a row of primary category tabs above one content host, which swaps
 * between two docked layout pages. One page is for the options category and the other is shared by
 * every other category. Each page holds a pinned panel whose tabs are the secondary categories;
 * every tab carries a serialized primary/secondary pair that is turned back into a grid, a
 * panorama or an options widget when it is shown. Grid panels load rows from a block request or a
 * locally built security list, and may add a product bar that loads or scrolls to a product. The
 * active primary is saved per user on detach and read back at construction, and selections in any
 * panel are forwarded to the active page's link group.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Arbitrage;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.Options;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Business.ServiceManager;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Infrastructure;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using DataBlocks = GalvaRia.ServiceBase.MarketData.Blocks;
using DataMarkets = GalvaRia.ServiceBase.MarketData.Markets;
using GalvaRia.Model;
using GalvaRia.Product.DiyPage;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using BusinessWidgetKeys = GalvaRia.Business.WidgetKeys;
using WidgetModel = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Product.Pages;

internal sealed partial class MarketPage : UserControl
{
    /// <summary>
    /// Primary category keys. The same strings are the tab labels, the value stored in the per-user
    /// state file and the primary half of each panel descriptor, so changing one changes what saved
    /// state and saved layouts resolve to.
    /// </summary>
    private const string PrimaryFutures = "期货";
    private const string PrimaryOptions = "期权";
    private const string PrimaryArbitrage = "套利";
    private const string PrimaryForex = "外汇";
    private const string PrimaryGold = "黄金";
    private const string PrimaryOverseas = "外盘";
    private const string PrimaryStocks = "股票";
    private const string PrimaryGlobal = "环球";
    /// <summary>
    /// Upper bound in pixels for each primary tab; ResolveMarketPrimaryTabWidth never returns more
    /// than this.
    /// </summary>
    private const double MarketPrimaryTabMaxWidth = 120d;
    /// <summary>
    /// Theme metric keys for the header border padding and stack spacing, applied in
    /// BuildMarketHeader.
    /// </summary>
    private static readonly string MarketNavigationHorizontalInsetMetric = ComponentMetricKeys.PaddingXs;
    private static readonly string MarketNavigationTopPaddingMetric = ComponentMetricKeys.PaddingMd;
    private static readonly string MarketNavigationBottomPaddingMetric = ComponentMetricKeys.PaddingNone;
    private static readonly string MarketNavigationStackSpacingMetric = ComponentMetricKeys.GapXs;
    /// <summary>
    /// Badge text set on secondary tabs for which ShouldShowDelayBadge is true, both when tabs are
    /// built and when a saved layout is checked.
    /// </summary>
    private const string DelayBadgeText = "延时";
    /// <summary>
    /// Secondary category keys; they are tab titles and the SecondaryKey of each panel descriptor,
    /// and NormalizeMarketSecondaryKey returns them unchanged.
    /// </summary>
    private const string SecondaryCommodityIndex = "商品指数";
    private const string SecondaryVolatilityIndex = "波动率指数";
    private const string SecondaryIndustryClass = "行业分类";
    private const string SecondaryCffex = "中金所";
    private const string SecondaryShfe = "上期所";
    private const string SecondaryDce = "大商所";
    private const string SecondaryDceAvgPrice = "大商所月均价";
    private const string SecondaryCzce = "郑商所";
    private const string SecondaryIne = "上能源";
    private const string SecondaryGfex = "广期所";
    private const string SecondaryMainContract = "主力合约";
    private const string SecondaryFuturesNight = "期货夜盘";
    /// <summary>
    /// Third-level labels used inside HardcodedTertiary, where each one picks the data block for a
    /// product bar entry.
    /// </summary>
    private const string TertiaryIndexFutures = "股指期货";
    private const string TertiaryCountryFutures = "国债期货";
    private const string TertiaryAllMainContract = "全部期货主力";
    private const string TertiaryNightMainContract = "夜盘主力合约";
    private const string TertiaryShfeNight = "上期所夜盘";
    private const string TertiaryDceNight = "大商所夜盘";
    private const string TertiaryCzceNight = "郑商所夜盘";
    private const string SecondaryOptionsOverview = "期权总览";
    private const string SecondaryOptionsQuote = "期权行情";
    private const string SecondaryOptionsAnalysis = "期权分析";
    private const string SecondaryFuturesPanorama = "期货全景";
    /// <summary>
    /// SecondaryGlobalPanorama holds the same text as PrimaryGlobal, which lets
    /// CreateDockedMarketPanelControl compare the secondary key against PrimaryGlobal.
    /// </summary>
    private const string SecondaryGlobalPanorama = "环球";
    private const string SecondaryOptionsRank = "期权排名";
    private const string SecondaryOptionsWatch = "期权异动";
    private const string SecondaryTemporaryOption = "临期期权";
    private const string SecondaryOptionScan = "期权扫描";
    /// <summary>
    /// Share of the width given to the left secondary panel in both default layouts; the chart
    /// column gets the remaining 0.26.
    /// </summary>
    private const double MarketLeftColumnRatio = 0.74d;
    private const string SecondarySse = "上交所";
    private const string SecondarySzse = "深交所";
    private const string SecondaryCzceArbitrage = "郑商套利";
    private const string SecondaryDceArbitrage = "大商套利";
    private const string SecondaryGfexArbitrage = "广期套利";
    private const string SecondaryShfeArbitrage = "上期套利";
    private const string SecondaryIneArbitrage = "上能套利";
    private const string SecondaryDiyArbitrage = "自定义套利";
    private const string SecondaryForexBasic = "基本汇率";
    private const string SecondaryForexOverview = "概览";
    private const string SecondaryForexCross = "交叉汇率";
    private const string SecondaryForexReverse = "反向汇率";
    private const string SecondarySge = "上金所";
    private const string SecondaryLondonGold = "伦敦金";
    private const string SecondaryOverseasContinuous = "外盘期货连续";
    private const string SecondaryOverseasCme = "芝加哥CME";
    private const string SecondaryOverseasNymex = "纽约NYMEX";
    private const string SecondaryOverseasComex = "纽约COMEX";
    private const string SecondaryOverseasCbot = "芝加哥CBOT";
    private const string SecondaryOverseasNyIce = "纽约ICE";
    private const string SecondaryOverseasLondonIce = "伦敦ICE";
    private const string SecondaryOverseasLme = "伦敦有色";
    private const string SecondaryOverseasHkex = "香港HKEX";
    /// <summary>
    /// Labels of the product bar under the overseas secondary listed in HardcodedTertiary; each
    /// label selects its own block.
    /// </summary>
    private const string OverseasHkexIndex = "指数期货";
    private const string OverseasHkexStock = "股票期货";
    private const string OverseasHkexCommodity = "商品期货";
    private const string OverseasHkexExchange = "汇率期货";
    private const string SecondaryOverseasSgx = "新加坡SGX";
    private const string SecondaryOverseasBmd = "马来西亚BMD";

    /// <summary>
    /// Fixed third-level product lists per (primary, secondary) pair, always looked up with
    /// normalized keys. Each entry pairs a bar label with the block to request. A label mapped to
    /// DataBlocks.local_securities is not requested as a block but loaded as a local list by
    /// LoadHardcodedLocalTertiaryAsync. A pair found here always shows its product bar and lets
    /// LocateProductAsync load the grid itself. The const labels declared further down can be used
    /// here because constants do not depend on field initialization order.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string PrimaryKey, string SecondaryKey), IReadOnlyList<(string Label, Block Block)>> HardcodedTertiary =
        new Dictionary<(string PrimaryKey, string SecondaryKey), IReadOnlyList<(string Label, Block Block)>>
        {
            // Both main-contract labels map to local_securities and are told apart by label in
            // LoadHardcodedLocalTertiaryAsync. The night main-contract label is repeated as the
            // first entry of the night list, so that secondary opens on it. In the two stock lists
            // the first label repeats the secondary's own text.
            [(PrimaryOverseas, SecondaryOverseasHkex)] = new List<(string Label, Block Block)>
            {
                (OverseasHkexIndex, DataBlocks.HongKongFuturesIndex),
                (OverseasHkexStock, DataBlocks.HongKongFuturesStock),
                (OverseasHkexCommodity, DataBlocks.HongKongCommodity),
                (OverseasHkexExchange, DataBlocks.HongKongExchange)
            },
            [(PrimaryFutures, SecondaryCffex)] = new List<(string Label, Block Block)>
            {
                (TertiaryIndexFutures, DataBlocks.index_futures),
                (TertiaryCountryFutures, DataBlocks.country_futures)
            },
            [(PrimaryFutures, SecondaryMainContract)] = new List<(string Label, Block Block)>
            {
                (TertiaryAllMainContract, DataBlocks.local_securities),
                (TertiaryNightMainContract, DataBlocks.local_securities)
            },
            [(PrimaryFutures, SecondaryFuturesNight)] = new List<(string Label, Block Block)>
            {
                (TertiaryNightMainContract, DataBlocks.local_securities),
                (TertiaryShfeNight, DataBlocks.shang_night),
                (TertiaryDceNight, DataBlocks.da_shang_night),
                (TertiaryCzceNight, DataBlocks.zheng_shang_night)
            },
            [(PrimaryStocks, SecondaryHsIndex)] = new List<(string Label, Block Block)>
            {
                (SecondaryHsIndex, DataBlocks.sh_sz_index),
                (TertiaryShanghaiSeriesIndex, DataBlocks.shxl_index),
                (TertiaryCsiSeriesIndex, DataBlocks.zzxl_index),
                (TertiaryShenzhenSeriesIndex, DataBlocks.szxl_index)
            },
            [(PrimaryStocks, SecondaryHsAShare)] = new List<(string Label, Block Block)>
            {
                (SecondaryHsAShare, DataBlocks.sh_sz_a),
                (TertiaryShanghaiAShare, DataBlocks.sh_a),
                (TertiaryShenzhenAShare, DataBlocks.sz_a),
                (TertiaryChiNext, DataBlocks.cyb),
                (TertiaryRiskWarning, DataBlocks.sh_t),
                (TertiaryDelisting, DataBlocks.sz_t)
            }
        };

    /// <summary>
    /// Stock secondary and third-level labels; several of them hold equal text, and the dictionary
    /// above uses the secondary constants as the first labels.
    /// </summary>
    private const string SecondaryHsIndex = "沪深指数";
    private const string SecondaryHsAShare = "沪深A股";
    private const string TertiaryHsIndex = "沪深指数";
    private const string TertiaryShanghaiSeriesIndex = "上证系列指数";
    private const string TertiaryCsiSeriesIndex = "中证系列指数";
    private const string TertiaryShenzhenSeriesIndex = "深证系列指数";
    private const string TertiaryHsAShare = "沪深A股";
    private const string TertiaryShanghaiAShare = "沪市A股";
    private const string TertiaryShenzhenAShare = "深市A股";
    private const string TertiaryChiNext = "创业板";
    private const string TertiaryRiskWarning = "风险警示";
    private const string TertiaryDelisting = "退市整理";

    /// <summary>
    /// Primary tab bar, created in the constructor before the header because BuildMarketHeader
    /// fills it.
    /// </summary>
    private readonly FxOverflowTabBar _marketPrimaryBar;
    /// <summary>
    /// Product-bar caches keyed by block id and filled together by GetMarketProductsAsync: the
    /// display names, the name-to-security map and the name-to-row-index map.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<string>> _marketProductCache = new();
    private readonly Dictionary<int, Dictionary<string, Security>> _marketProductSecurityCache = new();
    private readonly Dictionary<int, Dictionary<string, int>> _marketProductIndexCache = new();
    /// <summary>
    /// Local security lists keyed by "primary|secondary" as the caller passed them; standard
    /// arbitrage lists are never stored here.
    /// </summary>
    private readonly Dictionary<string, List<Security>> _marketLocalSecurityCache = new();
    /// <summary>
    /// True while SetMarketTabItems changes the bar from code, so the SelectionChanged handler does
    /// not treat that as a user pick and re-enter ApplyMarketPrimarySelection.
    /// </summary>
    private bool _isSyncingMarketTabs;

    /// <summary>
    /// Both docked pages are created on first use by the Ensure methods and then reused on every
    /// primary switch.
    /// </summary>
    private DiyPage.DiyPage? _marketDiyPage;
    private DiyPage.DiyPage? _marketOptionsDiyPage;

    // Docked layout 下 ContentControl 内容在 market contract page 与 options contract page 两份 host 之间切换；
    // _sharedMarketPrimaryKey 记住 market contract page 当前对应的板块，切回 market contract page 时再还原。
    private string _sharedMarketPrimaryKey = PrimaryFutures;
    /// <summary>
    /// Primary key shown right now, PrimaryOptions whenever the options page is in the host;
    /// GetActiveMarketPrimaryKeyFromContent rewrites it from the host.
    /// </summary>
    private string _activeMarketPrimaryKey = PrimaryFutures;
    /// <summary>
    /// Single host whose Content is either _marketDiyPage or _marketOptionsDiyPage; reference
    /// comparisons against those fields decide which page is active.
    /// </summary>
    private readonly ContentControl _contentHost = new();
    /// <summary>
    /// Last width and item count given to the primary bar; NaN and -1 mean nothing applied yet, so
    /// the first UpdateMarketPrimaryTabWidth call always applies.
    /// </summary>
    private double _marketPrimaryTabWidth = double.NaN;
    private int _marketPrimaryTabCount = -1;
    /// <summary>
    /// Last good selection in the global panorama; the next panorama created starts from it.
    /// </summary>
    private Security _lastGlobalPanoramaSelectedSecurity = Security.BadSecurity;
    /// <summary>
    /// Market parsed by name for the option rank filter: one exchange key maps to it for matching,
    /// while requests use DataMarkets.SHOption instead.
    /// </summary>
    private static readonly Market ShangNengYuanOptionMarket = Market.Parse("ShangNengYuan_XuNi");
    /// <summary>
    /// Kind returned by ResolveOptionRankKind when the security is not an option.
    /// </summary>
    private const string OptionRankUnknownKind = "";
    /// <summary>
    /// Storage keys of the two docked layouts, so the options page keeps a layout separate from the
    /// market page.
    /// </summary>
    private const string MarketSharedStorageKey = "market-page-layout-shared";
    private const string MarketOptionsStorageKey = "market-page-layout-options";
    /// <summary>
    /// Widget key of the secondary navigation tabs. Tabs with this key are resolved by
    /// ResolveDockedMarketWidget, locked in IsValidDockedMarketLayout, and the
    /// ShouldPersistWidgetConfig predicates return false for them.
    /// </summary>
    private const string MarketSecondaryPanelWidgetKey = "__market_page_secondary_panel";
    private const string MarketDefaultChartTitle = "图表";
    private const string MarketDefaultTargetChartTitle = "标的图表";
    private const string MarketOptionBuyProfitTitle = "买入收益图";
    private const string MarketOptionSellProfitTitle = "期权卖出收益";
    /// <summary>
    /// Width in pixels of every filter drawer this page opens; the next constant sizes the funnel
    /// button in the option rank panel.
    /// </summary>
    private const double OptionFilterDrawerWidth = 400d;
    private const double OptionDrawerActionButtonSize = 24d;
    private static readonly string OptionToolbarHorizontalInsetMetric = ComponentMetricKeys.PaddingMd;

    /// <summary>
    /// Order matters here. The saved key is read first so header and body start on it; the tab bar
    /// must exist before BuildMarketHeader fills it; the header is built while the host is still
    /// empty, so it uses _activeMarketPrimaryKey, and the final sync re-reads the key from the page
    /// BuildMarketBody placed in the host.
    /// </summary>
    public MarketPage()
    {
        ThemeMetricAutoBinder.EnableFor(this);
        _activeMarketPrimaryKey = LoadMarketActivePrimaryKey();
        // The options key is never copied into the shared key, because the shared key seeds the
        // market page's default layout; a saved options key leaves it at PrimaryFutures.
        if (_activeMarketPrimaryKey != PrimaryOptions)
        {
            _sharedMarketPrimaryKey = _activeMarketPrimaryKey;
        }
        _marketPrimaryBar = CreateMarketTabBar(ApplyMarketPrimarySelection);

        var root = new FxDockPanel();
        var header = this.BuildMarketHeader();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(BuildMarketBody());
        Content = root;
        // On leaving the visual tree the primary of whichever page is in the host is saved, so the
        // next MarketPage opens on it.
        DetachedFromVisualTree += (_, _) =>
        {
            var currentPrimaryKey = GetActiveMarketPrimaryKeyFromContent();
            SaveMarketPageState(currentPrimaryKey);
        };
        SyncMarketPrimaryFromContent();
    }

    /// <summary>
    /// Refreshes the primary bar's items and selection from whichever page is in the host; every
    /// primary change and chart refresh goes through here.
    /// </summary>
    private void SyncMarketPrimaryFromContent()
    {
        UpdateMarketPrimaryStyles();
    }

    private string GetDisplayedMarketPrimaryKey()
    {
        // 左侧 primaryBar 与右侧 ContentControl 属于同一视觉 canvas，必须按 ContentControl 当前 host 反查 active key，
        // 而不能只看 _sharedMarketPrimaryKey（它只是 market contract page 的备料）。
        return GetActiveMarketPrimaryKeyFromContent();
    }

    /// <summary>
    /// Creates the option quote widget and, when it accepts persisted config, seeds it with the
    /// given selection role and a row double-click that opens the row. A widget without
    /// IWidgetPersistentConfigurable is returned as created.
    /// </summary>
    private static Control CreateOptionPanoramaWidget(SecuritySelectionRole selectionRole)
    {
        var widget = ModuleHost.CreateWidget(BusinessWidgetKeys.OptionTQuote);
        if (widget is IWidgetPersistentConfigurable persistentConfigurable)
        {
            persistentConfigurable.RestoreWidgetConfigJson(JsonHelper.SerializeObjectByModel(new OptionTQuoteWidgetConfig
            {
                SelectionRole = selectionRole,
                RowDoubleClickBehavior = GridRowActivateBehavior.Open
            }));
        }
        return widget;
    }

    private static Control CreateTemporaryOptionWidget()
    {
        return ModuleHost.CreateWidget(BusinessWidgetKeys.TemporaryOptionQuote);
    }

    /// <summary>
    /// Builds the primary bar with ghost styling, no overflow and no separators, so every category
    /// must fit in the available width. User picks call selectionAction with the tab's string key.
    /// </summary>
    private FxOverflowTabBar CreateMarketTabBar(Action<string> selectionAction)
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Ghost,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            UseItemWidthProviderForVisual = true,
            ForegroundBrushKey = "Brush.TextSecondary",
            HoverForegroundBrushKey = "Brush.TextSecondary",
            ActiveForegroundBrushKey = "Brush.TextActive",
            ActiveHoverForegroundBrushKey = "Brush.TextActive",
            IsOverflowEnabled = false,
            ShowSeparators = false,
            ItemContentHorizontalAlignment = HorizontalAlignment.Left,
            ContentMarginOverride = new Thickness(0, 4, 0, 4)
        };
        // The first width provider reads the live bar width with the count known at creation;
        // UpdateMarketPrimaryTabWidth swaps in a fixed width on each size change.
        var initialItemCount = GetMarketPrimaryCategories().Count;
        tabBar.ItemWidthProvider = _ => ResolveMarketPrimaryTabWidth(tabBar.Bounds.Width, initialItemCount);
        tabBar.SizeChanged += (_, _) => UpdateMarketPrimaryTabWidth(tabBar);
        tabBar.SelectionChanged += (_, _) =>
        {
            if (_isSyncingMarketTabs)
            {
                return;
            }
            // Items are the category strings, so only string selections are forwarded.
            if (tabBar.SelectedItem is string key)
            {
                selectionAction(key);
            }
        };
        return tabBar;
    }

    /// <summary>
    /// Recomputes the per-tab width and installs it as a constant provider. It returns early when
    /// the count is unchanged and the width moved by at most half a pixel, so small layout changes
    /// do not keep replacing the provider.
    /// </summary>
    private void UpdateMarketPrimaryTabWidth(FxOverflowTabBar tabBar, int? itemCount = null)
    {
        var resolvedItemCount = itemCount ?? GetMarketPrimaryCategories().Count;
        var width = ResolveMarketPrimaryTabWidth(tabBar.Bounds.Width, resolvedItemCount);
        if (_marketPrimaryTabCount == resolvedItemCount
            && !double.IsNaN(_marketPrimaryTabWidth)
            && Math.Abs(_marketPrimaryTabWidth - width) <= 0.5)
        {
            return;
        }

        _marketPrimaryTabCount = resolvedItemCount;
        _marketPrimaryTabWidth = width;
        tabBar.ItemWidthProvider = _ => width;
    }

    /// <summary>
    /// Splits the container width evenly after removing the gaps between tabs, then caps it.
    /// Example: width 800, 8 tabs and gap 4 give (800 - 7 * 4) / 8 = 96.5; width 1200 gives 146.5,
    /// capped to 120. A zero or negative width or count returns 0.
    /// </summary>
    private static double ResolveMarketPrimaryTabWidth(double containerWidth, int itemCount)
    {
        if (containerWidth <= 0 || itemCount <= 0)
        {
            return 0;
        }

        // Gap between tabs read from the page tab bar theme metric, so it follows the active
        // theme.
        var gap = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey("avalonia.navigation.pageTabBar", "ItemGap"));
        var availableWidth = containerWidth - Math.Max(0, itemCount - 1) * gap;
        return Math.Min(MarketPrimaryTabMaxWidth, Math.Max(0d, availableWidth / itemCount));
    }

    /// <summary>
    /// Returns the canonical primary key after repairing garbled text. The arbitrage key falls back
    /// to PrimaryFutures while no arbitrage entry is visible; unknown keys pass through, and a null
    /// or blank key comes back empty, matching no category.
    /// </summary>
    private static string NormalizeMarketPrimaryKey(string key)
    {
        key = TryNormalizeMojibake(key);
        return key switch
        {
            PrimaryFutures => PrimaryFutures,
            PrimaryOptions => PrimaryOptions,
            PrimaryArbitrage => ArbitrageFeatureHelper.AnyArbitrageEntryVisible ? PrimaryArbitrage : PrimaryFutures,
            PrimaryForex => PrimaryForex,
            PrimaryGold => PrimaryGold,
            PrimaryOverseas => PrimaryOverseas,
            PrimaryStocks => PrimaryStocks,
            PrimaryGlobal => PrimaryGlobal,
            _ => key
        };
    }

    /// <summary>
    /// The switch maps every listed key to itself and passes others through, so its effect is the
    /// text repair done first by TryNormalizeMojibake.
    /// </summary>
    private static string NormalizeMarketSecondaryKey(string key)
    {
        key = TryNormalizeMojibake(key);
        return key switch
        {
            SecondaryCommodityIndex => SecondaryCommodityIndex,
            SecondaryVolatilityIndex => SecondaryVolatilityIndex,
            SecondaryIndustryClass => SecondaryIndustryClass,
            SecondaryCffex => SecondaryCffex,
            SecondaryShfe => SecondaryShfe,
            SecondaryDce => SecondaryDce,
            SecondaryDceAvgPrice => SecondaryDceAvgPrice,
            SecondaryCzce => SecondaryCzce,
            SecondaryIne => SecondaryIne,
            SecondaryGfex => SecondaryGfex,
            SecondaryMainContract => SecondaryMainContract,
            SecondaryFuturesNight => SecondaryFuturesNight,
            SecondaryOptionsOverview => SecondaryOptionsOverview,
            SecondaryOptionsQuote => SecondaryOptionsQuote,
            SecondaryOptionsAnalysis => SecondaryOptionsAnalysis,
            SecondaryOptionScan => SecondaryOptionScan,
            SecondaryOptionsRank => SecondaryOptionsRank,
            SecondaryOptionsWatch => SecondaryOptionsWatch,
            SecondarySse => SecondarySse,
            SecondarySzse => SecondarySzse,
            "套利全景" => "套利全景",
            SecondaryDceArbitrage => SecondaryDceArbitrage,
            SecondaryCzceArbitrage => SecondaryCzceArbitrage,
            SecondaryGfexArbitrage => SecondaryGfexArbitrage,
            SecondaryShfeArbitrage => SecondaryShfeArbitrage,
            SecondaryIneArbitrage => SecondaryIneArbitrage,
            SecondaryForexBasic => SecondaryForexBasic,
            SecondaryForexOverview => SecondaryForexOverview,
            SecondaryForexCross => SecondaryForexCross,
            SecondaryForexReverse => SecondaryForexReverse,
            SecondarySge => SecondarySge,
            SecondaryLondonGold => SecondaryLondonGold,
            SecondaryOverseasContinuous => SecondaryOverseasContinuous,
            SecondaryOverseasCme => SecondaryOverseasCme,
            SecondaryOverseasNymex => SecondaryOverseasNymex,
            SecondaryOverseasComex => SecondaryOverseasComex,
            SecondaryOverseasCbot => SecondaryOverseasCbot,
            SecondaryOverseasNyIce => SecondaryOverseasNyIce,
            SecondaryOverseasLondonIce => SecondaryOverseasLondonIce,
            SecondaryOverseasLme => SecondaryOverseasLme,
            SecondaryOverseasHkex => SecondaryOverseasHkex,
            SecondaryOverseasSgx => SecondaryOverseasSgx,
            SecondaryOverseasBmd => SecondaryOverseasBmd,
            SecondaryHsIndex => SecondaryHsIndex,
            SecondaryHsAShare => SecondaryHsAShare,
            SecondaryFuturesPanorama => SecondaryFuturesPanorama,
            SecondaryGlobalPanorama => SecondaryGlobalPanorama,
            _ => key
        };
    }

    /// <summary>
    /// Repairs text whose UTF-8 bytes were read as GB18030: it encodes the string back to GB18030
    /// bytes and decodes them as UTF-8. This only runs when LooksLikeMojibake flags the key; a
    /// blank result or any exception, such as the encoding not being registered, returns the input
    /// unchanged.
    /// </summary>
    private static string TryNormalizeMojibake(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        if (!LooksLikeMojibake(key))
        {
            return key;
        }

        try
        {
            var fixedKey = Encoding.UTF8.GetString(Encoding.GetEncoding("GB18030").GetBytes(key));
            return string.IsNullOrWhiteSpace(fixedKey) ? key : fixedKey;
        }
        catch
        {
            return key;
        }
    }

    /// <summary>
    /// Flags a key containing any character from a fixed set; keys without one are left alone by
    /// TryNormalizeMojibake.
    /// </summary>
    private static bool LooksLikeMojibake(string key)
    {
        return key.IndexOfAny(new[] { '鏈', '鍏', '涓', '閮', '鑲', '棣', '缇', '娓', '榛', '澶', '濂', '骞', '姘', '閲', '鎵', '櫙' }) >= 0;
    }

    /// <summary>
    /// Primary tab order. When any arbitrage entry is visible the arbitrage key is inserted at
    /// index 2, right after options, giving eight tabs instead of seven.
    /// </summary>
    private static IReadOnlyList<string> GetMarketPrimaryCategories()
    {
        var categories = new List<string>
        {
            PrimaryFutures,
            PrimaryOptions,
            PrimaryForex,
            PrimaryGold,
            PrimaryOverseas,
            PrimaryStocks,
            PrimaryGlobal
        };

        if (ArbitrageFeatureHelper.AnyArbitrageEntryVisible)
        {
            categories.Insert(2, PrimaryArbitrage);
        }

        return categories;
    }

    /// <summary>
    /// Secondary tabs for a primary in display order; the same lists are the sequence
    /// IsValidDockedMarketLayout checks saved layouts against. An unknown primary yields an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> GetMarketSecondaryCategories(string primaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        return primaryKey switch
        {
            PrimaryFutures => new List<string>
            {
                SecondaryFuturesPanorama,
                SecondaryMainContract,
                SecondaryCommodityIndex,
                SecondaryVolatilityIndex,
                SecondaryIndustryClass,
                SecondaryCffex,
                SecondaryShfe,
                SecondaryDce,
                SecondaryDceAvgPrice,
                SecondaryCzce,
                SecondaryGfex,
                SecondaryIne,
                SecondaryFuturesNight
            },
            PrimaryOptions => new List<string>
            {
                SecondaryOptionsQuote,
                SecondaryOptionsOverview,
                SecondaryOptionsAnalysis,
                SecondaryOptionsRank,
                SecondaryOptionsWatch,
                SecondaryTemporaryOption,
                SecondaryOptionScan
            },
            PrimaryArbitrage => BuildArbitrageSecondaryCategories(),
            PrimaryForex => new List<string>
            {
                SecondaryForexOverview,
                SecondaryForexBasic,
                SecondaryForexCross,
                SecondaryForexReverse
            },
            PrimaryGold => new List<string>
            {
                SecondarySge,
                SecondaryLondonGold
            },
            PrimaryOverseas => new List<string>
            {
                SecondaryOverseasContinuous,
                SecondaryOverseasCme,
                SecondaryOverseasNymex,
                SecondaryOverseasComex,
                SecondaryOverseasCbot,
                SecondaryOverseasNyIce,
                SecondaryOverseasLondonIce,
                SecondaryOverseasLme,
                SecondaryOverseasHkex,
                SecondaryOverseasSgx,
                SecondaryOverseasBmd
            },
            PrimaryStocks => new List<string>
            {
                SecondaryHsIndex,
                SecondaryHsAShare
            },
            PrimaryGlobal => new List<string>
            {
                SecondaryGlobalPanorama
            },
            _ => new List<string>()
        };
    }

    /// <summary>
    /// Arbitrage secondaries from the feature flags: five standard tabs when standard entries are
    /// visible, then the custom tab when that entry is visible; with neither the list is empty.
    /// </summary>
    private static IReadOnlyList<string> BuildArbitrageSecondaryCategories()
    {
        var categories = new List<string>();
        if (ArbitrageFeatureHelper.StandardArbitrageEntryVisible)
        {
            categories.Add(SecondaryCzceArbitrage);
            categories.Add(SecondaryDceArbitrage);
            categories.Add(SecondaryGfexArbitrage);
            categories.Add(SecondaryShfeArbitrage);
            categories.Add(SecondaryIneArbitrage);
        }

        if (ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
        {
            categories.Add(SecondaryDiyArbitrage);
        }

        return categories;
    }

    /// <summary>
    /// True only for the five standard arbitrage secondaries under the arbitrage primary; these
    /// load rows and varieties through ArbitrageVarietyService.
    /// </summary>
    private static bool IsStandardArbitrageSecondary(string primaryKey, string secondaryKey)
    {
        return NormalizeMarketPrimaryKey(primaryKey) == PrimaryArbitrage
               && NormalizeMarketSecondaryKey(secondaryKey) is
                   SecondaryCzceArbitrage or
                   SecondaryDceArbitrage or
                   SecondaryGfexArbitrage or
                   SecondaryShfeArbitrage or
                   SecondaryIneArbitrage;
    }

    /// <summary>
    /// Static product labels used before or instead of loaded ones: empty when the bar is hidden,
    /// the hardcoded labels for a HardcodedTertiary pair, a fixed list for other options
    /// secondaries, and a single label for arbitrage. GetMarketProductsAsync and the arbitrage
    /// branch of RefreshProductBarAsync fall back to these.
    /// </summary>
    private static IReadOnlyList<string> GetMarketProductCategories(string primaryKey, string secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);

        if (!ShouldShowMarketProductBar(primaryKey, secondaryKey))
        {
            return new List<string>();
        }

        if (HasHardcodedTertiary(primaryKey, secondaryKey))
        {
            return GetHardcodedTertiaryLabels(primaryKey, secondaryKey);
        }

        // Options secondaries that have their own widget get no products; any other secondary
        // under options, such as the exchange tabs, gets the fixed list.
        return primaryKey switch
        {
            PrimaryOptions when secondaryKey is SecondaryOptionsOverview
                or SecondaryOptionsQuote
                or SecondaryOptionsAnalysis
                or SecondaryOptionsRank
                or SecondaryOptionsWatch
                or SecondaryTemporaryOption
                or SecondaryOptionScan => new List<string>(),
            PrimaryOptions => new List<string>
            {
                "沪深300",
                "上证50",
                "中证1000",
                "工业硅",
                "豆粕",
                "原油"
            },
            PrimaryArbitrage => new List<string> { "全部" },
            _ => new List<string>()
        };
    }

    /// <summary>
    /// Decides whether a grid panel shows the product bar. Checks run in order: forex, gold and the
    /// overseas continuous tab are hidden first, then any HardcodedTertiary pair is shown even
    /// where a later rule would hide it, such as the futures main-contract and night tabs.
    /// </summary>
    private static bool ShouldShowMarketProductBar(string primaryKey, string secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);

        // 这两类二级界面本身已经承担了绝大部分筛选/切换信息，
        // 再叠一条三级产品条会造成重复且表达不准确的界面。
        if (primaryKey == PrimaryForex || primaryKey == PrimaryGold)
        {
            return false;
        }

        if (primaryKey == PrimaryOverseas && secondaryKey == SecondaryOverseasContinuous)
        {
            return false;
        }

        if (HasHardcodedTertiary(primaryKey, secondaryKey))
        {
            return true;
        }

        // The industry class tab is shown so its bar can list the industries.
        if (primaryKey == PrimaryFutures && secondaryKey == SecondaryIndustryClass)
        {
            return true;
        }

        // 行情型主页里的二级头本身就承担了筛选/切换职责，
        // 再额外叠一条三级产品条会显得冗余且容易造成割裂感。
        if (primaryKey == PrimaryFutures &&
            (secondaryKey == SecondaryVolatilityIndex ||
             secondaryKey == SecondaryCommodityIndex))
        {
            return false;
        }

        if (primaryKey == PrimaryOptions &&
            (secondaryKey == SecondaryOptionsOverview ||
             secondaryKey == SecondaryOptionsQuote ||
             secondaryKey == SecondaryOptionsAnalysis ||
             secondaryKey == SecondaryOptionsRank ||
             secondaryKey == SecondaryOptionsWatch ||
             secondaryKey == SecondaryTemporaryOption ||
             secondaryKey == SecondaryOptionScan))
        {
            return false;
        }

        if (primaryKey == PrimaryFutures && secondaryKey == SecondaryFuturesPanorama)
        {
            return false;
        }

        // The global primary has only the panorama tab, which is not a grid panel.
        if (primaryKey == PrimaryGlobal)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks the pair up with both keys normalized, as every HardcodedTertiary lookup does.
    /// </summary>
    private static bool HasHardcodedTertiary(string primaryKey, string secondaryKey)
    {
        return HardcodedTertiary.ContainsKey((NormalizeMarketPrimaryKey(primaryKey), NormalizeMarketSecondaryKey(secondaryKey)));
    }

    private static IReadOnlyList<string> GetHardcodedTertiaryLabels(string primaryKey, string secondaryKey)
    {
        return !HardcodedTertiary.TryGetValue((NormalizeMarketPrimaryKey(primaryKey), NormalizeMarketSecondaryKey(secondaryKey)), out var item)
            ? new List<string>()
            : item.Select(x => x.Label).ToList();
    }

    /// <summary>
    /// Finds the block for a product label under a hardcoded pair. If no label matches,
    /// FirstOrDefault yields a default tuple whose Block is null, so the first entry's block is
    /// used; an unknown pair or empty list gives DataBlocks.bad. Example: an unknown label under
    /// (PrimaryFutures, SecondaryCffex) falls back to DataBlocks.index_futures.
    /// </summary>
    private static Block MapHardcodedTertiaryBlock(string primaryKey, string secondaryKey, string productKey)
    {
        if (!HardcodedTertiary.TryGetValue((NormalizeMarketPrimaryKey(primaryKey), NormalizeMarketSecondaryKey(secondaryKey)), out var item))
        {
            return DataBlocks.bad;
        }

        return item.FirstOrDefault(x => string.Equals(x.Label, productKey, StringComparison.Ordinal)).Block
               ?? item.FirstOrDefault().Block
               ?? DataBlocks.bad;
    }

    /// <summary>
    /// True when the label maps to DataBlocks.local_securities, meaning its rows come from a local
    /// list instead of a block request.
    /// </summary>
    private static bool IsHardcodedLocalTertiary(string primaryKey, string secondaryKey, string productKey)
    {
        return MapHardcodedTertiaryBlock(primaryKey, secondaryKey, productKey) == DataBlocks.local_securities;
    }

    /// <summary>
    /// Block for a chosen product: a hardcoded pair maps by label, any other pair ignores the label
    /// and uses CreateMarketDataBlock.
    /// </summary>
    private static Block CreateActiveMarketDataBlock(string primaryKey, string secondaryKey, string productKey)
    {
        return HasHardcodedTertiary(primaryKey, secondaryKey)
            ? MapHardcodedTertiaryBlock(primaryKey, secondaryKey, productKey)
            : CreateMarketDataBlock(primaryKey, secondaryKey);
    }

    /// <summary>
    /// Block a grid starts with: the first hardcoded label's block for a hardcoded pair, otherwise
    /// the pair's block from CreateMarketDataBlock.
    /// </summary>
    private static Block CreateInitialMarketDataBlock(string primaryKey, string secondaryKey)
    {
        var firstProductKey = GetHardcodedTertiaryLabels(primaryKey, secondaryKey).FirstOrDefault() ?? string.Empty;
        return CreateActiveMarketDataBlock(primaryKey, secondaryKey, firstProductKey);
    }

    /// <summary>
    /// Option rank grid: dynamic paint grid on the OptionRank block, sorted by volume descending,
    /// without column settings and with only the sort and show menu items. Its local markets start
    /// as every option market.
    /// </summary>
    private static Control CreateOptionRankGrid()
    {
        var grid = SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
        {
            CurrentPaintGridType = PaintGridType.Dynamic,
            ReqBlock = DataBlocks.OptionRank,
            BoardType = global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION_TQUOTE,
            SortField = QuoteFields.TransactionVolume,
            SortOrder = SortOrder.Descending,
            GridDisplayName = SecondaryOptionsRank,
            IsSupportColumnSet = false,
            CustomMenuList = new List<PaintGridMenuType> { PaintGridMenuType.SortSetting, PaintGridMenuType.ShowSetting }
        });

        if (grid is ISecurityGrid securityGrid)
        {
            securityGrid.LocalMarkets = GetAllOptionMarkets();
        }

        return grid;
    }

    /// <summary>
    /// 期权排名覆盖的全部期权市场。
    /// </summary>
    private static List<Market> GetAllOptionMarkets()
    {
        return new List<Market>
        {
            DataMarkets.IndexOption,
            DataMarkets.SHANGFOption,
            DataMarkets.SHENFOption,
            DataMarkets.SHOption,
            DataMarkets.DLOption,
            DataMarkets.DLSOption,
            DataMarkets.ZZOption,
            DataMarkets.ZZSOption,
            DataMarkets.GZOption
        };
    }

    /// <summary>
    /// Header: a padded surface border around a vertical stack holding the primary bar. Items are
    /// set from the host key, which at construction is still empty, so the key comes from
    /// _activeMarketPrimaryKey.
    /// </summary>
    private Control BuildMarketHeader()
    {
        var border = new FxBorder();
        border.SetPaddingMetrics(
            MarketNavigationHorizontalInsetMetric,
            MarketNavigationTopPaddingMetric,
            MarketNavigationHorizontalInsetMetric,
            MarketNavigationBottomPaddingMetric);
        border.BindBackgroundBrush("Brush.SurfacePrimary");

        var container = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        container.SetSpacingMetric(MarketNavigationStackSpacingMetric);

        SetMarketTabItems(
            _marketPrimaryBar,
            GetMarketPrimaryCategories(),
            GetActiveMarketPrimaryKeyFromContent());
        container.Children.Add(_marketPrimaryBar);

        border.Child = container;
        return border;
    }

    /// <summary>
    /// Called once from the constructor; it picks the page from _activeMarketPrimaryKey because the
    /// host has nothing to read back yet.
    /// </summary>
    private Control BuildMarketBody()
    {
        // 左右视觉同一 canvas 的 primaryBar + ContentControl，全局只一份；
        // ContentControl 在当前 primary key 对应的 host 之间切换（市场类走市场 host，
        // 期权类走期权 host），左侧 primaryBar 选中态始终反映当前 host。
        _contentHost.Content = _activeMarketPrimaryKey == PrimaryOptions
            ? EnsureMarketOptionsDiyPage()
            : EnsureMarketDiyPage();
        return _contentHost;
    }

    /// <summary>
    /// Handles a user pick on the primary bar. Options only swaps the options page into the host
    /// and leaves _sharedMarketPrimaryKey alone, so returning to a market primary restores it. Any
    /// other key becomes the shared key and replaces the market page's pinned secondary tabs. Both
    /// paths save the key and refresh the bar.
    /// </summary>
    private void ApplyMarketPrimarySelection(string key)
    {
        key = NormalizeMarketPrimaryKey(key);
        if (key == PrimaryOptions)
        {
            _activeMarketPrimaryKey = PrimaryOptions;
            _contentHost.Content = EnsureMarketOptionsDiyPage();
            SaveMarketPageState(_activeMarketPrimaryKey);
            SyncMarketPrimaryFromContent();
            return;
        }

        _sharedMarketPrimaryKey = key;
        _activeMarketPrimaryKey = key;
        _contentHost.Content = EnsureMarketDiyPage();
        var tabs = BuildMarketSecondaryTabEntries(key);
        // An empty category list leaves the existing pinned tabs in place rather than clearing
        // them.
        if (tabs.Count > 0)
        {
            EnsureMarketDiyPage().ReplacePinnedPanelTabs(tabs);
        }
        SaveMarketPageState(_activeMarketPrimaryKey);
        SyncMarketPrimaryFromContent();
    }

    /// <summary>
    /// Refreshes the bar, then asks every chart-preference-aware control under the page in the host
    /// to reload its chart settings; the page not in the host is not visited.
    /// </summary>
    public void RefreshQuoteRightChartPreferences()
    {
        SyncMarketPrimaryFromContent();
        if (_contentHost.Content is not Control content)
        {
            return;
        }

        foreach (var refreshable in content.GetVisualDescendants().OfType<IChartPreferenceRefreshable>())
        {
            refreshable.RefreshChartPreferences();
        }
    }

    /// <summary>
    /// True where rows come from a list built on the client by GetLocalMarketSecuritiesAsync
    /// instead of a block request: three futures secondaries, four options secondaries and the
    /// standard arbitrage tabs.
    /// </summary>
    private static bool UseLocalMarketSource(string primaryKey, string secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        if (primaryKey == PrimaryFutures &&
            secondaryKey is SecondaryMainContract or SecondaryCommodityIndex or SecondaryIndustryClass)
        {
            return true;
        }

        if (primaryKey == PrimaryOptions)
        {
            // Under options, SecondaryCffex, SecondarySse and SecondarySzse also count as local
            // although they are not in the options secondary list.
            return secondaryKey is SecondaryOptionsQuote or SecondaryCffex or SecondarySse or SecondarySzse;
        }

        return IsStandardArbitrageSecondary(primaryKey, secondaryKey);
    }

    /// <summary>
    /// Loads a local security list. Standard arbitrage asks ArbitrageVarietyService for the mapped
    /// block and is not cached; every other pair is cached under its raw keys, so the first
    /// finished load is reused for the page's lifetime.
    /// </summary>
    private async Task<List<Security>> GetLocalMarketSecuritiesAsync(string primaryKey, string secondaryKey)
    {
        if (IsStandardArbitrageSecondary(primaryKey, secondaryKey))
        {
            return (await ArbitrageVarietyService.Instance.GetBlockSecuritiesAsync(
                    MapMarketBlock(
                        NormalizeMarketPrimaryKey(primaryKey),
                        NormalizeMarketSecondaryKey(secondaryKey))))
                .ToList();
        }

        var cacheKey = BuildLocalSecurityCacheKey(primaryKey, secondaryKey);
        if (_marketLocalSecurityCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // The switch reads the raw secondary key, so it matches only canonical text; the industry
        // case applies only when the service reports at least one industry, otherwise the empty
        // default is used and stored.
        var securities = secondaryKey switch
        {
            SecondaryMainContract => await MainContractClass.Getinstance().GetCacheMainContractSecutiry(),
            SecondaryCommodityIndex => await FuturesIndustryClassService.Instance.GetCommodityIndexSecuritiesAsync(),
            SecondaryIndustryClass when (await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync()).Count > 0 =>
                await LoadAllIndustrySecuritiesAsync(),
            SecondaryCffex => GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondaryCffex)),
            SecondarySse => GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondarySse)),
            SecondarySzse => GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondarySzse)),
            _ => new List<Security>()
        };

        _marketLocalSecurityCache[cacheKey] = securities;
        return securities;
    }

    /// <summary>
    /// Merges every industry's securities into one list in industry order, keeping the first
    /// occurrence, so a security listed under several industries appears once.
    /// </summary>
    private static async Task<List<Security>> LoadAllIndustrySecuritiesAsync()
    {
        var industryDic = await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync();
        var result = new List<Security>();
        var seen = new HashSet<Security>();
        foreach (var industry in industryDic.Keys)
        {
            var securities = await FuturesIndustryClassService.Instance.GetIndustrySecuritiesAsync(industry);
            foreach (var security in securities)
            {
                if (seen.Add(security))
                {
                    result.Add(security);
                }
            }
        }

        return result;
    }

    private static string BuildLocalSecurityCacheKey(string primaryKey, string secondaryKey)
    {
        return primaryKey + "|" + secondaryKey;
    }

    /// <summary>
    /// Turns code database rows for the given market codes into securities, skipping rows with a
    /// blank code or market and keeping one security per market:code pair; duplicate market codes
    /// are removed before the query.
    /// </summary>
    private static List<Security> GetSecuritiesByMarketCodes(IEnumerable<string> marketCodes)
    {
        var result = new List<Security>();
        var seen = new HashSet<string>();
        var codeModels = CodeDB.QueryByMarketCodes(marketCodes.Distinct().ToList());
        foreach (var codeModel in codeModels)
        {
            if (string.IsNullOrWhiteSpace(codeModel?.Code) || string.IsNullOrWhiteSpace(codeModel.MarketCode))
            {
                continue;
            }

            var cacheKey = codeModel.MarketCode + ":" + codeModel.Code;
            if (!seen.Add(cacheKey))
            {
                continue;
            }

            result.Add(new Security(codeModel.MarketCode, new Code(codeModel.Code)));
        }

        return result;
    }

    /// <summary>
    /// Option market codes per exchange tab: one market for each of the three exchange tabs, all
    /// nine option markets for any other key.
    /// </summary>
    private static List<string> GetOptionMarketCodes(string secondaryKey)
    {
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return secondaryKey switch
        {
            SecondaryCffex => new List<string> { DataMarkets.IndexOption.ToString() },
            SecondarySse => new List<string> { DataMarkets.SHANGFOption.ToString() },
            SecondarySzse => new List<string> { DataMarkets.SHENFOption.ToString() },
            _ => new List<string>
            {
                DataMarkets.SHANGFOption.ToString(),
                DataMarkets.SHENFOption.ToString(),
                DataMarkets.IndexOption.ToString(),
                DataMarkets.SHOption.ToString(),
                DataMarkets.DLOption.ToString(),
                DataMarkets.DLSOption.ToString(),
                DataMarkets.ZZOption.ToString(),
                DataMarkets.ZZSOption.ToString(),
                DataMarkets.GZOption.ToString()
            }
        };
    }

    /// <summary>
    /// Block for a pair. Block-backed pairs and standard arbitrage get their real block from
    /// MapMarketBlock; other local pairs get a new Block with a fixed negative id per case and the
    /// secondary key as second argument. That id keys the product caches, so each local pair keeps
    /// its own cache entries.
    /// </summary>
    private static Block CreateMarketDataBlock(string primaryKey, string secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        if (!UseLocalMarketSource(primaryKey, secondaryKey))
        {
            return MapMarketBlock(primaryKey, secondaryKey);
        }

        if (IsStandardArbitrageSecondary(primaryKey, secondaryKey))
        {
            return MapMarketBlock(primaryKey, secondaryKey);
        }

        return secondaryKey switch
        {
            SecondaryMainContract when primaryKey == PrimaryFutures => new Block(-915, secondaryKey),
            SecondaryCommodityIndex when primaryKey == PrimaryFutures => new Block(-916, secondaryKey),
            SecondaryIndustryClass when primaryKey == PrimaryFutures => new Block(-917, secondaryKey),
            SecondaryOptionsQuote => new Block(-911, secondaryKey),
            SecondaryCffex when primaryKey == PrimaryOptions => new Block(-912, secondaryKey),
            SecondarySse => new Block(-913, secondaryKey),
            SecondarySzse => new Block(-914, secondaryKey),
            _ => new Block(-999, secondaryKey)
        };
    }

    /// <summary>
    /// Maps normalized keys to a server block. Unmatched futures secondaries and unknown primaries
    /// default to da_shang_futures, unknown arbitrage to DataBlocks.bad, and the other primaries to
    /// their general block.
    /// </summary>
    private static Block MapMarketBlock(string primaryKey, string secondaryKey)
    {
        return primaryKey switch
        {
            PrimaryFutures => secondaryKey switch
            {
                SecondaryCffex => DataBlocks.jinrong_futures,
                SecondaryShfe => DataBlocks.shang_futures,
                SecondaryDce => DataBlocks.da_shang_futures,
                SecondaryDceAvgPrice => DataBlocks.da_shang_avg_futures,
                SecondaryCzce => DataBlocks.zheng_shang_futures,
                SecondaryIne => DataBlocks.ShanghaiEngery,
                SecondaryGfex => DataBlocks.guang_futures,
                SecondaryVolatilityIndex => DataBlocks.VIX,
                _ => DataBlocks.da_shang_futures
            },
            PrimaryOptions => secondaryKey switch
            {
                SecondaryOptionsWatch => DataBlocks.OptionWatchAssist,
                _ => DataBlocks.OptionRank
            },
            PrimaryArbitrage => secondaryKey switch
            {
                SecondaryCzceArbitrage => DataBlocks.ZSTL,
                SecondaryDceArbitrage => DataBlocks.DSTL,
                SecondaryGfexArbitrage => DataBlocks.GQTL,
                SecondaryShfeArbitrage => DataBlocks.SHTL,
                SecondaryIneArbitrage => DataBlocks.SNETL,
                _ => DataBlocks.bad
            },
            PrimaryForex => secondaryKey switch
            {
                SecondaryForexCross => DataBlocks.cross_foregin_exchange,
                SecondaryForexReverse => DataBlocks.reverse_foregin_exchange,
                _ => DataBlocks.basic_foregin_exchange
            },
            PrimaryGold => secondaryKey switch
            {
                SecondaryLondonGold => DataBlocks.london_gold_exchange,
                _ => DataBlocks.shanghai_gold_exchange
            },
            PrimaryOverseas => secondaryKey switch
            {
                SecondaryOverseasCme => DataBlocks.Chicago_CME,
                SecondaryOverseasNymex => DataBlocks.NewYork_Nymex,
                SecondaryOverseasComex => DataBlocks.NewYork_Comex,
                SecondaryOverseasCbot => DataBlocks.Chicago_Cbot,
                SecondaryOverseasNyIce => DataBlocks.NewYork_Ice,
                SecondaryOverseasLondonIce => DataBlocks.London_Ice,
                SecondaryOverseasLme => DataBlocks.London_Lme,
                SecondaryOverseasHkex => DataBlocks.HongKongFutures,
                SecondaryOverseasSgx => DataBlocks.Singapore_Sgx,
                SecondaryOverseasBmd => DataBlocks.Malaysia_Bmd,
                _ => DataBlocks.foreign_futures
            },
            _ => DataBlocks.da_shang_futures
        };
    }

    /// <summary>
    /// Futures secondaries whose grid uses QuoteFields.zero ascending as its sort in
    /// ResolveMarketGridView.
    /// </summary>
    private static bool ShouldPreserveFuturesSourceOrder(string secondaryKey)
    {
        return secondaryKey == SecondaryMainContract ||
               secondaryKey == SecondaryIndustryClass ||
               secondaryKey == SecondaryFuturesNight;
    }

    /// <summary>
    /// Board type and initial sort for a grid panel. Options sort by volume descending, arbitrage
    /// by original code, stocks other than the index tab by rise percentage descending, most others
    /// by full code ascending. The literal in the stock arm equals SecondaryHsIndex. Arms are tried
    /// in order, so each specific case, such as the watch board or London gold, must stay above the
    /// general arm of its primary.
    /// </summary>
    private static (global::GalvaRia.Business.SecurityGrid.Definitions.board_type BoardType, QuoteField SortField, SortOrder SortOrder) ResolveMarketGridView(string primaryKey, string secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return primaryKey switch
        {
            PrimaryOptions when secondaryKey is SecondaryOptionsWatch => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION_WATCH,
                QuoteFields.TransactionVolume,
                SortOrder.Descending),
            PrimaryOptions => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION_TQUOTE,
                QuoteFields.TransactionVolume,
                SortOrder.Descending),
            PrimaryArbitrage => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.ARBITRAGE,
                QuoteFields.original_code,
                SortOrder.Ascending),
            PrimaryForex => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FOREX,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryGold when secondaryKey == SecondaryLondonGold => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GOLD,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryGold => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.PRODUCT,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryOverseas => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OVERSEAS,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryStocks when secondaryKey is "沪深指数" => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.SHENGANG,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryStocks => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES,
                QuoteFields.rise_percentage,
                SortOrder.Descending),
            PrimaryFutures when ShouldPreserveFuturesSourceOrder(secondaryKey) => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OVERSEAS,
                QuoteFields.zero,
                SortOrder.Ascending),
            PrimaryFutures when secondaryKey == SecondaryCommodityIndex => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.COMMODITY_INDEX,
                QuoteFields.full_code,
                SortOrder.Ascending),
            PrimaryFutures when secondaryKey == SecondaryCffex => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION,
                QuoteFields.full_code,
                SortOrder.Ascending),
            _ => (
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OVERSEAS,
                QuoteFields.full_code,
                SortOrder.Ascending)
        };
    }

    /// <summary>
    /// The page now in the host: the options page when the host holds it, otherwise the market
    /// page, created if needed.
    /// </summary>
    public GalvaRia.Product.DiyPage.DiyPage CurrentDiyPage =>
        ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
            ? EnsureMarketOptionsDiyPage()
            : EnsureMarketDiyPage();

    /// <summary>
    /// Loads product labels for a pair. Stocks always use the static labels. A non-empty cached
    /// list for the block id is reused; otherwise securities are fetched, their names requested,
    /// and names, security map and row indexes cached together. An empty security list or any
    /// exception returns the static labels without caching.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetMarketProductsAsync(string primaryKey, string secondaryKey, Block block)
    {
        var fallbackItems = GetMarketProductCategories(primaryKey, secondaryKey);
        if (primaryKey == PrimaryStocks)
        {
            return fallbackItems;
        }

        if (_marketProductCache.TryGetValue(block.id, out var cached) && cached.Count > 0)
        {
            return cached;
        }

        try
        {
            // A null reply from the block request is treated as no securities.
            var securities = UseLocalMarketSource(primaryKey, secondaryKey)
                ? await GetLocalMarketSecuritiesAsync(primaryKey, secondaryKey)
                : (await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(
                    block,
                    new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.full_code),
                    null))?.securities
                  ?? new List<Security>();

            if (securities.Count == 0)
            {
                return fallbackItems;
            }

            var quoteService = ServiceLocator.GetService<IQuoteDataCore>();
            // Only the security name is requested; it is used when the variety lookup in
            // NormalizeMarketProductName gives nothing.
            var reply = await quoteService.RequestRealtimeV2(
                securities,
                new List<QuoteField> { QuoteFields.security_name });
            var productEntries = BuildMarketProductEntries(
                reply?.data,
                block,
                isArbitrage: primaryKey == PrimaryArbitrage);
            // If no usable names come back the static labels are cached instead, with empty
            // security and index maps, so later locates fall back to scanning the grid.
            var items = productEntries.DisplayNames;
            if (items.Count == 0)
            {
                items = fallbackItems.ToList();
            }

            _marketProductCache[block.id] = items;
            _marketProductSecurityCache[block.id] = productEntries.SecurityMap;
            _marketProductIndexCache[block.id] = productEntries.IndexMap;
            return items;
        }
        catch
        {
            return fallbackItems;
        }
    }

    /// <summary>
    /// Moves the grid to a product: resolves its security, scrolls to its row when the index is
    /// known and the grid has a scrollbar, then selects it. A blank label, a grid without selection
    /// support or an unresolved product does nothing.
    /// </summary>
    private void LocateMarketProduct(ISecurityGrid grid, Block block, string primaryKey, string productKey)
    {
        if (grid is not ISecurityGridSelectionInterface selectionGrid || string.IsNullOrWhiteSpace(productKey))
        {
            return;
        }

        var (security, scrollIndex) = ResolveMarketProductSecurity(block, primaryKey, grid.DisplayedSecurities, productKey);
        if (Security.IsNullOrBad(security))
        {
            return;
        }

        if (scrollIndex >= 0 && grid is ISecurityGridScrollBar scrollableGrid)
        {
            scrollableGrid.SetScrollbarValue(scrollIndex, false);
        }

        selectionGrid.SetSelectedSecurity(security, -1);
    }

    /// <summary>
    /// Finds the security for a label from the caches built by GetMarketProductsAsync, or else by
    /// scanning the displayed rows and normalizing each one without a display name. The index is -1
    /// when the cache has a security but no row index.
    /// </summary>
    private (Security Security, int ScrollIndex) ResolveMarketProductSecurity(
        Block block,
        string primaryKey,
        List<Security> displayedSecurities,
        string productKey)
    {
        if (_marketProductSecurityCache.TryGetValue(block.id, out var securityMap) &&
            securityMap.TryGetValue(productKey, out var cachedSecurity))
        {
            var scrollIndex = -1;
            if (_marketProductIndexCache.TryGetValue(block.id, out var idxMap) &&
                idxMap.TryGetValue(productKey, out var idx))
            {
                scrollIndex = idx;
            }

            return (cachedSecurity, scrollIndex);
        }

        // fallback：缓存未命中时退化为当前展示集合中按名字逐条比对，仍能定位到目标行。
        var current = displayedSecurities ?? new List<Security>();
        for (var i = 0; i < current.Count; i++)
        {
            var itemSecurity = current[i];
            if (NormalizeMarketProductName(itemSecurity, null, block, isArbitrage: primaryKey == PrimaryArbitrage) == productKey)
            {
                return (itemSecurity, i);
            }
        }

        return (Security.BadSecurity, -1);
    }

    /// <summary>
    /// Builds product entries from a realtime reply: one entry per distinct normalized name, in
    /// reply order, mapped to the first security giving it and that security's position in the
    /// reply. Blank or repeated names still advance the position. For arbitrage a fixed leading
    /// label is added first without a security, and reserving it stops any security from claiming
    /// it.
    /// </summary>
    private static (List<string> DisplayNames, Dictionary<string, Security> SecurityMap, Dictionary<string, int> IndexMap)
        BuildMarketProductEntries(
            Dictionary<Security, Dictionary<QuoteField, object>>? replyData,
            Block block,
            bool isArbitrage)
    {
        var displayNames = new List<string>();
        var securityMap = new Dictionary<string, Security>();
        var indexMap = new Dictionary<string, int>();
        if (replyData == null || replyData.Count == 0)
        {
            return (displayNames, securityMap, indexMap);
        }

        var seen = new HashSet<string>();
        if (isArbitrage)
        {
            seen.Add("全部");
            displayNames.Add("全部");
        }

        var index = 0;
        foreach (var (security, fields) in replyData)
        {
            var item = NormalizeMarketProductName(security, ResolveSecurityName(fields), block, isArbitrage);
            if (string.IsNullOrWhiteSpace(item) || !seen.Add(item))
            {
                index++;
                continue;
            }

            displayNames.Add(item);
            securityMap[item] = security;
            indexMap[item] = index;
            index++;
        }

        return (displayNames, securityMap, indexMap);
    }

    /// <summary>
    /// Falls back from the variety name to the normalized display name and then to the normalized
    /// code; a bad security gives an empty name, which BuildMarketProductEntries skips.
    /// </summary>
    private static string NormalizeMarketProductName(Security security, string? rawDisplayName, Block block, bool isArbitrage)
    {
        if (Security.IsNullOrBad(security))
        {
            return string.Empty;
        }

        // 期货品种归并按交易所品种代码走：同一品种在不同合约之间的 security_name 不同，
        // 但品种代码恒定，查品种中文名才能跨合约落到同一个 tab 下；解析失败时退回 security_name 的规范化路径。
        if (!isArbitrage && security.Market.IsChinaFutures())
        {
            var varietyName = new Code_F(security.Code.ToString(), security.Market).GetVarietyChineseName();
            if (!string.IsNullOrWhiteSpace(varietyName))
            {
                return varietyName;
            }
        }

        if (!string.IsNullOrWhiteSpace(rawDisplayName))
        {
            var normalizedFromDisplay = NormalizeMarketProductName(rawDisplayName, block, isArbitrage);
            if (!string.IsNullOrWhiteSpace(normalizedFromDisplay))
            {
                return normalizedFromDisplay;
            }
        }

        return NormalizeMarketProductName(security.Code?.ToString() ?? string.Empty, block, isArbitrage);
    }

    /// <summary>
    /// Strips one trailing F in either case, then the first matching suffix, then for non-arbitrage
    /// names a trailing contract month. Example: "rb2405" becomes "rb". An arbitrage name keeps its
    /// digits unless stripping emptied it, in which case the empty result is returned.
    /// </summary>
    private static string NormalizeMarketProductName(string rawName, Block block, bool isArbitrage)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return string.Empty;
        }

        var normalized = rawName.Trim();
        if (normalized.EndsWith("F", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^1];
        }

        // Only the first matching suffix is removed, so a name ending in two listed suffixes keeps
        // the inner one.
        var suffixes = new[] { "连续", "指数", "主连", "加权", PrimaryFutures, PrimaryArbitrage };
        foreach (var suffix in suffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.Ordinal))
            {
                normalized = normalized[..^suffix.Length];
                break;
            }
        }

        if (isArbitrage && normalized.Length > 0)
        {
            return normalized;
        }

        return TrimContractMonthSuffix(normalized).Trim();
    }

    /// <summary>
    /// Reads the security name field as text; a null map, missing field or null value gives null.
    /// </summary>
    private static string? ResolveSecurityName(Dictionary<QuoteField, object>? fields)
    {
        if (fields == null)
        {
            return null;
        }

        return fields.TryGetValue(QuoteFields.security_name, out var rawName)
            ? rawName?.ToString()
            : null;
    }

    /// <summary>
    /// Drops a trailing digit run only when it has at least three digits and something remains
    /// before it, then trims trailing dashes, underscores and spaces. Example: "rb2405" gives "rb";
    /// "IF9" keeps its single digit; an all-digit name is kept whole.
    /// </summary>
    private static string TrimContractMonthSuffix(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var index = name.Length;
        while (index > 0 && char.IsDigit(name[index - 1]))
        {
            index--;
        }

        if (index > 0 && index <= name.Length - 3)
        {
            name = name[..index];
        }

        return name.TrimEnd('-', '_', ' ');
    }

    /// <summary>
    /// Reads the saved primary for the current user. A missing file, an unknown key or an arbitrage
    /// key while arbitrage is hidden all give PrimaryFutures; read errors are logged and also give
    /// PrimaryFutures.
    /// </summary>
    private string LoadMarketActivePrimaryKey()
    {
        try
        {
            var state = JsonHelper.ReadJsonFileData<MarketPageState>(
                AppPaths.GetMarketPageStatePath(CurrentUserStorageIdentity.Require(nameof(MarketPage))),
                out var found);
            if (!found)
            {
                return PrimaryFutures;
            }

            // A null saved key normalizes to an empty string, which is not a category, so it also
            // falls back to futures.
            var key = NormalizeMarketPrimaryKey(state?.ActivePrimaryKey);
            return GetMarketPrimaryCategories().Contains(key) ? key : PrimaryFutures;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketPage] Load active primary failed: {ex}");
            return PrimaryFutures;
        }
    }

    /// <summary>
    /// Writes the primary for the current user after the same normalization and category check as
    /// loading, so the saved key is one the bar could show. Errors are logged rather than thrown,
    /// which matters because this runs from the detach handler.
    /// </summary>
    private void SaveMarketPageState(string activePrimaryKey)
    {
        try
        {
            var key = NormalizeMarketPrimaryKey(activePrimaryKey);
            if (!GetMarketPrimaryCategories().Contains(key))
            {
                key = PrimaryFutures;
            }

            JsonHelper.SaveJsonFileAllType(new MarketPageState
                {
                    ActivePrimaryKey = key
                },
                AppPaths.GetMarketPageStatePath(CurrentUserStorageIdentity.Require(nameof(MarketPage))));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketPage] Save active primary failed: {ex}");
        }
    }

    /// <summary>
    /// Shape of the per-user state file; only the active primary is stored.
    /// </summary>
    private sealed class MarketPageState
    {
        public string ActivePrimaryKey { get; set; } = PrimaryFutures;
    }


    /// <summary>
    /// Rebuilds items from the current categories, so a change in arbitrage visibility shows up on
    /// the next sync.
    /// </summary>
    private void UpdateMarketPrimaryStyles()
    {
        SetMarketTabItems(_marketPrimaryBar, GetMarketPrimaryCategories(), GetActiveMarketPrimaryKeyFromContent());
    }

    /// <summary>
    /// 左侧 primaryBar 的选中态必须反映 ContentControl 当前用的哪份 DiyPage host——
    /// 而不是 _sharedMarketPrimaryKey。
    /// </summary>
    private string GetActiveMarketPrimaryKeyFromContent()
    {
        // Before BuildMarketBody fills the host there is nothing to inspect, so the stored key is
        // returned unchanged.
        if (_contentHost.Content == null)
        {
            return _activeMarketPrimaryKey;
        }

        // Side effect: the field is overwritten, so every call keeps _activeMarketPrimaryKey in
        // step with the host.
        _activeMarketPrimaryKey = ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
            ? PrimaryOptions
            : _sharedMarketPrimaryKey;
        return _activeMarketPrimaryKey;
    }

    /// <summary>
    /// Replaces a bar's items and selection under the sync flag, so no SelectionChanged reaches the
    /// selection action; the flag is cleared in finally even if a setter throws. Only the primary
    /// bar has its width recomputed.
    /// </summary>
    private void SetMarketTabItems(FxOverflowTabBar tabBar, IReadOnlyList<string> items, string selectedKey)
    {
        selectedKey = NormalizeMarketPrimaryKey(selectedKey);
        var selectedIndex = ResolveMarketTabIndex(items, selectedKey);

        _isSyncingMarketTabs = true;
        try
        {
            tabBar.ItemsSource = items;
            if (ReferenceEquals(tabBar, _marketPrimaryBar))
            {
                UpdateMarketPrimaryTabWidth(tabBar, items.Count);
            }
            // When the key is not among the items the raw key is still set as SelectedItem while
            // SelectedIndex becomes -1.
            tabBar.SelectedItem = selectedIndex >= 0 ? items[selectedIndex] : selectedKey;
            tabBar.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isSyncingMarketTabs = false;
        }
    }

    /// <summary>
    /// Index of the item whose normalized text equals the normalized key, or -1; both sides are
    /// normalized so a repaired key still matches its tab.
    /// </summary>
    private static int ResolveMarketTabIndex(IReadOnlyList<string> items, string? selectedKey)
    {
        selectedKey = NormalizeMarketPrimaryKey(selectedKey ?? string.Empty);
        for (var index = 0; index < items.Count; index++)
        {
            if (string.Equals(NormalizeMarketPrimaryKey(items[index]), selectedKey, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private static bool ShouldShowDelayBadge(string primaryKey, string secondaryKey)
    {
        return OverseasDelayBadgeHelper.ShouldShowForMarketTab(
            NormalizeMarketPrimaryKey(primaryKey),
            NormalizeMarketSecondaryKey(secondaryKey));
    }

    /// <summary>
    /// Opens a drawer on the main shell window and hands it the cancel action; if this control is
    /// not hosted in that window the failure is logged and nothing opens.
    /// </summary>
    private void OpenMarketDrawer(
        string title,
        Control content,
        Action? cancelAction = null,
        double drawerWidth = OptionFilterDrawerWidth)
    {
        var shell = TopLevel.GetTopLevel(this) as MainShellWindow;
        if (shell == null)
        {
            LogHelper.Quote.LogError("[MarketPage] OpenMarketDrawer failed: MainShellWindow not found.");
            return;
        }

        shell.OpenShellDrawer(title, content, cancelAction, drawerWidth);
    }

    /// <summary>
    /// Closes the shell drawer, passing runCancelAction on to the shell; outside the main shell
    /// window it does nothing.
    /// </summary>
    private void CloseMarketDrawer(bool runCancelAction)
    {
        if (TopLevel.GetTopLevel(this) is MainShellWindow shell)
        {
            shell.CloseShellDrawer(runCancelAction);
        }
    }

    /// <summary>
    /// 按需创建市场主内容的 DiyPage host。
    /// </summary>
    private GalvaRia.Product.DiyPage.DiyPage EnsureMarketDiyPage()
    {
        return _marketDiyPage ??= CreateMarketDiyPage();
    }

    private GalvaRia.Product.DiyPage.DiyPage EnsureMarketOptionsDiyPage()
    {
        return _marketOptionsDiyPage ??= CreateMarketOptionsDiyPage();
    }

    /// <summary>
    /// Creates the market page under its own storage key. Loaded layouts go through
    /// IsValidDockedMarketLayout as the non-options case, which can also reset
    /// _sharedMarketPrimaryKey, and navigation tabs are excluded from widget config persistence.
    /// The fallback layout uses the shared key as it is at creation time.
    /// </summary>
    private GalvaRia.Product.DiyPage.DiyPage CreateMarketDiyPage()
    {
        var options = DiyPageOptions.CreateContractPage(MarketSharedStorageKey);
        options.ValidateLoadedLayout = root => IsValidDockedMarketLayout(root, isOptionsPage: false);
        options.ResolveWidgetControl = ResolveDockedMarketWidget;
        options.ShouldPersistWidgetConfig = tab =>
            !string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase);

        // 市场主页默认布局为左侧面板加双图表，与期权主页的默认布局不同。
        var fallback = BuildDockedMarketDefaultLayout(_sharedMarketPrimaryKey);
        return new GalvaRia.Product.DiyPage.DiyPage(options, fallback);
    }

    /// <summary>
    /// True when a pinned node's active tab is the options overview, which the options page then
    /// shows as a full page; the index is clamped so a stale value still picks a tab.
    /// </summary>
    private static bool IsOptionOverviewPanelActive(GalvaRia.Product.DiyPage.DiyLayoutNode node)
    {
        if (!node.IsPinned || node.Tabs.Count == 0)
        {
            return false;
        }

        var activeTab = node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
        return string.Equals(activeTab.Title, SecondaryOptionsOverview, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates the options page under its own storage key, with the options layout check, the
    /// full-page rule for the overview and the options fallback layout.
    /// </summary>
    private GalvaRia.Product.DiyPage.DiyPage CreateMarketOptionsDiyPage()
    {
        var options = DiyPageOptions.CreateContractPage(MarketOptionsStorageKey);
        options.ValidateLoadedLayout = root => IsValidDockedMarketLayout(root, isOptionsPage: true);
        options.ResolveWidgetControl = ResolveDockedMarketWidget;
        options.ShouldPresentPanelAsFullPage = IsOptionOverviewPanelActive;
        options.ShouldPersistWidgetConfig = tab =>
            !string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase);

        var fallback = BuildDockedMarketOptionsLayout();
        return new GalvaRia.Product.DiyPage.DiyPage(options, fallback);
    }

    /// <summary>
    /// Checks a loaded layout and repairs it in place: renames the buy profit chart tab on the
    /// options page, locks every secondary tab, rewrites descriptors with normalized keys and
    /// refreshes titles and badges. It rejects a layout with no secondary tab, an empty container,
    /// secondary tabs in more than one container, a missing or unreadable descriptor, mixed
    /// primaries, a secondary not listed for its primary, or a primary belonging to the other page.
    /// The repairs stay even when the layout is rejected.
    /// </summary>
    private bool IsValidDockedMarketLayout(GalvaRia.Product.DiyPage.DiyLayoutNode root, bool isOptionsPage)
    {
        var containers = root.EnumerateContainers().ToList();
        var hasSecondaryPanel = false;
        var hasLegacyPanel = false;
        string? primaryKey = null;
        GalvaRia.Product.DiyPage.DiyLayoutNode? secondaryPanel = null;

        foreach (var container in containers)
        {
            foreach (var tab in container.Tabs)
            {
                if (isOptionsPage &&
                    string.Equals(tab.WidgetKey, BusinessWidgetKeys.OptionBuyProfitChart, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(tab.Title, MarketOptionBuyProfitTitle, StringComparison.Ordinal))
                {
                    tab.Title = MarketOptionBuyProfitTitle;
                    tab.RuntimeTitle = string.Empty;
                }

                if (!string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                hasSecondaryPanel = true;
                if (secondaryPanel == null)
                {
                    secondaryPanel = container;
                }
                else if (!ReferenceEquals(secondaryPanel, container))
                {
                    // Secondary tabs spread over two containers mark the layout as old.
                    hasLegacyPanel = true;
                }

                tab.CanClose = false;
                tab.CanMove = false;
                tab.HeaderPresentation = GalvaRia.Product.DiyPage.DiyPanelTabHeaderPresentation.ModulePrimaryNavigation;
                // A secondary tab without a descriptor cannot be resolved to a panel, so the
                // layout is rejected.
                if (string.IsNullOrWhiteSpace(tab.WidgetConfigJson))
                {
                    hasLegacyPanel = true;
                    continue;
                }

                try
                {
                    var descriptor = JsonHelper.DeserializeObjectByString<MarketPanelDescriptor>(tab.WidgetConfigJson);
                    if (descriptor == null ||
                        string.IsNullOrWhiteSpace(descriptor.PrimaryKey) ||
                        string.IsNullOrWhiteSpace(descriptor.SecondaryKey))
                    {
                        hasLegacyPanel = true;
                        continue;
                    }

                    var normalizedPrimaryKey = NormalizeMarketPrimaryKey(descriptor.PrimaryKey);
                    var normalizedSecondaryKey = NormalizeMarketSecondaryKey(descriptor.SecondaryKey);
                    // The first descriptor fixes the layout's primary; a later one with another
                    // primary marks the layout as old.
                    if (primaryKey == null)
                    {
                        primaryKey = normalizedPrimaryKey;
                    }
                    else if (!string.Equals(primaryKey, normalizedPrimaryKey, StringComparison.Ordinal))
                    {
                        hasLegacyPanel = true;
                    }

                    if (!GetMarketSecondaryCategories(normalizedPrimaryKey).Contains(normalizedSecondaryKey))
                    {
                        hasLegacyPanel = true;
                    }

                    descriptor.PrimaryKey = normalizedPrimaryKey;
                    descriptor.SecondaryKey = normalizedSecondaryKey;
                    // The descriptor is written back with normalized keys, so later reads of this
                    // tab see the repaired text.
                    tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(descriptor);
                    tab.Title = normalizedSecondaryKey;
                    var showDelayBadge = ShouldShowDelayBadge(normalizedPrimaryKey, normalizedSecondaryKey);
                    tab.BadgeText = showDelayBadge ? DelayBadgeText : string.Empty;
                    tab.BadgeBrushKey = showDelayBadge
                        ? "Brush.StatusWarning100"
                        : string.Empty;
                }
                catch
                {
                    hasLegacyPanel = true;
                }
            }
        }

        // For an options layout that is otherwise fine, the saved secondary order is compared with
        // GetMarketSecondaryCategories; if it differs the container is rebuilt in the expected
        // order, keeping the active title. Example: six saved tabs with SecondaryOptionsAnalysis
        // active are rebuilt as seven with index 2 active. Tabs.Clear removes every tab in that
        // container, not only secondary ones.
        if (!hasLegacyPanel && isOptionsPage && secondaryPanel != null &&
            string.Equals(primaryKey, PrimaryOptions, StringComparison.Ordinal))
        {
            var expectedSequence = GetMarketSecondaryCategories(PrimaryOptions);
            var persistedSequence = secondaryPanel.Tabs
                .Where(tab => string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
                .Select(tab => NormalizeMarketSecondaryKey(tab.Title))
                .ToList();
            if (!persistedSequence.SequenceEqual(expectedSequence, StringComparer.Ordinal))
            {
                // An empty container falls back to the quote tab as the active title; otherwise
                // the title is read through a clamped index.
                var activeTitle = secondaryPanel.Tabs.Count == 0
                    ? SecondaryOptionsQuote
                    : NormalizeMarketSecondaryKey(secondaryPanel.Tabs[Math.Clamp(secondaryPanel.ActiveTabIndex, 0, secondaryPanel.Tabs.Count - 1)].Title);
                secondaryPanel.Tabs.Clear();
                secondaryPanel.Tabs.AddRange(BuildMarketSecondaryTabEntries(PrimaryOptions));
                var activeIndex = expectedSequence.ToList().FindIndex(item => string.Equals(item, activeTitle, StringComparison.Ordinal));
                secondaryPanel.ActiveTabIndex = activeIndex >= 0 ? activeIndex : 0;
            }
        }

        var hasEmptyContainer = containers.Any(node => node.Tabs.Count == 0);
        // True only when the layout's primary belongs to this page: the options page needs
        // PrimaryOptions, the market page any other key; a layout with no readable primary fails.
        var containerType = primaryKey != null &&
                            (isOptionsPage
                                ? string.Equals(primaryKey, PrimaryOptions, StringComparison.Ordinal)
                                : !string.Equals(primaryKey, PrimaryOptions, StringComparison.Ordinal));
        var valid = hasSecondaryPanel && !hasEmptyContainer && !hasLegacyPanel && containerType;
        // Only a valid market layout updates the shared key, so the market page reopens on the
        // primary its saved layout was built for.
        if (valid && !isOptionsPage)
        {
            _sharedMarketPrimaryKey = primaryKey!;
        }

        return valid;
    }

    /// <summary>
    /// Default market layout: the secondary panel on the left at MarketLeftColumnRatio, and on the
    /// right an intraday chart above a daily chart, split evenly.
    /// </summary>
    private static GalvaRia.Product.DiyPage.DiyLayoutNode BuildDockedMarketDefaultLayout(string primaryKey)
    {
        var leftPanel = BuildDockedMarketLeftPanel(primaryKey);
        var charts = BuildDockedMarketDefaultCharts();
        return GalvaRia.Product.DiyPage.DiyLayoutNode.CreateSplitFromChildren(
            GalvaRia.Product.DiyPage.DiyLayoutNode.SplitDirection.Horizontal,
            leftPanel,
            charts,
            MarketLeftColumnRatio);
    }

    private static GalvaRia.Product.DiyPage.DiyLayoutNode BuildDockedMarketDefaultCharts()
    {
        var intradayChart = CreateMarketDefaultChartContainer(
            BusinessWidgetKeys.ComboChart,
            MarketDefaultChartTitle,
            Periods.trend.Key);
        var dailyChart = CreateMarketDefaultChartContainer(
            BusinessWidgetKeys.ComboChart,
            MarketDefaultChartTitle,
            Periods.day.Key);
        return GalvaRia.Product.DiyPage.DiyLayoutNode.CreateSplitFromChildren(
            GalvaRia.Product.DiyPage.DiyLayoutNode.SplitDirection.Vertical,
            intradayChart,
            dailyChart,
            0.5);
    }

    /// <summary>
    /// Default options layout: the options secondary panel on the left, and on the right the target
    /// trend chart above a tabbed container of intraday, buy profit and sell profit charts.
    /// </summary>
    private static GalvaRia.Product.DiyPage.DiyLayoutNode BuildDockedMarketOptionsLayout()
    {
        var leftPanel = BuildDockedMarketLeftPanel(PrimaryOptions);
        var upperChart = CreateMarketDefaultChartContainer(BusinessWidgetKeys.OptionTargetTrendChart, MarketDefaultTargetChartTitle);
        var lowerCharts = CreateMarketOptionBottomChartContainer();
        var chartColumn = GalvaRia.Product.DiyPage.DiyLayoutNode.CreateSplitFromChildren(
            GalvaRia.Product.DiyPage.DiyLayoutNode.SplitDirection.Vertical,
            upperChart,
            lowerCharts,
            0.5);
        return GalvaRia.Product.DiyPage.DiyLayoutNode.CreateSplitFromChildren(
            GalvaRia.Product.DiyPage.DiyLayoutNode.SplitDirection.Horizontal,
            leftPanel,
            chartColumn,
            MarketLeftColumnRatio);
    }

    private static GalvaRia.Product.DiyPage.DiyLayoutNode CreateMarketOptionBottomChartContainer()
    {
        var container = GalvaRia.Product.DiyPage.DiyLayoutNode.CreateContainer(null, "面板");
        container.Tabs.Add(CreateMarketChartTab(BusinessWidgetKeys.ComboChart, MarketDefaultChartTitle, Periods.trend.Key));
        container.Tabs.Add(CreateMarketChartTab(BusinessWidgetKeys.OptionBuyProfitChart, MarketOptionBuyProfitTitle));
        container.Tabs.Add(CreateMarketChartTab(BusinessWidgetKeys.OptionSellProfitChart, MarketOptionSellProfitTitle));
        container.ActiveTabIndex = 0;
        return container;
    }

    private static GalvaRia.Product.DiyPage.DiyLayoutNode CreateMarketDefaultChartContainer(
        string widgetKey,
        string title,
        string initialPeriodKey = "")
    {
        var container = GalvaRia.Product.DiyPage.DiyLayoutNode.CreateContainer(null, "面板");
        container.Tabs.Add(CreateMarketChartTab(widgetKey, title, initialPeriodKey));
        container.ActiveTabIndex = 0;
        return container;
    }

    /// <summary>
    /// Chart tab in link group "1", the same group name the secondary tabs use, with security
    /// linking on and time linking off. Only chart widgets allowing double-click navigation get a
    /// config; the profit charts get none.
    /// </summary>
    private static GalvaRia.Product.DiyPage.DiyPanelTabEntry CreateMarketChartTab(
        string widgetKey,
        string title,
        string initialPeriodKey = "")
    {
        var tab = new GalvaRia.Product.DiyPage.DiyPanelTabEntry(widgetKey, title)
        {
            GroupName = "1",
            GroupType = GalvaRia.Interface.DiyPage.WidgetGroupType.WithBorder,
            IsLinkSecurity = true,
            IsLinkTime = false
        };
        if (ShouldEnableChartDoubleClickNavigation(widgetKey))
        {
            tab.WidgetConfigJson = CreateComboChartConfigJson(true, initialPeriodKey);
        }

        return tab;
    }

    private static bool ShouldEnableChartDoubleClickNavigation(string widgetKey)
    {
        return string.Equals(widgetKey, BusinessWidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase)
               || string.Equals(widgetKey, BusinessWidgetKeys.OptionTargetTrendChart, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serializes the chart config as a dictionary with the double-click navigation flag and the
    /// initial period key; an empty period key is written as is.
    /// </summary>
    private static string CreateComboChartConfigJson(bool enableDoubleClickNavigate, string initialPeriodKey)
    {
        return JsonHelper.SerializeObjectByModel(new Dictionary<string, object?>
        {
            ["doubleClickNavigateToContractEnabled"] = enableDoubleClickNavigate,
            ["initialPeriodKey"] = initialPeriodKey
        });
    }

    /// <summary>
    /// Left container holding one tab per secondary category, with the first one active.
    /// </summary>
    private static GalvaRia.Product.DiyPage.DiyLayoutNode BuildDockedMarketLeftPanel(string primaryKey)
    {
        var leftContainer = GalvaRia.Product.DiyPage.DiyLayoutNode.CreateContainer(null, "面板");
        leftContainer.Tabs.AddRange(BuildMarketSecondaryTabEntries(primaryKey));
        leftContainer.ActiveTabIndex = 0;
        return leftContainer;
    }

    /// <summary>
    /// One locked navigation tab per secondary label, each carrying a descriptor with the primary
    /// key as passed and the label, plus the delay badge when it applies. ResolveDockedMarketWidget
    /// later reads that descriptor to build the panel.
    /// </summary>
    private static List<GalvaRia.Product.DiyPage.DiyPanelTabEntry> BuildMarketSecondaryTabEntries(string primaryKey)
    {
        var labels = GetMarketSecondaryCategories(primaryKey);
        var tabs = new List<GalvaRia.Product.DiyPage.DiyPanelTabEntry>(labels.Count);
        foreach (var label in labels)
        {
            var showDelayBadge = ShouldShowDelayBadge(primaryKey, label);
            tabs.Add(new GalvaRia.Product.DiyPage.DiyPanelTabEntry(MarketSecondaryPanelWidgetKey, label)
            {
                GroupName = "1",
                GroupType = GalvaRia.Interface.DiyPage.WidgetGroupType.WithBorder,
                IsLinkSecurity = true,
                IsLinkTime = false,
                CanClose = false,
                CanMove = false,
                HeaderPresentation = GalvaRia.Product.DiyPage.DiyPanelTabHeaderPresentation.ModulePrimaryNavigation,
                BadgeText = showDelayBadge ? DelayBadgeText : string.Empty,
                BadgeBrushKey = showDelayBadge ? "Brush.StatusWarning100" : string.Empty,
                WidgetConfigJson = JsonHelper.SerializeObjectByModel(new MarketPanelDescriptor
                {
                    PrimaryKey = primaryKey,
                    SecondaryKey = label
                })
            });
        }

        return tabs;
    }

    /// <summary>
    /// Resolves only secondary navigation tabs and returns null for any other widget key. It reads
    /// the descriptor of the node's active tab through a clamped index, and returns null when that
    /// tab has no config or the descriptor lacks a key.
    /// </summary>
    private Control? ResolveDockedMarketWidget(string widgetKey, GalvaRia.Product.DiyPage.DiyLayoutNode node)
    {
        if (!string.Equals(widgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var activeTab = node.Tabs.Count == 0 ? null : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
        if (string.IsNullOrWhiteSpace(activeTab?.WidgetConfigJson))
        {
            return null;
        }

        var descriptor = JsonHelper.DeserializeObjectByString<MarketPanelDescriptor>(activeTab.WidgetConfigJson);
        if (descriptor == null ||
            string.IsNullOrWhiteSpace(descriptor.PrimaryKey) ||
            string.IsNullOrWhiteSpace(descriptor.SecondaryKey))
        {
            return null;
        }

        return CreateDockedMarketPanelControl(descriptor);
    }

    /// <summary>
    /// Chooses the panel for a descriptor: dedicated widgets for the forex overview, each options
    /// secondary, the futures panorama and the global panorama; every other pair, including an
    /// options secondary not listed here, gets a MarketGridPanelControl.
    /// </summary>
    private Control CreateDockedMarketPanelControl(MarketPanelDescriptor descriptor)
    {
        var primaryKey = NormalizeMarketPrimaryKey(descriptor.PrimaryKey);
        var secondaryKey = NormalizeMarketSecondaryKey(descriptor.SecondaryKey);
        if (primaryKey == PrimaryForex && secondaryKey == SecondaryForexOverview)
        {
            return CreateForexOverviewPanel();
        }

        if (primaryKey == PrimaryOptions)
        {
            if (secondaryKey == SecondaryOptionsOverview)
            {
                return CreateOptionOverviewPanel();
            }
            if (secondaryKey == SecondaryOptionsQuote)
            {
                return CreateOptionPanoramaPanel();
            }
            if (secondaryKey == SecondaryOptionsAnalysis)
            {
                return CreateOptionAnalysisPanel();
            }
            if (secondaryKey == SecondaryOptionsRank)
            {
                return CreateOptionRankPanel();
            }
            if (secondaryKey == SecondaryOptionsWatch)
            {
                return CreateOptionWatchPanel();
            }
            if (secondaryKey == SecondaryTemporaryOption)
            {
                return CreateTemporaryOptionPanel();
            }
            if (secondaryKey == SecondaryOptionScan)
            {
                return CreateOptionScanPanel();
            }
        }

        if (primaryKey == PrimaryFutures && secondaryKey == SecondaryFuturesPanorama)
        {
            return CreateFuturesPanoramaPanel();
        }

        // SecondaryGlobalPanorama has the same text as PrimaryGlobal, so this matches the global
        // tab.
        if (primaryKey == PrimaryGlobal && secondaryKey == PrimaryGlobal)
        {
            return CreateGlobalPanoramaPanel();
        }

        return new MarketGridPanelControl(this, primaryKey, secondaryKey);
    }

    /// <summary>
    /// Forwards selections from a panel to the active page: an initial selection is sent with
    /// SecuritySelectionSource.InitialSelection, grid and observable selections with the default
    /// source. A control implementing several of these interfaces gets one handler for each; null
    /// or bad securities are dropped.
    /// </summary>
    private void BindDockedMarketSelectionBridge(Control control)
    {
        if (control is IInitialSecuritySelectionObservable initialSelectionObservable)
        {
            initialSelectionObservable.InitialSecuritySelectionReady += security =>
                ApplyDockedMarketSecuritySelection(control, security, SecuritySelectionSource.InitialSelection);
        }

        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            gridSelection.SecuritySelectionChanged += (_, _) =>
            {
                var security = gridSelection.SelectedSecurities.FirstOrDefault();
                if (security != null && !Security.IsNullOrBad(security))
                {
                    ApplyDockedMarketSecuritySelection(control, security);
                }
            };
        }

        if (control is ISecuritySelectionObservable securityObservable)
        {
            securityObservable.SecuritySelectionChanged += (_, e) =>
            {
                if (!Security.IsNullOrBad(e.Security))
                {
                    ApplyDockedMarketSecuritySelection(control, e.Security);
                }
            };
        }
    }

    /// <summary>
    /// Applies a selection to the current panel group of the page now in the host, preferring the
    /// contract group scope; a bad security or a page not created yet does nothing.
    /// </summary>
    private void ApplyDockedMarketSecuritySelection(
        Control sourceControl,
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.DataGrid)
    {
        var activeHost = ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
            ? _marketOptionsDiyPage
            : _marketDiyPage;
        if (Security.IsNullOrBad(security) || activeHost == null)
        {
            return;
        }

        activeHost.TryApplyCurrentPanelGroupSecuritySelection(new SecuritySelectionRequest
        {
            SourceControl = sourceControl,
            Security = security,
            PreferredScope = SecuritySelectionScopeKind.ContractGroup,
            SelectionSource = selectionSource
        });
    }

    /// <summary>
    /// Options quote widget created with the BroadcastOutput role and bridged to the page.
    /// </summary>
    private Control CreateOptionPanoramaPanel()
    {
        var panel = CreateOptionPanoramaWidget(SecuritySelectionRole.BroadcastOutput);
        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    /// <summary>
    /// The overview is not bridged to the link group: a selection instead switches the options page
    /// to the quote tab and applies the security there.
    /// </summary>
    private Control CreateOptionOverviewPanel()
    {
        var panel = ModuleHost.CreateWidget(BusinessWidgetKeys.OptionMarketOverview);
        if (panel is ISecuritySelectionObservable observable)
        {
            observable.SecuritySelectionChanged += (_, e) =>
            {
                var security = e.Security;
                if (Security.IsNullOrBad(security))
                {
                    return;
                }

                // 概览中选中合约后切到「期权行情」tab 并带入该合约。
                Dispatcher.UIThread.Post(() =>
                {
                    // Posted at Loaded priority so the tab switch runs after the current event
                    // finishes; if the quote tab cannot be activated the selection is dropped.
                    if (_marketOptionsDiyPage == null ||
                        !_marketOptionsDiyPage.TryActivatePinnedPanelTabByTitle(SecondaryOptionsQuote, restoreFocus: false))
                    {
                        return;
                    }

                    _marketOptionsDiyPage.TryApplyPinnedPanelSecuritySelection(security);
                }, DispatcherPriority.Loaded);
            };
        }

        return panel;
    }

    /// <summary>
    /// The forex overview, option analysis and option scan panels are each a widget bridged to the
    /// page's selection.
    /// </summary>
    private Control CreateForexOverviewPanel()
    {
        var panel = ModuleHost.CreateWidget(BusinessWidgetKeys.ForexOverview);
        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    private Control CreateOptionAnalysisPanel()
    {
        var panel = ModuleHost.CreateWidget(BusinessWidgetKeys.OptionAnalysis);
        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    private Control CreateOptionScanPanel()
    {
        var panel = ModuleHost.CreateWidget(BusinessWidgetKeys.OptionScan);
        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    /// <summary>
    /// Builds the option rank panel: the grid, a kind toolbar on top, a funnel button supplied as
    /// the panel's top-right overlay, and an exchange filter drawer. The saved filter is applied
    /// without refresh before the first block request, so that request already uses the filtered
    /// markets; when IsFullOptionRankSelection reports both selections full nothing is applied
    /// here.
    /// </summary>
    private Control CreateOptionRankPanel()
    {
        var grid = CreateOptionRankGrid();
        BindDockedMarketSelectionBridge(grid);

        var filterConfig = OptionRankFiltering.OptionRankFilterConfigManager.Load();
        if (!IsFullOptionRankSelection(filterConfig.SelectedExchanges, OptionRankFiltering.OptionRankFilterKeys.AllExchanges)
            || !IsFullOptionRankSelection(filterConfig.SelectedOptionKinds, OptionRankFiltering.OptionRankFilterKeys.AllOptionKinds))
        {
            ApplyOptionRankFilter(grid, filterConfig, requestRefresh: false);
        }

        if (grid is ISecurityGrid securityGrid)
        {
            securityGrid.RequestBlockSecurities(DataBlocks.OptionRank);
        }

        // 抽屉内容与同步回调先声明为变量，供筛选按钮回调使用。
        Control? optionRankFilterContent = null;
        Action? syncFilterDrawer = null;
        // Reads optionRankFilterContent and syncFilterDrawer by closure; both are assigned further
        // down, and a click before then does nothing.
        void OpenOptionRankFilterShellDrawer()
        {
            if (optionRankFilterContent == null)
            {
                return;
            }
            // Syncing the checkboxes to the saved config before opening discards unconfirmed ticks
            // from an earlier visit; the same sync is passed as the drawer's cancel action.
            syncFilterDrawer?.Invoke();
            OpenMarketDrawer("期权排名筛选", optionRankFilterContent, syncFilterDrawer, OptionFilterDrawerWidth);
        }

        var root = new OptionRankPanelHost(OpenOptionRankFilterShellDrawer)
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };

        // The funnel highlight follows only the exchange selection, per IsOptionRankFilterActive.
        void UpdateFilterButton()
        {
            root.SetFilterActive(IsOptionRankFilterActive(filterConfig));
        }

        UpdateFilterButton();
        root.Children.Add(BuildOptionRankToolbar(grid, filterConfig, UpdateFilterButton));
        // Row 0 holds the toolbar and row 1 the grid.
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);

        optionRankFilterContent = BuildOptionRankFilterContent(grid, filterConfig, UpdateFilterButton, out syncFilterDrawer);

        // The grid's own filter request opens the same drawer as the funnel button, with the same
        // sync first.
        if (grid is IOptionRankSecurityInterface optionRankGrid)
        {
            optionRankGrid.FilterRequested += (_, _) =>
            {
                syncFilterDrawer?.Invoke();
                OpenMarketDrawer("期权排名筛选", optionRankFilterContent, syncFilterDrawer, OptionFilterDrawerWidth);
            };
        }

        return root;
    }

    /// <summary>
    /// Kind tab item: Text is shown and Value is the stored kind, "all", "C" or "P".
    /// </summary>
    private sealed record OptionRankKindTab(string Text, string Value);

    /// <summary>
    /// Grid hosting the rank panel; it adds no panel menu items but supplies the funnel button as
    /// the panel's top-right overlay.
    /// </summary>
    private sealed class OptionRankPanelHost : Grid, IDiyPanelMenuContributor
    {
        private readonly FxButton _filterButton;

        public OptionRankPanelHost(Action openFilter)
        {
            _filterButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.IconGhost,
                IconKey = FigmaIconKeys.CommonFunnel24,
                IconSize = 16,
                Width = OptionDrawerActionButtonSize,
                MinWidth = OptionDrawerActionButtonSize,
                Height = OptionDrawerActionButtonSize,
                MinHeight = OptionDrawerActionButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Starts in the inactive look; CreateOptionRankPanel sets the real state right after
            // construction.
            SetFilterActive(false);
            _filterButton.Click += (_, _) => openFilter();
        }

        /// <summary>
        /// Switches the icon color, highlight and tooltip between the active and inactive filter
        /// states.
        /// </summary>
        public void SetFilterActive(bool isActive)
        {
            _filterButton.IconFillColorKey = isActive ? "Brush.IconActive" : "Brush.IconSecondary";
            _filterButton.IsIconHighlightEnabled = isActive;
            ToolTip.SetTip(_filterButton, isActive ? "筛选已启用" : "筛选");
        }

        public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
        {
            return null;
        }

        /// <summary>
        /// Removes the button from any earlier parent panel before returning it, since an Avalonia
        /// control can have only one parent and the overlay may be asked for again.
        /// </summary>
        public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
        {
            if (_filterButton.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(_filterButton);
            }

            return _filterButton;
        }
    }

    /// <summary>
    /// 顶部方向切换条：全部 / 认购 / 认沽。
    /// </summary>
    private Control BuildOptionRankToolbar(
        Control grid,
        OptionRankFiltering.OptionRankFilterConfig filterConfig,
        Action updateFilterButton)
    {
        var kindBarBorder = new Border();
        kindBarBorder.SetPaddingMetrics(
            OptionToolbarHorizontalInsetMetric,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);
        BorderExtension.SetBackgroundKey(kindBarBorder, "Brush.SurfaceSecondary");
        // The first selected tab comes from the saved kinds through ResolveOptionRankKindIndex.
        var kindBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Module,
            TypographyComponentKey = "avalonia.navigation.moduleSecondaryTabBar",
            ItemsSource = new List<OptionRankKindTab>
            {
                new("全部", "all"),
                new("认购", "C"),
                new("认沽", "P")
            },
            DisplayMemberPath = nameof(OptionRankKindTab.Text),
            SelectedIndex = ResolveOptionRankKindIndex(filterConfig),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsOverflowEnabled = false
        };
        // 按展开后的理论宽度给固定尺寸，避免测量期的截断。
        var kindBarWidth = Math.Ceiling(kindBar.MeasureExpandedWidth());
        kindBar.Width = kindBarWidth;
        kindBar.MinWidth = kindBarWidth;
        // A kind pick rewrites SelectedOptionKinds, with "all" copying the full kind list, saves
        // the config, applies it with refresh and updates the funnel button.
        kindBar.SelectionChanged += (_, _) =>
        {
            if (kindBar.SelectedItem is not OptionRankKindTab selectedKindTab)
            {
                return;
            }

            filterConfig.SelectedOptionKinds = selectedKindTab.Value == "all"
                ? new List<string>(OptionRankFiltering.OptionRankFilterKeys.AllOptionKinds)
                : new List<string> { selectedKindTab.Value };
            OptionRankFiltering.OptionRankFilterConfigManager.Save(filterConfig);
            ApplyOptionRankFilter(grid, filterConfig, requestRefresh: true);
            updateFilterButton();
        };
        kindBarBorder.Child = kindBar;
        return kindBarBorder;
    }

    /// <summary>
    /// 构造交易所筛选抽屉内容：交易所勾选区与底部操作区。
    /// </summary>
    private Control BuildOptionRankFilterContent(
        Control grid,
        OptionRankFiltering.OptionRankFilterConfig filterConfig,
        Action updateFilterButton,
        out Action syncDrawer)
    {
        var exchangeBoxes = new Dictionary<string, CheckBox>();

        // Reads the checked exchanges into the config, saves it and applies it with refresh; only
        // the confirm button calls this, so ticking boxes alone changes nothing.
        void Apply()
        {
            filterConfig.SelectedExchanges = exchangeBoxes
                .Where(kv => kv.Value.IsChecked == true)
                .Select(kv => kv.Key)
                .ToList();
            OptionRankFiltering.OptionRankFilterConfigManager.Save(filterConfig);
            ApplyOptionRankFilter(grid, filterConfig, requestRefresh: true);
            updateFilterButton();
        }

        var filterRoot = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        var exchangeBorder = BuildOptionRankExchangeContent(filterConfig, exchangeBoxes);
        Grid.SetRow(exchangeBorder, 0);
        filterRoot.Children.Add(exchangeBorder);
        // Confirm applies and closes without the cancel action; cancel closes with runCancelAction
        // set, and the cancel action given at open time is the checkbox sync.
        var footer = BuildOptionRankFilterFooter(
            exchangeBoxes,
            () =>
            {
                Apply();
                CloseMarketDrawer(false);
            },
            () => CloseMarketDrawer(true));
        Grid.SetRow(footer, 1);
        filterRoot.Children.Add(footer);

        // The sync is returned through the out parameter because the panel uses it both before
        // opening the drawer and as its cancel action.
        syncDrawer = () =>
        {
            SyncOptionRankExchangeBoxes(exchangeBoxes, filterConfig);
        };

        return filterRoot;
    }

    /// <summary>
    /// Sets each box from whether its key is in the saved exchanges; a null list counts as all
    /// exchanges, so every box is checked.
    /// </summary>
    private static void SyncOptionRankExchangeBoxes(
        Dictionary<string, CheckBox> exchangeBoxes,
        OptionRankFiltering.OptionRankFilterConfig filterConfig)
    {
        var selectedSet = (filterConfig.SelectedExchanges ?? new List<string>(OptionRankFiltering.OptionRankFilterKeys.AllExchanges)).ToHashSet();
        foreach (var (key, checkBox) in exchangeBoxes)
        {
            checkBox.IsChecked = selectedSet.Contains(key);
        }
    }

    /// <summary>
    /// Lays out one checkbox per exchange key in a fixed order, labelled with the matching
    /// secondary key text and registered in exchangeBoxes by key.
    /// </summary>
    private static Border BuildOptionRankExchangeContent(
        OptionRankFiltering.OptionRankFilterConfig filterConfig,
        Dictionary<string, CheckBox> exchangeBoxes)
    {
        var sectionStack = new StackPanel();
        sectionStack.SetSpacingMetric(ComponentMetricKeys.GapMd);
        sectionStack.Children.Add(OptionFilterDrawerVisuals.CreateSectionTitle("选择交易所"));
        var grid = OptionFilterDrawerVisuals.CreateExchangeCheckBoxGrid();
        var exchanges = new[]
        {
            ("SHFE", SecondaryShfe),
            ("ZCEX", SecondaryCzce),
            ("DCEX", SecondaryDce),
            ("UCFS", SecondaryIne),
            ("GZFE", SecondaryGfex),
            ("CFFE", SecondaryCffex),
            ("SSE", SecondarySse),
            ("SZSE", SecondarySzse)
        };
        for (var i = 0; i < exchanges.Length; i++)
        {
            var (name, label) = exchanges[i];
            var checkBox = OptionFilterDrawerVisuals.CreateExchangeCheckBox(
                label,
                filterConfig.SelectedExchanges?.Contains(name) != false);
            OptionFilterDrawerVisuals.PlaceExchangeCheckBox(checkBox, i);
            grid.Children.Add(checkBox);
            exchangeBoxes[name] = checkBox;
        }

        sectionStack.Children.Add(grid);
        return OptionFilterDrawerVisuals.CreateContentCard(sectionStack, false);
    }

    /// <summary>
    /// Footer with a reset button that ticks every exchange without applying, and cancel and
    /// confirm buttons in its third column.
    /// </summary>
    private static Control BuildOptionRankFilterFooter(
        Dictionary<string, CheckBox> exchangeBoxes,
        Action confirm,
        Action cancel)
    {
        var footerGrid = OptionFilterDrawerVisuals.CreateFooterContainer();
        var resetButton = OptionFilterDrawerVisuals.CreateFooterResetButton();
        resetButton.Click += (_, _) =>
        {
            foreach (var checkBox in exchangeBoxes.Values)
            {
                checkBox.IsChecked = true;
            }
        };
        footerGrid.Children.Add(resetButton);

        var rightActionPanel = OptionFilterDrawerVisuals.CreateFooterActions();
        var cancelButton = OptionFilterDrawerVisuals.CreateFooterCancelButton();
        cancelButton.Click += (_, _) => cancel();
        rightActionPanel.Children.Add(cancelButton);
        var confirmButton = OptionFilterDrawerVisuals.CreateFooterConfirmButton();
        confirmButton.Click += (_, _) => confirm();
        rightActionPanel.Children.Add(confirmButton);
        Grid.SetColumn(rightActionPanel, 2);
        footerGrid.Children.Add(rightActionPanel);
        return footerGrid;
    }

    private static bool IsOptionRankFilterActive(OptionRankFiltering.OptionRankFilterConfig filterConfig)
    {
        // 「已生效」指交易所筛选处于非全选状态；交易方向由顶部快速切换条决定，不计入抽屉筛选的生效判断。
        return !IsFullOptionRankSelection(
            filterConfig.SelectedExchanges,
            OptionRankFiltering.OptionRankFilterKeys.AllExchanges);
    }

    /// <summary>
    /// 把当前方向筛选映射到 kind 切换条的索引：0 全部 / 1 认购 / 2 认沽。
    /// </summary>
    private static int ResolveOptionRankKindIndex(OptionRankFiltering.OptionRankFilterConfig filterConfig)
    {
        // A null kind list counts as all kinds. Example: ["C"] gives 1, ["P"] gives 2, and both,
        // neither or null give 0.
        var selectedKinds = filterConfig.SelectedOptionKinds
                            ?? new List<string>(OptionRankFiltering.OptionRankFilterKeys.AllOptionKinds);
        var includesC = selectedKinds.Contains("C");
        var includesP = selectedKinds.Contains("P");
        if (includesC && !includesP)
        {
            return 1;
        }

        if (!includesC && includesP)
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// 把交易所与方向筛选下发给期权排名 grid：交易所与方向都全选时请求全部期权市场且不做本地过滤，
    /// 否则按所选交易所请求并启用本地二次过滤。
    /// <paramref name="requestRefresh"/> 为 true 时通知 grid 按新筛选刷新。
    /// </summary>
    private static void ApplyOptionRankFilter(
        Control grid,
        OptionRankFiltering.OptionRankFilterConfig cfg,
        bool requestRefresh)
    {
        if (grid is not IOptionRankSecurityInterface optionRankGrid)
        {
            return;
        }

        // Exchange keys become the market set used for matching; a null selection maps the full
        // exchange list.
        var filterMarkets = MapExchangesToMarkets(cfg.SelectedExchanges
                                                  ?? new List<string>(OptionRankFiltering.OptionRankFilterKeys.AllExchanges));
        var kindList = new List<string>(cfg.SelectedOptionKinds ?? new List<string>());

        // "All exchanges" is judged by count alone. A null list means all exchanges, and the
        // market set is then built from the full exchange list.
        var isAllExchanges = cfg.SelectedExchanges == null ||
                             cfg.SelectedExchanges.Count == OptionRankFiltering.OptionRankFilterKeys.AllExchanges.Count;
        // Two or more kinds count as all kinds; with exactly one, singleKind carries it into the
        // feed filter. An empty kind list is neither, so it forces client-side filtering without a
        // kind check.
        var isAllKind = kindList.Count >= 2;
        var singleKind = !isAllKind && kindList.Count == 1 ? kindList[0] : null;

        optionRankGrid.FilterMarketList = filterMarkets;
        optionRankGrid.OptionKindType = kindList;

        // Example: all exchanges with only "C" still forces client-side filtering; requests then
        // go to the mapped markets with the virtual market swapped back by
        // BuildOptionRankRequestMarkets, and the feed filter checks only the kind.
        var forceClientSideFilter = !isAllExchanges || !isAllKind;
        var builderSelectedMarkets = forceClientSideFilter
            ? BuildOptionRankRequestMarkets(filterMarkets)
            : GetAllOptionMarkets();

        if (grid is ISecurityGrid sg)
        {
            sg.LocalMarkets = builderSelectedMarkets;

            // 筛选变化时把排序起点拉回第一页。
            optionRankGrid.SetSortBegin(0);
        }

        optionRankGrid.ForceClientSideFilter = forceClientSideFilter;

        LogHelper.Quote.LogInfo(
            $"[OptionRankFilter] apply exchanges={string.Join(',', cfg.SelectedExchanges ?? new List<string>())}, " +
            $"kinds={string.Join(',', kindList)}, " +
            $"filterMarkets={string.Join(',', filterMarkets)}, " +
            $"requestMarkets={string.Join(',', builderSelectedMarkets)}, " +
            $"requestRefresh={requestRefresh}");

        if (isAllExchanges && isAllKind)
        {
            // 全选时 grid 无需过滤回调。
            optionRankGrid.IsFeedFilterFunc = null;
        }
        else
        {
            // Markets are checked only when the exchange selection is partial; the kind check
            // depends on singleKind.
            var shouldCheckMarket = !isAllExchanges;
            optionRankGrid.IsFeedFilterFunc = security =>
                MatchesOptionFilter(security, filterMarkets, singleKind, shouldCheckMarket);
        }

        // With requestRefresh false only the grid properties change; CreateOptionRankPanel relies
        // on this before its first request.
        if (requestRefresh)
        {
            optionRankGrid.OnFilterChanged();
        }
    }

    /// <summary>
    /// Maps exchange keys to option markets: two keys add two markets each, one adds
    /// ShangNengYuanOptionMarket, and unknown keys are ignored. A null list gives an empty set.
    /// </summary>
    private static HashSet<Market> MapExchangesToMarkets(IList<string> exchanges)
    {
        var markets = new HashSet<Market>();
        if (exchanges == null)
        {
            return markets;
        }

        foreach (var ex in exchanges)
        {
            switch (ex)
            {
                case "CFFE":
                    markets.Add(DataMarkets.IndexOption);
                    break;
                case "SSE":
                    markets.Add(DataMarkets.SHANGFOption);
                    break;
                case "SZSE":
                    markets.Add(DataMarkets.SHENFOption);
                    break;
                case "SHFE":
                    markets.Add(DataMarkets.SHOption);
                    break;
                case "UCFS":
                    markets.Add(ShangNengYuanOptionMarket);
                    break;
                case "ZCEX":
                    markets.Add(DataMarkets.ZZOption);
                    markets.Add(DataMarkets.ZZSOption);
                    break;
                case "DCEX":
                    markets.Add(DataMarkets.DLOption);
                    markets.Add(DataMarkets.DLSOption);
                    break;
                case "GZFE":
                    markets.Add(DataMarkets.GZOption);
                    break;
            }
        }
        return markets;
    }

    /// <summary>
    /// 请求市场集合：上能源虚拟期权市场映射回上期所期权市场，其余市场原样保留。
    /// </summary>
    private static List<Market> BuildOptionRankRequestMarkets(HashSet<Market> filterMarkets)
    {
        // A set, so the virtual market and SHOption selected together become one request market.
        var markets = new HashSet<Market>();
        foreach (var market in filterMarkets)
        {
            if (market.Equals(ShangNengYuanOptionMarket))
            {
                markets.Add(DataMarkets.SHOption);
                continue;
            }

            markets.Add(market);
        }

        return markets.ToList();
    }

    /// <summary>
    /// 本地二次过滤：按需校验交易所市场，方向按当前单选值生效。
    /// </summary>
    private static bool MatchesOptionFilter(Security security, HashSet<Market> markets, string? singleKind, bool shouldCheckMarket)
    {
        // Securities that are not good never pass.
        if (!Security.IsGood(security))
        {
            return false;
        }

        // Matching uses the exchange filter market resolved by OptionSecurityCatalog against the
        // selected set, which still holds ShangNengYuanOptionMarket rather than the request
        // market.
        if (shouldCheckMarket &&
            !markets.Contains(OptionSecurityCatalog.ResolveExchangeFilterMarket(security)))
        {
            return false;
        }

        if (singleKind != null && !string.Equals(ResolveOptionRankKind(security), singleKind, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static string ResolveOptionRankKind(Security security)
    {
        // 优先使用期权元数据中的方向；缺失时依次回退到 CodeModel.OptionSide 与 Code_F.OptionSide。
        if (OptionSecurityCatalog.TryGetOptionMetadata(security, out var metadata)
            && !string.IsNullOrEmpty(metadata.OptionKind))
        {
            return metadata.OptionKind;
        }

        // Any side other than Put is reported as "C".
        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
        if (codeModel != null)
        {
            return codeModel.OptionSide == OptionSide.Put
                ? "P"
                : "C";
        }

        // Without a code model, a code whose product class is not OPTION gives
        // OptionRankUnknownKind.
        var code = new Code_F(security.Code.ToString(), security.Market);
        if (code.ProductClass != ProductClass.OPTION)
        {
            return OptionRankUnknownKind;
        }

        return code.OptionSide == OptionSide.Put
            ? "P"
            : "C";
    }

    /// <summary>
    /// Option watch panel with bridged selections. A filter request opens the view's own drawer
    /// content, whose close callback closes without the cancel action; EnsureLoaded runs after the
    /// handlers are attached.
    /// </summary>
    private Control CreateOptionWatchPanel()
    {
        var view = new OptionWatchBoardView();
        BindDockedMarketSelectionBridge(view);
        view.FilterRequested += (_, _) =>
        {
            // 打开抽屉前先恢复草稿，取消时再次恢复。
            view.RestoreFilterDrawerDraft();

            OpenMarketDrawer(
                "期权异动筛选",
                view.GetFilterDrawerContent(() => CloseMarketDrawer(false)),
                cancelAction: view.RestoreFilterDrawerDraft,
                drawerWidth: OptionFilterDrawerWidth);
        };
        view.EnsureLoaded();
        return view;
    }

    private Control CreateTemporaryOptionPanel()
    {
        var panel = CreateTemporaryOptionWidget();
        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    /// <summary>
    /// Futures panorama of six cells, each a block with a board type, sorted by futures rise
    /// percentage descending. The last cell shows a fixed list of four securities through the
    /// local_securities block, only the first cell pages with the mouse wheel, and no initial
    /// selection is passed.
    /// </summary>
    private Control CreateFuturesPanoramaPanel()
    {
        var quoteField = QuoteFields.futures_rise_percentage;
        const SortOrder sortOrder = SortOrder.Descending;
        IReadOnlyList<Security> overseas = new List<Security>
        {
            new(DataMarkets.UCTF, "YM0Y"),
            new(DataMarkets.ForeignFutures, "NK0W"),
            new(DataMarkets.ForeignFutures, "CN0Y"),
            new(DataMarkets.UCTF, "ZN0W")
        };

        var panel = new MarketPanoramaPanel(new List<MarketPanoramaPanel.PanoramaCellDescriptor>
        {
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "上海商品期货",
                DataBlocks.shang_futures_main,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_COMMON,
                quoteField,
                sortOrder,
                enableMouseWheelPaging: true),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "金融期货",
                DataBlocks.jinrong_futures,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_FINANCE,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "郑州商品期货",
                DataBlocks.zheng_shang_futures_main,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_COMMON,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "境外商品期货",
                DataBlocks.foreign_futures,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_COMMODITY,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "大连商品期货",
                DataBlocks.da_shang_futures_main,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_COMMON,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "境外金融期货",
                DataBlocks.local_securities,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.FUTURES_UCTS,
                quoteField,
                sortOrder,
                localSecurities: overseas)
        }, null);

        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    /// <summary>
    /// Global panorama of six cells on the GLOBAL board, sorted by QuoteFields.zero ascending, with
    /// mouse wheel paging only on the last. It starts from _lastGlobalPanoramaSelectedSecurity and
    /// updates that field on each good selection, so a panorama built later resumes there.
    /// </summary>
    private Control CreateGlobalPanoramaPanel()
    {
        var quoteField = QuoteFields.zero;
        const SortOrder sortOrder = SortOrder.Ascending;
        var panel = new MarketPanoramaPanel(new List<MarketPanoramaPanel.PanoramaCellDescriptor>
        {
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "美洲",
                DataBlocks.GolbalUsa,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "亚太",
                DataBlocks.GolbalAsia,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "欧非中东",
                DataBlocks.GolbalEurope,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "大中华",
                DataBlocks.GolbalBigChina,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "商品",
                DataBlocks.GolbalShangping,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder),
            new MarketPanoramaPanel.PanoramaCellDescriptor(
                "汇率",
                DataBlocks.GolbalExrate,
                global::GalvaRia.Business.SecurityGrid.Definitions.board_type.GLOBAL,
                quoteField,
                sortOrder,
                enableMouseWheelPaging: true)
        }, _lastGlobalPanoramaSelectedSecurity);

        panel.SecuritySelectionChanged += (_, e) =>
        {
            if (!Security.IsNullOrBad(e.Security))
            {
                _lastGlobalPanoramaSelectedSecurity = e.Security;
            }
        };

        BindDockedMarketSelectionBridge(panel);
        return panel;
    }

    /// <summary>
    /// Grid for a pair with its board type, sort and initial block; column settings are off for the
    /// option quote and option watch boards. The cast throws if the helper returns a control that
    /// is not an ISecurityGrid.
    /// </summary>
    private static ISecurityGrid CreateConfiguredMarketGrid(string primaryKey, string secondaryKey)
    {
        var (boardType, quoteField, sortOrder) = ResolveMarketGridView(primaryKey, secondaryKey);
        var block = CreateInitialMarketDataBlock(primaryKey, secondaryKey);
        var isSupportColumnSet = boardType != global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION_TQUOTE &&
                                 boardType != global::GalvaRia.Business.SecurityGrid.Definitions.board_type.OPTION_WATCH;

        return (ISecurityGrid)SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
        {
            ReqBlock = block,
            IsSupportOrderMenuItem = true,
            BoardType = boardType,
            SortField = quoteField,
            SortOrder = sortOrder,
            GridDisplayName = block.name,
            IsSupportColumnSet = isSupportColumnSet
        });
    }

    /// <summary>
    /// Descriptor serialized into each secondary tab's WidgetConfigJson; an empty key makes
    /// ResolveDockedMarketWidget return null and IsValidDockedMarketLayout reject the layout.
    /// </summary>
    private sealed class MarketPanelDescriptor
    {
        public string PrimaryKey { get; set; } = string.Empty;

        public string SecondaryKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Grid panel for one primary/secondary pair: an optional product bar above a security grid. It
    /// loads data once on its first Loaded, then reacts to product picks by reloading or scrolling,
    /// and forwards grid selections to the owner's active page.
    /// </summary>
    private sealed class MarketGridPanelControl : UserControl, IInteractiveResizeAware, IDisposable
    {
        /// <summary>
        /// Left padding of the product bar host; the bar itself has a -8 left margin.
        /// </summary>
        private const double DockedProductBarLeftInset = 13d;
        private readonly MarketPage _owner;
        private readonly string _primaryKey;
        private readonly string _secondaryKey;
        private readonly ISecurityGrid _grid;
        private readonly FxOverflowTabBar _productBar;
        private readonly Border _productHost;
        /// <summary>
        /// _loaded keeps the first load from running twice, _disposed stops it after Dispose, and
        /// _isSyncingProductBar silences product selection events while items are replaced.
        /// </summary>
        private bool _loaded;
        private bool _disposed;
        private bool _isSyncingProductBar;

        internal MarketGridPanelControl(MarketPage owner, string primaryKey, string secondaryKey)
        {
            _owner = owner;
            _primaryKey = primaryKey;
            _secondaryKey = secondaryKey;
            _grid = MarketPage.CreateConfiguredMarketGrid(primaryKey, secondaryKey);
            if (_grid is ISecurityGridSelectionInterface gridSelection)
            {
                gridSelection.SecuritySelectionChanged += OnGridSecuritySelectionChanged;
            }
            _productBar = CreateProductBar();
            _productBar.SelectionChanged += OnProductSelectionChanged;
            _productHost = CreateProductHost(_productBar);
            // Static labels fill the bar at once and show the host only if there are any; OnLoaded
            // replaces them with loaded labels.
            UpdateProductBarItems(MarketPage.GetMarketProductCategories(primaryKey, secondaryKey));
            Content = BuildRoot();
            Loaded += OnLoaded;
        }

        private Control BuildRoot()
        {
            var root = new FxDockPanel();
            DockPanel.SetDock(_productHost, Dock.Top);
            root.Children.Add(_productHost);
            root.Children.Add((Control)_grid);
            return root;
        }

        /// <summary>
        /// Host starts hidden; UpdateProductBarItems shows it only for a non-empty list.
        /// </summary>
        private static Border CreateProductHost(Control child)
        {
            var host = new FxBorder
            {
                Padding = new Thickness(DockedProductBarLeftInset, 0, 0, 8),
                Child = child,
                IsVisible = false
            };
            return host;
        }

        /// <summary>
        /// Secondary-style product bar with an overflow entry labelled by OverflowText.
        /// </summary>
        private static FxOverflowTabBar CreateProductBar()
        {
            return new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.Secondary,
                OverflowText = "更多",
                UseSelectedOverflowText = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(-8, 0, 0, 0)
            };
        }

        /// <summary>
        /// Runs the first load. Pairs that load per product skip the generic load and rely on
        /// LocateProductAsync, unless the refreshed bar has no selection, in which case the generic
        /// load runs after all. Other pairs load first, then the bar is refreshed and the selection
        /// located. UpdateProductBarItems suppresses selection events, so the first locate is
        /// called here. Exceptions are caught and logged because an async void handler cannot pass
        /// them to a caller.
        /// </summary>
        private async void OnLoaded(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }
            if (_loaded)
            {
                return;
            }

            try
            {
                // Set before the first await, so a Loaded raised during loading returns early.
                _loaded = true;

                // 硬编码三级 / 行业分类 / 标准套利面板由 LocateProductAsync 按当前选中项自行加载数据；
                // 仅在没有可选项时才回退到初始数据加载。
                var selfLoadingLocate = MarketPage.HasHardcodedTertiary(_primaryKey, _secondaryKey)
                                        || (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass)
                                        || MarketPage.IsStandardArbitrageSecondary(_primaryKey, _secondaryKey);
                if (!selfLoadingLocate)
                {
                    await LoadInitialMarketDataAsync();
                }

                await RefreshProductBarAsync();
                var product = _productBar.SelectedItem as string ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(product))
                {
                    await LocateProductAsync(product);
                }
                else if (selfLoadingLocate)
                {
                    await LoadInitialMarketDataAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[MarketPage] Load market grid panel failed, primary={_primaryKey}, secondary={_secondaryKey}, ex={ex}");
            }
        }

        /// <summary>
        /// Loads rows for the pair as a whole: a local list for local pairs, otherwise the initial
        /// block request.
        /// </summary>
        private async Task LoadInitialMarketDataAsync()
        {
            if (MarketPage.UseLocalMarketSource(_primaryKey, _secondaryKey))
            {
                await LoadLocalSecuritiesAsync();
            }
            else
            {
                RequestDockedMarketBlock(MarketPage.CreateInitialMarketDataBlock(_primaryKey, _secondaryKey));
            }
        }

        /// <summary>
        /// A user product pick starts a locate without awaiting it; LocateProductAsync catches and
        /// logs its own errors.
        /// </summary>
        private void OnProductSelectionChanged(object? sender, EventArgs e)
        {
            if (_isSyncingProductBar)
            {
                return;
            }
            if (_productBar.SelectedItem is string key)
            {
                _ = LocateProductAsync(key);
            }
        }

        /// <summary>
        /// Forwards the first selected security of this grid to the owner with this panel as the
        /// source.
        /// </summary>
        private void OnGridSecuritySelectionChanged(object? sender, EventArgs e)
        {
            if (_grid is not ISecurityGridSelectionInterface selectionGrid)
            {
                return;
            }

            var security = selectionGrid.SelectedSecurities.FirstOrDefault();
            if (security != null && !Security.IsNullOrBad(security))
            {
                _owner.ApplyDockedMarketSecuritySelection(this, security);
            }
        }

        /// <summary>
        /// Puts the pair's local list into the grid under local_securities with the secondary key
        /// as display name, setting block and list before the request.
        /// </summary>
        private async Task LoadLocalSecuritiesAsync()
        {
            var securities = await _owner.GetLocalMarketSecuritiesAsync(_primaryKey, _secondaryKey);
            _grid.GridBlock = DataBlocks.local_securities;
            _grid.DisplayName = _secondaryKey;
            _grid.OutSetLocalSecurities(securities);
            _grid.RequestBlockSecurities(DataBlocks.local_securities);
        }

        /// <summary>
        /// Reloads product labels by the same cases as LocateProductAsync: hidden bar, hardcoded
        /// labels, industry names, arbitrage varieties with static labels when none come back, and
        /// otherwise names loaded for the block, or static labels for a bad block.
        /// </summary>
        private async Task RefreshProductBarAsync()
        {
            if (!MarketPage.ShouldShowMarketProductBar(_primaryKey, _secondaryKey))
            {
                UpdateProductBarItems(Array.Empty<string>());
                return;
            }

            if (MarketPage.HasHardcodedTertiary(_primaryKey, _secondaryKey))
            {
                UpdateProductBarItems(MarketPage.GetHardcodedTertiaryLabels(_primaryKey, _secondaryKey));
                return;
            }

            if (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass)
            {
                var industries = await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync();
                UpdateProductBarItems(industries.Keys.ToList());
                return;
            }

            if (MarketPage.IsStandardArbitrageSecondary(_primaryKey, _secondaryKey))
            {
                var standardVarieties = await ArbitrageVarietyService.Instance.GetVarietyNamesAsync(
                    MarketPage.CreateMarketDataBlock(_primaryKey, _secondaryKey));
                UpdateProductBarItems(standardVarieties.Count > 0
                    ? standardVarieties
                    : MarketPage.GetMarketProductCategories(_primaryKey, _secondaryKey));
                return;
            }

            var block = MarketPage.CreateMarketDataBlock(_primaryKey, _secondaryKey);
            var items = block.IsBad
                ? MarketPage.GetMarketProductCategories(_primaryKey, _secondaryKey)
                : await _owner.GetMarketProductsAsync(_primaryKey, _secondaryKey, block);
            UpdateProductBarItems(items);
        }

        /// <summary>
        /// Keeps the current selection when it is still listed, else picks the first item or none.
        /// Events are suppressed so this does not start a locate, and the host is shown only for a
        /// non-empty list.
        /// </summary>
        private void UpdateProductBarItems(IReadOnlyList<string> items)
        {
            var current = _productBar.SelectedItem as string ?? string.Empty;
            var selected = items.Contains(current) ? current : items.FirstOrDefault() ?? string.Empty;
            _isSyncingProductBar = true;
            _productBar.ItemsSource = items;
            _productBar.SelectedItem = selected;
            _isSyncingProductBar = false;
            _productHost.IsVisible = items.Count > 0;
        }

        /// <summary>
        /// Loads or moves to a product. Hardcoded pairs load a local list or request the mapped
        /// block, the industry class loads that industry and standard arbitrage loads that variety;
        /// other pairs keep their rows and only scroll to and select the product. Errors are
        /// logged.
        /// </summary>
        private async Task LocateProductAsync(string productKey)
        {
            try
            {
                if (MarketPage.HasHardcodedTertiary(_primaryKey, _secondaryKey))
                {
                    if (MarketPage.IsHardcodedLocalTertiary(_primaryKey, _secondaryKey, productKey))
                    {
                        await LoadHardcodedLocalTertiaryAsync(productKey);
                        return;
                    }

                    RequestDockedMarketBlock(MarketPage.MapHardcodedTertiaryBlock(_primaryKey, _secondaryKey, productKey));
                    return;
                }

                if (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass)
                {
                    await LoadIndustrySecuritiesAsync(productKey);
                    return;
                }

                if (MarketPage.IsStandardArbitrageSecondary(_primaryKey, _secondaryKey))
                {
                    await LoadArbitrageSecuritiesAsync(productKey);
                    return;
                }

                _owner.LocateMarketProduct(_grid, MarketPage.CreateMarketDataBlock(_primaryKey, _secondaryKey), _primaryKey, productKey);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[MarketPage] LocateProductAsync failed, primary={_primaryKey}, secondary={_secondaryKey}, product={productKey}, ex={ex}");
            }
        }

        /// <summary>
        /// Local lists for the two main-contract labels; any other label gives an empty list.
        /// </summary>
        private async Task LoadHardcodedLocalTertiaryAsync(string productKey)
        {
            var securities = productKey switch
            {
                TertiaryAllMainContract => await MainContractClass.Getinstance().GetCacheMainContractSecutiry(),
                TertiaryNightMainContract => await LoadNightMainContractsAsync(),
                _ => new List<Security>()
            };
            SetLocalSecurities(productKey, securities);
        }

        private async Task LoadIndustrySecuritiesAsync(string industryName)
        {
            var securities = await FuturesIndustryClassService.Instance.GetIndustrySecuritiesAsync(industryName);
            SetLocalSecurities(industryName, securities);
        }

        /// <summary>
        /// Loads one arbitrage variety into the grid under the block's name, limiting automatic
        /// selection to once before the rows are set.
        /// </summary>
        private async Task LoadArbitrageSecuritiesAsync(string varietyName)
        {
            var block = MarketPage.CreateMarketDataBlock(_primaryKey, _secondaryKey);
            var securities = await ArbitrageVarietyService.Instance.GetSecuritiesByVarietyAsync(block, varietyName);
            // 套利列表的自动选中只触发一次。
            if (_grid is ISecurityGridSelectionInterface selectionGrid)
            {
                selectionGrid.AutoSelectedOnlyOnce = true;
            }

            SetLocalSecurities(block.name, securities);
        }

        /// <summary>
        /// Main contracts filtered to varieties marked for night trading; InitVariety is awaited
        /// before VarietyInfos is read, and codes whose variety is not found are dropped.
        /// </summary>
        private static async Task<List<Security>> LoadNightMainContractsAsync()
        {
            var mainSecurities = await MainContractClass.Getinstance().GetCacheMainContractSecutiry();
            await VarietyManager.InitVariety();
            return mainSecurities
                .Where(security =>
                {
                    var varietyCode = new Code_F(security.Code.ToString(), security.Market).GetVarietyCode();
                    return VarietyManager.VarietyInfos.TryGetValue(varietyCode, out var varietyInfo) &&
                           varietyInfo.IsNightTrading;
                })
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Sets block, display name and securities before requesting local_securities, so the
        /// request sees the new list.
        /// </summary>
        private void SetLocalSecurities(string displayName, List<Security> securities)
        {
            _grid.GridBlock = DataBlocks.local_securities;
            _grid.DisplayName = displayName;
            _grid.OutSetLocalSecurities(securities);
            _grid.RequestBlockSecurities(DataBlocks.local_securities);
        }

        /// <summary>
        /// Requests a block under its own name; a bad block is ignored and the grid keeps its
        /// current rows.
        /// </summary>
        private void RequestDockedMarketBlock(Block block)
        {
            if (block.IsBad)
            {
                return;
            }

            _grid.DisplayName = block.name;
            _grid.RequestBlockSecurities(block);
        }

        /// <summary>
        /// Interactive resize start and end are passed on to the grid when it supports them.
        /// </summary>
        public void BeginInteractiveResize()
        {
            if (_grid is IInteractiveResizeAware resizeAware)
            {
                resizeAware.BeginInteractiveResize();
            }
        }

        public void EndInteractiveResize()
        {
            if (_grid is IInteractiveResizeAware resizeAware)
            {
                resizeAware.EndInteractiveResize();
            }
        }

        /// <summary>
        /// Detaches the three handlers once and marks the panel disposed, so a later Loaded returns
        /// at once; the grid object itself is not touched.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Loaded -= OnLoaded;
            _productBar.SelectionChanged -= OnProductSelectionChanged;
            if (_grid is ISecurityGridSelectionInterface gridSelection)
            {
                gridSelection.SecuritySelectionChanged -= OnGridSecuritySelectionChanged;
            }
        }
    }
}
