/*
 * Builds the market page: a primary category bar above a host that shows one of two lazily created
 * DIY workspace pages. One page is shared by every non-option category and the other is reserved
 * for options. Each page has a pinned left panel whose tabs are the secondary categories. Every
 * tab stores a JSON descriptor with its primary and secondary key, and ResolveDockedMarketWidget
 * turns the active tab into a market grid panel or a dedicated widget. All keys pass through
 * NormalizeMarketPrimaryKey and NormalizeMarketSecondaryKey, and the normalized keys then choose
 * the data block, grid sort, tertiary product bar and delay badge. Selections made inside panels
 * are forwarded to the current page's panel group, and the unscoped page saves its active primary
 * key to a per-user file when it leaves the visual tree.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Arbitrage;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.Options;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Interface;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Product.OptionRankFiltering;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 行情页：一级导航 -> 二级导航 -> DiyPageContainer。
/// </summary>
internal sealed partial class MarketPage : UserControl
{
    /// <summary>
    /// Attached flag that is set to true only by the style the instance constructor adds for fixed
    /// navigation bars; the class handler registered in the static constructor does the actual
    /// sizing work once the flag turns true.
    /// </summary>
    private static readonly AttachedProperty<bool> UseMarketNavigationSizingProperty =
        AvaloniaProperty.RegisterAttached<FxOverflowTabBar, bool>(
            "UseMarketNavigationSizing",
            typeof(MarketPage),
            defaultValue: false,
            inherits: false,
            defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Keyed weakly by tab bar, so the sizing hooks are installed once per bar and the entry
    /// disappears with the bar. The stored object is only a marker.
    /// </summary>
    private static readonly ConditionalWeakTable<FxOverflowTabBar, object> SizedFixedNavigationBars = new();
    /// <summary>
    /// Marker table that limits the missing-title-header warning to one log entry per tab bar,
    /// however often the bar is reattached.
    /// </summary>
    private static readonly ConditionalWeakTable<FxOverflowTabBar, object> ReportedFixedNavigationHeaderFailures = new();

    /// <summary>
    /// Primary keys are the displayed Chinese labels themselves. The same strings serve as tab
    /// text, persisted state, descriptor JSON and switch labels, so changing one stops saved
    /// layouts and state files from matching it.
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
    /// Secondary and tertiary labels are both tab titles and lookup keys. Several share text (the
    /// global primary and secondary, and the stock index and A-share secondary and tertiary
    /// labels), so a lookup by either constant yields the same string.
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
    private const string SecondaryOptionsOverview = "期权总览";
    private const string SecondaryOptionsQuote = "期权行情";
    private const string SecondaryOptionsAnalysis = "期权分析";
    private const string SecondaryFuturesPanorama = "期货全景";
    private const string SecondaryGlobalPanorama = "环球";
    private const string SecondaryOptionsRank = "期权排名";
    private const string SecondaryOptionsWatch = "期权异动";
    private const string SecondaryTemporaryOption = "临期期权";
    private const string SecondaryOptionScan = "期权扫描";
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
    private const string SecondaryOverseasSgx = "新加坡SGX";
    private const string SecondaryOverseasBmd = "马来西亚BMD";
    private const string OverseasHkexIndex = "指数期货";
    private const string OverseasHkexStock = "股票期货";
    private const string OverseasHkexCommodity = "商品期货";
    private const string OverseasHkexExchange = "汇率期货";
    private const string TertiaryIndexFutures = "股指期货";
    private const string TertiaryCountryFutures = "国债期货";
    private const string TertiaryAllMainContract = "全部期货主力";
    private const string TertiaryNightMainContract = "夜盘主力合约";
    private const string TertiaryShfeNight = "上期所夜盘";
    private const string TertiaryDceNight = "大商所夜盘";
    private const string TertiaryCzceNight = "郑商所夜盘";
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
    /// Widget key of the pinned secondary-panel tabs. Layout validation, widget resolution, the
    /// persistence filter and GetCurrentTabPath all recognise market tabs by this value, compared
    /// case-insensitively in most places.
    /// </summary>
    private const string MarketSecondaryPanelWidgetKey = "__market_page_secondary_panel";
    private const string MarketDefaultChartTitle = "图表";
    private const string MarketDefaultTargetChartTitle = "标的图表";
    private const string MarketOptionBuyProfitTitle = "买入收益图";
    private const string MarketOptionSellProfitTitle = "期权卖出收益";
    /// <summary>
    /// Default drawer width for OpenMarketDrawer; the next constant fixes the square size of the
    /// option-rank funnel button.
    /// </summary>
    private const double OptionFilterDrawerWidth = 400;
    private const double OptionDrawerActionButtonSize = 24;
    private static readonly string OptionToolbarHorizontalInsetMetric = ComponentMetricKeys.PaddingMd;

    /// <summary>
    /// Registers the class handler for the attached sizing flag once per type, so any bar that gets
    /// the fixed-navigation style is configured no matter which MarketPage created it.
    /// </summary>
    static MarketPage()
    {
        // Fires on every change of the flag; only a transition to true does anything, so clearing
        // the flag leaves an already configured bar untouched.
        UseMarketNavigationSizingProperty.Changed.AddClassHandler<FxOverflowTabBar>((tabBar, change) =>
        {
            if (change.NewValue is bool useSizing && useSizing)
            {
                // GetValue runs the factory only when the bar has no entry yet, so the event
                // subscription and the initial sizing happen once per bar even if the flag toggles
                // several times.
                SizedFixedNavigationBars.GetValue(
                    tabBar,
                    bar =>
                    {
                        // Captured per bar. The section setup must happen only once, but it can
                        // succeed only after a MarketPage ancestor exists, so the flag remembers
                        // success across attach events.
                        var configured = false;
                        void ConfigureSizing(bool reportFailure)
                        {
                            if (!configured)
                            {
                                // Before the bar is in a page's visual tree this finds nothing,
                                // and setup is retried on the next attach.
                                var ancestorPage = bar.GetVisualAncestors().OfType<MarketPage>().FirstOrDefault();
                                if (ancestorPage is not null)
                                {
                                    MarketNavigationTabs.ConfigureHushenjingSection(bar, ancestorPage._showPrimaryNavigation);
                                    configured = true;
                                }
                            }

                            // Header sizing is re-run on every call, because the surrounding title
                            // border can be rebuilt between attachments.
                            AutoSizeFixedNavigationHeader(bar, reportFailure);
                        }

                        // Each attachment retries both steps and may log a warning, since by then
                        // the title header markers are expected to exist.
                        bar.AttachedToVisualTree += (_, _) => ConfigureSizing(reportFailure: true);
                        // First call happens while the style is being applied, often before the
                        // bar is attached, so a missing header is not reported here.
                        ConfigureSizing(reportFailure: false);
                        return new object();
                    });
            }
        });
    }

    /// <summary>
    /// 构造默认行情页。
    /// </summary>
    public MarketPage()
        : this(initialPrimaryKey: null, storageScope: null, showPrimaryNavigation: true, workspaceThemeResources: null)
    {
    }

    /// <summary>
    /// 构造嵌入短栏壳层的行情区块；指定一级 key 时不依赖原行情导航栏。
    /// </summary>
    /// <param name="primaryKey">指定初始一级标签。</param>
    /// <param name="storageScope">局部工作区存储范围；为空时沿用默认全局行情布局。</param>
    /// <param name="workspaceThemeResources">App 风格局部主题资源。</param>
    internal MarketPage(
        string? primaryKey,
        string? storageScope,
        MarketWorkspaceThemeResources? workspaceThemeResources = null)
        : this(primaryKey, storageScope, showPrimaryNavigation: false, workspaceThemeResources)
    {
    }

    /// <summary>
    /// 二级导航品种列表缓存。
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<string>> _marketProductCache = [];

    /// <summary>
    /// 二级导航品种到证券的映射缓存。
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, Security>> _marketProductSecurityCache = [];

    /// <summary>
    /// 二级导航品种到列表索引的映射缓存。
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, int>> _marketProductIndexCache = [];

    /// <summary>
    /// 本地自选/持仓证券列表缓存。
    /// </summary>
    private readonly Dictionary<string, List<Security>> _marketLocalSecurityCache = [];

    /// <summary>
    /// 一级导航栏（期货 / 套利 / 外汇 ...）顶部 tab。
    /// </summary>
    private readonly FxOverflowTabBar _marketPrimaryBar;

    /// <summary>
    /// App 风格工作台的局部主题资源。
    /// </summary>
    private readonly MarketWorkspaceThemeResources? _workspaceThemeResources;

    /// <summary>
    /// 当前布局中的一级分类列表。完整行情页为完整分类；近期行情区块暂时固定为活动分类。
    /// </summary>
    private readonly IReadOnlyList<string> _marketPrimaryCategories;

    /// <summary>
    /// 是否在页面内显示行情自己的一级导航栏。
    /// </summary>
    private readonly bool _showPrimaryNavigation;

    /// <summary>
    /// 给新版布局用的共享一级标签缓存。
    /// </summary>
    private string _sharedMarketPrimaryKey = PrimaryFutures;

    /// <summary>
    /// 当前一级标签缓存。
    /// </summary>
    private string _activeMarketPrimaryKey = PrimaryFutures;

    /// <summary>
    /// 行情外壳本地化存储注入的作用域；为空时沿用全局行情布局 key。
    /// </summary>
    private readonly string? _marketStorageScope;

    /// <summary>
    /// 共享一级行情页面的局部化布局 key。
    /// </summary>
    private readonly string _marketSharedStorageKey;

    /// <summary>
    /// 期权独立一级行情页面的局部化布局 key。
    /// </summary>
    private readonly string _marketOptionsStorageKey;

    /// <summary>
    /// 循环防护标记用于防止在事件回调中改变导航状态。
    /// </summary>
    private bool _isSyncingMarketTabs;

    /// <summary>
    /// 记录行情布局激活后，期货模块是否已经完成期货全景兜底定位。
    /// </summary>
    private bool _hasAppliedInitialFuturesSecondarySelection;

    /// <summary>
    /// 最近一次期货模块的有效二级选项卡。
    /// </summary>
    private string? _lastFuturesSecondarySelection;

    private readonly Avalonia.Controls.ContentControl _contentHost = new();
    private double _marketPrimaryTabWidth = double.NaN;
    private int _marketPrimaryTabCount = -1;
    private Security _lastGlobalPanoramaSelectedSecurity = Security.BadSecurity;
    private GalvaRiaWindow? _optionFilterDialog;
    private static readonly SearchValues<char> MojibakeChars = SearchValues.Create("鏈鍏涓閮鑲棣缇娓榛澶濂骞姘閲鎵櫙");

    private static readonly Market ShangNengYuanOptionMarket = Market.Parse("ShangNengYuan_XuNi");

    private sealed class MarketPageState
    {
        public string ActivePrimaryKey { get; set; } = PrimaryFutures;
    }

    private sealed record OptionRankKindTab(string Text, string Value);

    private sealed class MarketPanelDescriptor
    {
        public string PrimaryKey { get; set; } = string.Empty;

        public string SecondaryKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// 初始化行情页外壳视图并连接所有主导航事件。
    /// </summary>
    /// <param name="initialPrimaryKey">指定初始一级标签；为空时保留旧版整页的分类与恢复行为。</param>
    /// <param name="storageScope">局部工作区存储命名空间；为空时沿用默认全局布局。</param>
    /// <param name="showPrimaryNavigation">是否显示行情页自己的一级导航栏。</param>
    private MarketPage(
        string? initialPrimaryKey,
        string? storageScope,
        bool showPrimaryNavigation,
        MarketWorkspaceThemeResources? workspaceThemeResources)
    {
        _workspaceThemeResources = workspaceThemeResources;
        // A blank scope is treated as no scope, so it selects the global storage keys and enables
        // saving in SaveMarketPageState.
        _marketStorageScope = string.IsNullOrWhiteSpace(storageScope) ? null : storageScope;
        // Example: scope "a1" gives "market-page-layout-a1-shared" and
        // "market-page-layout-a1-options"; no scope gives the two global keys.
        _marketSharedStorageKey = _marketStorageScope is null
            ? "market-page-layout-shared"
            : "market-page-layout-" + _marketStorageScope + "-shared";
        _marketOptionsStorageKey = _marketStorageScope is null
            ? "market-page-layout-options"
            : "market-page-layout-" + _marketStorageScope + "-options";
        _showPrimaryNavigation = showPrimaryNavigation;
        // Without an initial key the full page offers futures and overseas only; with one, the
        // page is limited to that single normalized category.
        _marketPrimaryCategories = string.IsNullOrWhiteSpace(initialPrimaryKey)
            ? [PrimaryFutures, PrimaryOverseas]
            : [NormalizeMarketPrimaryKey(initialPrimaryKey)];
        // Lets descendants resolve theme metric expressions bound to this control.
        ThemeMetricAutoBinder.EnableFor(this);
        // Fixed navigation bars inside the DIY panels get a transparent active background, no
        // separators, and the attached flag that triggers the static sizing handler.
        Styles.Add(new Style(selector => selector
            .OfType<FxOverflowTabBar>()
            .Class("diy-fixed-navigation")
            .PropertyEquals(FxOverflowTabBar.VariantProperty, FxOverflowTabBarVariant.Navigation))
        {
            Setters =
            {
                new Setter(FxOverflowTabBar.ActiveBackgroundBrushKeyProperty, "Brush.Transparent"),
                new Setter(FxOverflowTabBar.ShowSeparatorsProperty, false),
                new Setter(UseMarketNavigationSizingProperty, true)
            }
        });
        // Only the no-argument construction path restores the last saved primary key; an embedded
        // page always starts on the requested one.
        _activeMarketPrimaryKey = initialPrimaryKey is null
            ? LoadMarketActivePrimaryKey()
            : NormalizeMarketPrimaryKey(initialPrimaryKey);
        // Guards both paths: a saved or requested key outside the allowed categories falls back to
        // the first category.
        if (!_marketPrimaryCategories.Contains(_activeMarketPrimaryKey))
        {
            _activeMarketPrimaryKey = _marketPrimaryCategories[0];
        }

        // The options category has its own workspace, so it never becomes the shared page's key;
        // the shared key keeps its default of futures.
        if (!string.Equals(_activeMarketPrimaryKey, PrimaryOptions, System.StringComparison.Ordinal))
        {
            _sharedMarketPrimaryKey = _activeMarketPrimaryKey;
        }
        // Created before the header and body are built, because BuildMarketHeader fills this bar
        // and SetMarketTabItems compares against it by reference.
        _marketPrimaryBar = CreateMarketTabBar(ApplyMarketPrimarySelection);

        var layout = new FxDockPanel();
        // Only the app-style workspace supplies a category background; otherwise the panel keeps
        // its theme default.
        if (_workspaceThemeResources is not null)
        {
            layout.Background = _workspaceThemeResources.CategoryContentBrush;
        }
        // The header is docked on top and the body added last so it fills the remaining space.
        var header = BuildMarketHeader();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(BuildMarketBody());
        Content = layout;
        // Saves on detach using the key derived from which page is shown, not the cached field, so
        // the saved value matches what was on screen.
        DetachedFromVisualTree += (_, _) => SaveMarketPageState(GetActiveMarketPrimaryKeyFromContent());
        // Pushes the initial category list and selection into the primary bar once the body
        // exists.
        SyncMarketPrimaryFromContent();
    }

    /// <summary>
    /// Makes the DIY panel title row around a fixed navigation bar auto-sized and pulls it up over
    /// the shell header border; when the markers are missing it optionally logs once.
    /// </summary>
    private static void AutoSizeFixedNavigationHeader(
        FxOverflowTabBar tabBar,
        bool reportFailure = false)
    {
        // The title container and its layout grid are found by CSS-style class names, so the
        // method works only inside the DIY panel template that uses those classes.
        var openedTitleBorder = tabBar.GetVisualAncestors().OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("diy-panel-titlebar-container"));
        var openedTitleLayout = openedTitleBorder?.GetVisualDescendants().OfType<Grid>()
            .FirstOrDefault(grid => grid.Classes.Contains("diy-panel-titlebar-layout-grid"));
        // All three conditions are needed, because the first row's height is overwritten below.
        if (openedTitleBorder is not null &&
            openedTitleLayout is not null &&
            openedTitleLayout.RowDefinitions is { Count: > 0 })
        {
            // Auto row height and NaN border height let the title area grow to the 28-pixel bar
            // set in BindMarketNavigationSizing instead of a fixed template height.
            openedTitleLayout.RowDefinitions[0].Height = GridLength.Auto;
            openedTitleBorder.Height = double.NaN;
            // Example: if the grandparent is a Border with a top thickness of 1, the title gets a
            // top margin of -1 so the two lines overlap; any other grandparent gives 0.
            var compensation = openedTitleBorder.GetVisualParent()?.GetVisualParent() is Border shellHeader
                ? shellHeader.BorderThickness.Top
                : 0;
            openedTitleBorder.Margin = new Thickness(0, -compensation, 0, 4);
            return;
        }

        // TryGetValue and GetValue together form a once-per-bar guard: the first failure adds a
        // marker and logs, later failures find the marker and stay silent.
        if (reportFailure &&
            !ReportedFixedNavigationHeaderFailures.TryGetValue(tabBar, out _))
        {
            ReportedFixedNavigationHeaderFailures.GetValue(tabBar, _ => new object());
            LogHelper.Quote.LogWarn(
                "[MarketPage] Fixed navigation title header markers were not found after visual-tree attachment.");
        }
    }

    /// <summary>
    /// Installs theme-token bindings that compute typography, padding, height and item content
    /// margins for a tab bar, with a separate compact rule set for fixed header bars. The trailing
    /// key arguments list the tokens whose change re-runs the callback.
    /// </summary>
    private static void BindMarketNavigationSizing(
        FxOverflowTabBar tabBar,
        string componentKey,
        string fontSizeKey,
        string lineHeightKey)
    {
        // Captures the bar's original factory before the callback replaces it, so each re-run
        // wraps the original factory once instead of wrapping an already wrapped one.
        var contentFactory = tabBar.ItemContentFactory;
        tabBar.BindThemeTokens(() =>
        {
            // Segmented bars use paired padding; a Navigation variant or the fixed-navigation
            // class selects the compact header rules below.
            var isPaired = tabBar.Variant == FxOverflowTabBarVariant.Segmented;
            var isFixedHeader = tabBar.Variant == FxOverflowTabBarVariant.Navigation ||
                tabBar.Classes.Contains("diy-fixed-navigation");
            // Fixed headers ignore the requested font size and always use the smaller font with a
            // 16-pixel line-height token.
            var resolvedFontSizeKey = isFixedHeader ? FontKeys.Smaller : fontSizeKey;
            var fontSize = Themes.Fonts[resolvedFontSizeKey];
            // For normal bars the line height is at least 1.4 times the font size, rounded up;
            // e.g. a 12-pixel font with a 14-pixel token gives ceil(max(14, 16.8)) = 17.
            var lineHeight = isFixedHeader
                ? MarketNavigationTabs.ResolveLineHeight(resolvedFontSizeKey, LineHeightKeys.Height16)
                : Math.Ceiling(Math.Max(Themes.Fonts[lineHeightKey], fontSize * 1.4));
            // All paddings go through csd, so fractional theme metrics are rounded to whole pixels
            // before they are added together.
            var horizontalPadding = isFixedHeader
                ? MarketPage.csd(ComponentMetricKeys.PaddingMd) + MarketPage.csd(ComponentMetricKeys.PaddingXs)
                : isPaired
                    ? MarketPage.csd(ComponentMetricKeys.PaddingMd)
                    : MarketPage.csd(ComponentMetricKeys.PaddingSm) + MarketPage.csd(ComponentMetricKeys.PaddingXs);
            var verticalPadding = isFixedHeader
                ? 0
                : MarketPage.csd(ComponentMetricKeys.PaddingSm);
            var borderThickness = Math.Max(1, MarketPage.csd(ComponentMetricKeys.BorderSm));
            // Indent of the first tab from the bar edge; the extra 1 accounts for a one-pixel
            // edge. Class-tagged bars use two small paddings, other bars one medium padding.
            var fixedTabIndent = 1 + (tabBar.Classes.Contains("diy-fixed-navigation")
                ? 2 * MarketPage.csd(ComponentMetricKeys.PaddingSm)
                : MarketPage.csd(ComponentMetricKeys.PaddingMd));
            if (isFixedHeader)
            {
                // Keeps indent, border and padding within 12 pixels. Example: PaddingSm 4 gives
                // indent 1 + 8 = 9; with border 1 the padding is capped at max(0, 12 - 9 - 1) = 2.
                horizontalPadding = Math.Min(horizontalPadding, Math.Max(0, 12 - fixedTabIndent - borderThickness));
            }
            // Fixed headers use a fixed 26-pixel item height; otherwise the height is the line
            // height plus vertical padding and border on both sides, e.g. 17 + 2 × (4 + 1) = 27.
            var height = isFixedHeader
                ? 26
                : lineHeight + 2 * (verticalPadding + borderThickness);
            // Typography metrics may be stored under a different component key than size metrics
            // when the bar sets TypographyComponentKey, as the option-rank kind bar does.
            var typographyComponentKey = tabBar.TypographyComponentKey ?? componentKey;
            // Writes the value into the bar's own resources under the component's metric key, so
            // it overrides the theme for this bar only.
            void SetMetric(string key, string property, double value)
            {
                tabBar.Resources[FxComponentThemeTokens.MetricKey(key, property)] = value;
            }

            SetMetric(typographyComponentKey, "FontSize", fontSize);
            SetMetric(typographyComponentKey, "LineHeight", lineHeight);
            SetMetric(typographyComponentKey, "FontWeight", Themes.Fonts[FontWeightKeys.Normal]);
            SetMetric(typographyComponentKey, "ActiveFontWeight", Themes.Fonts[FontWeightKeys.Medium]);
            SetMetric(componentKey, "Height", height);
            SetMetric(componentKey, "Padding.X", horizontalPadding);
            SetMetric(componentKey, "Padding.Y", verticalPadding);
            SetMetric(componentKey, "BorderThickness", borderThickness);

            // Runs after the shared writes, so the fixed header's normal active weight replaces
            // the medium weight set just above.
            if (isFixedHeader)
            {
                SetMetric(typographyComponentKey, "ActiveFontWeight", Themes.Fonts[FontWeightKeys.Normal]);
                SetMetric(componentKey, "Radius.Medium", 3);
                SetMetric(componentKey, "ItemGap", 6);
                tabBar.Margin = new Thickness(0);
            }

            // Fixed headers use fixed 6/1 content insets; segmented bars use the extra-extra-small
            // padding and other bars the medium and small paddings.
            var horizontal = isFixedHeader
                ? 6
                : MarketPage.csd(isPaired ? ComponentMetricKeys.PaddingXxs : ComponentMetricKeys.PaddingMd);
            var vertical = isFixedHeader
                ? 1
                : MarketPage.csd(isPaired ? ComponentMetricKeys.PaddingXxs : ComponentMetricKeys.PaddingSm);
            // Normal navigation bars get a smaller left inset than right; segmented and fixed bars
            // are symmetric before the fixed-header alignment below.
            var contentMargin = new Thickness(
                isPaired || isFixedHeader
                    ? horizontal
                    : MarketPage.csd(ComponentMetricKeys.PaddingSm),
                vertical,
                horizontal,
                vertical);
            // AlignItemStart shifts the content so the first tab text lines up with the indent
            // computed above, counting the padding and border.
            tabBar.ContentMarginOverride = isFixedHeader
                ? MarketNavigationTabs.AlignItemStart(contentMargin, fixedTabIndent, horizontalPadding + borderThickness)
                : contentMargin;
            // Bar height adds the vertical content margin on both sides to the item height; fixed
            // headers use 28, which is the 26-pixel item plus 1 on each side.
            tabBar.Height = isFixedHeader ? 28 : height + 2 * vertical;
            // Fixed headers switch to secondary text, primary text on hover and active, a
            // hover-style active background, no borders and a secondary surface behind the bar.
            if (isFixedHeader)
            {
                tabBar.ForegroundBrushKey = "Brush.TextSecondary";
                tabBar.HoverForegroundBrushKey = "Brush.TextPrimary";
                tabBar.ActiveForegroundBrushKey = "Brush.TextPrimary";
                tabBar.ActiveHoverForegroundBrushKey = "Brush.TextPrimary";
                tabBar.ActiveBackgroundBrushKey = "Brush.SurfaceHover";
                tabBar.UseActiveBackground = true;
                tabBar.UseHoverBackground = true;
                tabBar.ShowActiveBorder = false;
                tabBar.ItemBorderVisibilityProvider = static _ => false;
                ((Grid)tabBar).SetBackgroundKey("Brush.SurfaceSecondary");
            }
            // Wraps the original factory so every TextBlock in a new item gets a line height of at
            // least 1.4 times its own font size, re-evaluated whenever its theme tokens change.
            tabBar.ItemContentFactory = item =>
            {
                var content = contentFactory?.Invoke(item);
                if (content is not null)
                {
                    foreach (var text in content.GetVisualDescendants().OfType<TextBlock>())
                    {
                        text.BindThemeTokens(() =>
                        {
                            text.LineHeight = Math.Ceiling(Math.Max(Themes.Fonts[lineHeightKey], text.FontSize * 1.4));
                        });
                    }
                }
                return content;
            };
        },
        fontSizeKey,
        lineHeightKey,
        FontWeightKeys.Normal,
        FontWeightKeys.Medium,
        ComponentMetricKeys.PaddingXxs,
        ComponentMetricKeys.PaddingXs,
        ComponentMetricKeys.PaddingSm,
        ComponentMetricKeys.PaddingMd,
        ComponentMetricKeys.BorderSm,
        ComponentMetricKeys.GapSm);
    }

    private void SyncMarketPrimaryFromContent()
    {
        UpdateMarketPrimaryStyles();
    }

    private string GetDisplayedMarketPrimaryKey() =>
        GetActiveMarketPrimaryKeyFromContent();

    /// <summary>
    /// 创建期权 T 型报价 Widget，并按指定的选择角色恢复其配置。
    /// </summary>
    private static Control CreateOptionPanoramaWidget(SecuritySelectionRole selectionRole)
    {
        // Restores the T-quote widget with the given selection role and no row double-click
        // action; a widget that does not support persistent config is returned as created.
        var panorama = ModuleHost.CreateWidget(WidgetKeys.OptionTQuote);
        if (panorama is IWidgetPersistentConfigurable configurable)
        {
            configurable.RestoreWidgetConfigJson(JsonHelper.SerializeObjectByModel(new OptionTQuoteWidgetConfig
            {
                SelectionRole = selectionRole,
                RowDoubleClickBehavior = GridRowActivateBehavior.None
            }));
        }

        return panorama;
    }

    private static Control CreateTemporaryOptionWidget()
    {
        return ModuleHost.CreateWidget(WidgetKeys.TemporaryOptionQuote);
    }

    /// <summary>
    /// Creates the primary category bar. Selection changes are forwarded to the given action only
    /// when they come from the user, not from SetMarketTabItems.
    /// </summary>
    private FxOverflowTabBar CreateMarketTabBar(Action<string> selectionAction)
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Navigation,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            UseItemWidthProviderForVisual = true,
            ForegroundBrushKey = "Brush.TextSecondary",
            HoverForegroundBrushKey = "Brush.TextSecondary",
            ActiveForegroundBrushKey = "Brush.TextPrimary",
            ActiveHoverForegroundBrushKey = "Brush.TextPrimary",
            ActiveBackgroundBrushKey = "Brush.SurfaceTertiary2",
            IsOverflowEnabled = false,
            ShowSeparators = false,
            ItemContentHorizontalAlignment = HorizontalAlignment.Left,
            ContentMarginOverride = new Thickness(0, 4, 0, 4)
        };
        // Re-resolved on every theme change, because the active background key differs between the
        // light theme and others.
        tabBar.BindThemeTokens(() =>
        {
            tabBar.ActiveBackgroundBrushKey = ResolveMarketPrimaryActiveBackgroundBrushKey();
        });
        // The first width provider uses the category count at creation and the bar's current
        // bounds; UpdateMarketPrimaryTabWidth replaces it once sizes are known.
        var initialItemCount = GetMarketPrimaryCategories().Count;
        tabBar.ItemWidthProvider = _ => ResolveMarketPrimaryTabWidth(tabBar.Bounds.Width, initialItemCount);
        tabBar.SizeChanged += (_, _) => UpdateMarketPrimaryTabWidth(tabBar);
        // While SetMarketTabItems is replacing items or selection, the flag is set and this
        // handler returns, so programmatic syncs never re-enter ApplyMarketPrimarySelection.
        tabBar.SelectionChanged += (_, _) =>
        {
            if (_isSyncingMarketTabs)
            {
                return;
            }

            if (tabBar.SelectedItem is string key)
            {
                selectionAction(key);
            }
        };
        return tabBar;
    }

    /// <summary>
    /// Theme ids are compared ignoring case; only "ThemeLight" gets the primary surface brush.
    /// </summary>
    private static string ResolveMarketPrimaryActiveBackgroundBrushKey()
    {
        return string.Equals(ThemeManager.Current.CurrentThemeId, "ThemeLight", System.StringComparison.OrdinalIgnoreCase)
            ? "Brush.SurfacePrimary"
            : "Brush.SurfaceTertiary2";
    }

    /// <summary>
    /// 主导航项目宽度仅受项目数量影响；与允许换行的文字尺寸解耦。
    /// </summary>
    private void UpdateMarketPrimaryTabWidth(FxOverflowTabBar tabBar, int? itemCount = null)
    {
        // The result is cached in two fields; a new provider is installed only when the count
        // changes or the width moves by more than half a pixel, which avoids layout churn on small
        // size changes.
        var count = itemCount ?? GetMarketPrimaryCategories().Count;
        var resolvedWidth = ResolveMarketPrimaryTabWidth(tabBar.Bounds.Width, count);
        if (_marketPrimaryTabCount == count &&
            !double.IsNaN(_marketPrimaryTabWidth) &&
            Math.Abs(_marketPrimaryTabWidth - resolvedWidth) <= 0.5)
        {
            return;
        }

        _marketPrimaryTabCount = count;
        _marketPrimaryTabWidth = resolvedWidth;
        // Captures the resolved value so every item gets the same width until the next update.
        tabBar.ItemWidthProvider = _ => resolvedWidth;
    }

    /// <summary>
    /// 行情主导航需要完整显示所有一级分类；容器宽度不足时压缩项目宽度而不是制造滚动。
    /// </summary>
    private static double ResolveMarketPrimaryTabWidth(double containerWidth, int itemCount)
    {
        // A bar not yet measured (width 0) or an empty list gives width 0 instead of dividing by
        // zero.
        if (containerWidth <= 0 || itemCount <= 0)
        {
            return 0;
        }

        // The gap comes from the page tab bar's ItemGap metric, so a theme change alters the
        // computed width at the next size update.
        var itemGap = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey("avalonia.navigation.pageTabBar", "ItemGap"));
        var availableWidth = containerWidth - Math.Max(0, itemCount - 1) * itemGap;
        // Example: width 600, 5 items and a gap of 8 give (600 - 4 × 8) / 5 = 113.6; a wider
        // container is capped at 120 per item.
        return Math.Min(MarketPrimaryTabMaxWidth, Math.Max(0, availableWidth / itemCount));
    }

    /// <summary>
    /// Repairs mis-decoded text first, then maps known labels to themselves. Arbitrage falls back
    /// to futures while no arbitrage entry is visible, unknown keys pass through, and null or blank
    /// becomes empty.
    /// </summary>
    private static string NormalizeMarketPrimaryKey(string? key)
    {
        key = TryNormalizeMojibake(key);
        return key switch
        {
            PrimaryFutures => PrimaryFutures,
            PrimaryOptions => PrimaryOptions,
            PrimaryArbitrage => ArbitrageFeatureHelper.AnyArbitrageEntryVisible
                ? PrimaryArbitrage
                : PrimaryFutures,
            PrimaryForex => PrimaryForex,
            PrimaryGold => PrimaryGold,
            PrimaryOverseas => PrimaryOverseas,
            PrimaryStocks => PrimaryStocks,
            PrimaryGlobal => PrimaryGlobal,
            _ => key ?? string.Empty
        };
    }

    /// <summary>
    /// Every arm returns the value it matched, so the result is the mojibake-repaired key,
    /// including keys not listed here, with empty for null or blank input.
    /// </summary>
    private static string NormalizeMarketSecondaryKey(string? key)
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
            "沪深指数" => "沪深指数",
            "沪深A股" => "沪深A股",
            SecondaryFuturesPanorama => SecondaryFuturesPanorama,
            "环球" => "环球",
            _ => key ?? string.Empty
        };
    }

    /// <summary>
    /// 统一修正历史配置里的乱码键，避免导航值与配置里的乱码标题不一致。
    /// </summary>
    private static string TryNormalizeMojibake(string? key)
    {
        // Blank input is normalized to empty before any matching, so callers never see null back.
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // Only keys containing one of the marker characters are re-encoded, so correct labels are
        // returned unchanged.
        if (!LooksLikeMojibake(key))
        {
            return key;
        }

        try
        {
            // Turns the text back into GB18030 bytes and reads those bytes as UTF-8. If the result
            // is blank, or encoding throws (for example when the code page is unavailable), the
            // original key is returned.
            var repaired = Encoding.UTF8.GetString(Encoding.GetEncoding("GB18030").GetBytes(key));
            return string.IsNullOrWhiteSpace(repaired) ? key : repaired;
        }
        catch
        {
            return key;
        }
    }

    /// <summary>
    /// A single vectorized search over the fixed marker set; any one marker character is enough.
    /// </summary>
    private static bool LooksLikeMojibake(string key) => key.AsSpan().IndexOfAny(MojibakeChars) >= 0;

    private IReadOnlyList<string> GetMarketPrimaryCategories() =>
        _marketPrimaryCategories;

    /// <summary>
    /// Secondary tab lists per primary key. Futures come from the workspace model, arbitrage
    /// depends on feature flags, and unknown keys get an empty list, which layout validation treats
    /// as a broken layout.
    /// </summary>
    private static IReadOnlyList<string> GetMarketSecondaryCategories(string? primaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        return primaryKey switch
        {
            PrimaryFutures => [.. MarketWorkspaceModel.GetNavigableSecondaryTabs(PrimaryFutures)],
            PrimaryOptions => [SecondaryOptionsQuote, SecondaryOptionsOverview, SecondaryOptionsRank, SecondaryOptionsWatch, SecondaryTemporaryOption],
            PrimaryArbitrage => BuildArbitrageSecondaryCategories(),
            PrimaryForex => [SecondaryForexOverview, SecondaryForexBasic, SecondaryForexCross, SecondaryForexReverse],
            PrimaryGold => [SecondarySge, SecondaryLondonGold],
            PrimaryOverseas =>
            [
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
            ],
            PrimaryStocks => ["沪深指数", "沪深A股"],
            PrimaryGlobal => ["环球"],
            _ => []
        };
    }

    /// <summary>
    /// Order here is the tab order: standard exchange spreads first, then the custom entry. With
    /// both flags off the list is empty.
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
            // 自定义套利独立于标准套利品种结构。
            categories.Add(SecondaryDiyArbitrage);
        }

        return categories;
    }

    /// <summary>
    /// True only for the five exchange arbitrage tabs; the custom arbitrage tab and the "套利全景" key
    /// are excluded, so they do not use the arbitrage variety service.
    /// </summary>
    private static bool IsStandardArbitrageSecondary(string primaryKey, string? secondaryKey)
    {
        var normalizedPrimary = NormalizeMarketPrimaryKey(primaryKey);
        if (normalizedPrimary != PrimaryArbitrage)
        {
            return false;
        }

        var normalizedSecondary = NormalizeMarketSecondaryKey(secondaryKey);
        return normalizedSecondary is SecondaryCzceArbitrage or SecondaryDceArbitrage or SecondaryGfexArbitrage
            or SecondaryShfeArbitrage or SecondaryIneArbitrage;
    }

    /// <summary>
    /// 三级栏的默认品种列表：硬编码三级栏直接返回其标签，其余按一级/二级分类给出兜底列表。
    /// </summary>
    private static IReadOnlyList<string> GetMarketProductCategories(string primaryKey, string secondaryKey)
    {
        // Checks run in this order: hidden bar gives an empty list, a hardcoded tertiary table
        // gives its labels, otherwise a per-primary fallback.
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        if (!ShouldShowMarketProductBar(primaryKey, secondaryKey))
        {
            return [];
        }

        if (HasHardcodedTertiary(primaryKey, secondaryKey))
        {
            return GetHardcodedTertiaryLabels(primaryKey, secondaryKey);
        }

        // Every listed options secondary is already hidden by ShouldShowMarketProductBar, so the
        // six-item default list is reached only by option keys outside that set; arbitrage falls
        // back to a single "全部" item.
        return primaryKey switch
        {
            PrimaryOptions => secondaryKey switch
            {
                SecondaryOptionsOverview => [],
                SecondaryOptionsQuote => [],
                SecondaryOptionsAnalysis => [],
                SecondaryOptionsRank => [],
                SecondaryOptionsWatch => [],
                SecondaryTemporaryOption => [],
                SecondaryOptionScan => [],
                _ => ["沪深300", "上证50", "中证1000", "工业硅", "豆粕", "原油"]
            },
            PrimaryArbitrage => ["全部"],
            _ => []
        };
    }

    /// <summary>
    /// 判断当前二级页签是否显示三级品种栏。
    /// </summary>
    private static bool ShouldShowMarketProductBar(string primaryKey, string secondaryKey)
    {
        // Order matters: hardcoded tertiary pairs win over the later futures and options
        // exclusions, and anything not excluded shows the bar; e.g. futures with the SHFE tab
        // reaches the final true.
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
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

        if (primaryKey == PrimaryFutures && secondaryKey == SecondaryIndustryClass)
        {
            return true;
        }

        if (primaryKey == PrimaryFutures &&
            (secondaryKey == SecondaryVolatilityIndex || secondaryKey == SecondaryCommodityIndex))
        {
            return false;
        }

        if (primaryKey == PrimaryOptions && (
            secondaryKey == SecondaryOptionsOverview ||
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

        if (primaryKey == PrimaryGlobal)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both keys are normalized before the tuple lookup, so a repaired mis-decoded title still
    /// finds its table.
    /// </summary>
    private static bool HasHardcodedTertiary(string? primaryKey, string? secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return HardcodedTertiary.ContainsKey((primaryKey, secondaryKey));
    }

    /// <summary>
    /// Returns labels in table order; the first label is what CreateInitialMarketDataBlock and the
    /// product bar select by default.
    /// </summary>
    private static IReadOnlyList<string> GetHardcodedTertiaryLabels(string primaryKey, string? secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return HardcodedTertiary.TryGetValue((primaryKey, secondaryKey), out var labels)
            ? labels.Select(item => item.Item1).ToList()
            : [];
    }

    /// <summary>
    /// Tertiary tabs with fixed labels, each paired with the block that supplies its rows. Both
    /// main-contract labels map to the local-securities block, and LoadHardcodedLocalTertiaryAsync
    /// then chooses the actual list by label.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string, string), IReadOnlyList<(string, Block)>> HardcodedTertiary = new Dictionary<(string, string), IReadOnlyList<(string, Block)>>
    {
        [(PrimaryOverseas, SecondaryOverseasHkex)] =
        [
            (OverseasHkexIndex, ServiceBase.MarketData.Blocks.HongKongFuturesIndex),
            (OverseasHkexStock, ServiceBase.MarketData.Blocks.HongKongFuturesStock),
            (OverseasHkexCommodity, ServiceBase.MarketData.Blocks.HongKongCommodity),
            (OverseasHkexExchange, ServiceBase.MarketData.Blocks.HongKongExchange)
        ],
        [(PrimaryFutures, SecondaryCffex)] =
        [
            (TertiaryIndexFutures, ServiceBase.MarketData.Blocks.index_futures),
            (TertiaryCountryFutures, ServiceBase.MarketData.Blocks.country_futures)
        ],
        [(PrimaryFutures, SecondaryMainContract)] =
        [
            (TertiaryAllMainContract, ServiceBase.MarketData.Blocks.local_securities),
            (TertiaryNightMainContract, ServiceBase.MarketData.Blocks.local_securities)
        ],
        [(PrimaryFutures, SecondaryFuturesNight)] =
        [
            (TertiaryNightMainContract, ServiceBase.MarketData.Blocks.local_securities),
            (TertiaryShfeNight, ServiceBase.MarketData.Blocks.shang_night),
            (TertiaryDceNight, ServiceBase.MarketData.Blocks.da_shang_night),
            (TertiaryCzceNight, ServiceBase.MarketData.Blocks.zheng_shang_night)
        ],
        [(PrimaryStocks, SecondaryHsIndex)] =
        [
            (SecondaryHsIndex, ServiceBase.MarketData.Blocks.sh_sz_index),
            (TertiaryShanghaiSeriesIndex, ServiceBase.MarketData.Blocks.shxl_index),
            (TertiaryCsiSeriesIndex, ServiceBase.MarketData.Blocks.zzxl_index),
            (TertiaryShenzhenSeriesIndex, ServiceBase.MarketData.Blocks.szxl_index)
        ],
        [(PrimaryStocks, SecondaryHsAShare)] =
        [
            (SecondaryHsAShare, ServiceBase.MarketData.Blocks.sh_sz_a),
            (TertiaryShanghaiAShare, ServiceBase.MarketData.Blocks.sh_a),
            (TertiaryShenzhenAShare, ServiceBase.MarketData.Blocks.sz_a),
            (TertiaryChiNext, ServiceBase.MarketData.Blocks.cyb),
            (TertiaryRiskWarning, ServiceBase.MarketData.Blocks.sh_t),
            (TertiaryDelisting, ServiceBase.MarketData.Blocks.sz_t)
        ]
    };

    /// <summary>
    /// Finds the block for a tertiary label; a missing table gives the bad block and an unknown
    /// label gives the first label's block.
    /// </summary>
    private static Block MapHardcodedTertiaryBlock(string primaryKey, string? secondaryKey, string productKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        if (!HardcodedTertiary.TryGetValue((primaryKey, secondaryKey), out var labels))
        {
            return ServiceBase.MarketData.Blocks.bad;
        }

        // 三级名称所属的列表就是它的请求源。
        var block = labels.FirstOrDefault(item => string.Equals(item.Item1, productKey, System.StringComparison.Ordinal)).Item2;
        // FirstOrDefault on a tuple list yields a default tuple whose block is null when no label
        // matches, so the null check leads to the first entry; e.g. an empty product key resolves
        // to the first label's block.
        return block ?? (labels.Count > 0 ? labels[0].Item2 : null) ?? ServiceBase.MarketData.Blocks.bad;
    }

    /// <summary>
    /// A local label's rows are loaded from memory rather than requested from the back end; see
    /// LocateProductAsync.
    /// </summary>
    private static bool IsHardcodedLocalTertiary(string primaryKey, string? secondaryKey, string productKey)
    {
        return MapHardcodedTertiaryBlock(primaryKey, secondaryKey, productKey) == ServiceBase.MarketData.Blocks.local_securities;
    }

    /// <summary>
    /// Hardcoded tertiary pairs pick a block by product label; all others use the secondary-level
    /// block.
    /// </summary>
    private static Block CreateActiveMarketDataBlock(string primaryKey, string? secondaryKey, string? productKey)
    {
        return HasHardcodedTertiary(primaryKey, secondaryKey)
            ? MapHardcodedTertiaryBlock(primaryKey, secondaryKey, productKey ?? string.Empty)
            : CreateMarketDataBlock(primaryKey, secondaryKey);
    }

    /// <summary>
    /// Uses the first hardcoded label, or an empty label that maps straight to the secondary-level
    /// block when no table exists.
    /// </summary>
    private static Block CreateInitialMarketDataBlock(string primaryKey, string? secondaryKey)
    {
        var labels = GetHardcodedTertiaryLabels(primaryKey, secondaryKey);
        var initialLabel = labels.Count > 0 ? labels[0] : string.Empty;
        return CreateActiveMarketDataBlock(primaryKey, secondaryKey, initialLabel);
    }

    private static readonly string MarketNavigationHorizontalInsetMetric = ComponentMetricKeys.PaddingXs;

    private static readonly string MarketNavigationTopPaddingMetric = ComponentMetricKeys.PaddingMd;
    private static readonly string MarketNavigationBottomPaddingMetric = ComponentMetricKeys.PaddingNone;
    private static readonly string MarketNavigationStackSpacingMetric = ComponentMetricKeys.GapXs;
    /// <summary>
    /// Upper limit for each primary tab's width; narrower containers shrink the tabs instead of
    /// scrolling.
    /// </summary>
    private const double MarketPrimaryTabMaxWidth = 120;

    /// <summary>
    /// 生成期权品种/价格排名列表 Widget。
    /// </summary>
    private static Control CreateOptionRankGrid()
    {
        // Option-rank grids sort by transaction volume descending, hide the column settings and
        // show only the futures-order and trade menu items.
        var configModel = new SecurityGridConfigModel
        {
            CurrentPaintGridType = PaintGridType.SecurityPaintGridOptionRank,
            ReqBlock = ServiceBase.MarketData.Blocks.OptionRank,
            BoardType = board_type.option_rank_type,
            SortField = QuoteFields.TransactionVolume,
            SortOrder = SortOrder.Descending,
            GridDisplayName = SecondaryOptionsRank,
            IsSupportColumnSet = false,
            CustomMenuList = [PaintGridMenuType.FutOrder, PaintGridMenuType.TradeMenuItem]
        };
        var grid = SecurityGridHelper.CreateSecurityGridByType(configModel);
        // A null grid is treated as a hard failure, so the panel is never built without its grid.
        if (grid is null)
        {
            throw new InvalidOperationException("期权排名列表 Widget 创建失败。");
        }

        if (grid is ISecurityGrid securityGrid)
        {
            // CreateSecurityGridByType 会把 LocalMarkets 重置为默认市场，
            // 必须在表格创建完后再补全期权市场。
            securityGrid.LocalMarkets = GetAllOptionMarkets();
        }

        return grid;
    }

    /// <summary>
    /// Nine option markets; the same set appears as strings in the fallback of GetOptionMarketCodes
    /// and is the unfiltered request list in ApplyOptionRankFilter.
    /// </summary>
    private static List<Market> GetAllOptionMarkets() =>
    [
        ServiceBase.MarketData.Markets.IndexOption,
        ServiceBase.MarketData.Markets.SHANGFOption,
        ServiceBase.MarketData.Markets.SHENFOption,
        ServiceBase.MarketData.Markets.SHOption,
        ServiceBase.MarketData.Markets.DLOption,
        ServiceBase.MarketData.Markets.DLSOption,
        ServiceBase.MarketData.Markets.ZZOption,
        ServiceBase.MarketData.Markets.ZZSOption,
        ServiceBase.MarketData.Markets.GZOption
    ];

    /// <summary>
    /// 构建两级导航布局。
    /// </summary>
    private Control BuildMarketHeader()
    {
        // Embedded pages keep a zero-height, non-hit-testable placeholder, so the dock layout
        // still has a top child while the primary bar stays detached.
        if (!_showPrimaryNavigation)
        {
            return new FxBorder
            {
                Height = 0,
                IsHitTestVisible = false
            };
        }

        var outer = new FxBorder();
        outer.SetPaddingMetrics(MarketNavigationHorizontalInsetMetric, MarketNavigationTopPaddingMetric, MarketNavigationHorizontalInsetMetric, MarketNavigationBottomPaddingMetric);
        outer.BindBackgroundBrush("Brush.SurfacePanel");
        var stack = new FxStackPanel { Orientation = Orientation.Vertical };
        stack.SetSpacingMetric(MarketNavigationStackSpacingMetric);
        // Fills the bar with its items and selection before it joins the visual tree, using the
        // page derived from the host content.
        SetMarketTabItems(_marketPrimaryBar, GetMarketPrimaryCategories(), GetActiveMarketPrimaryKeyFromContent());
        stack.Children.Add(_marketPrimaryBar);
        outer.Child = stack;
        return outer;
    }

    private Control BuildMarketBody()
    {
        // The initial key chooses the options workspace or the shared one; only the chosen page is
        // created now, the other on first use.
        _contentHost.Content = _activeMarketPrimaryKey == PrimaryOptions ? EnsureMarketOptionsDiyPage() : EnsureMarketDiyPage();
        // Runs after the content is set, because the check reads the active key from the hosted
        // page.
        EnsureInitialFuturesSecondarySelection();
        return _contentHost;
    }

    /// <summary>
    /// Switches the hosted page for a primary key. Options swap in their own page; other keys
    /// rewrite the shared page's pinned tabs, restore or default the futures tab, then save state
    /// and sync the bar.
    /// </summary>
    private void ApplyMarketPrimarySelection(string key)
    {
        key = NormalizeMarketPrimaryKey(key);
        // Recorded before the host content changes, so the futures tab the user left is remembered
        // even when the new category is options.
        CaptureCurrentFuturesSecondarySelection();
        // The options page keeps its own tabs, so only the host content and saved key change; the
        // shared key is left alone for the next switch back.
        if (key == PrimaryOptions)
        {
            _activeMarketPrimaryKey = PrimaryOptions;
            _contentHost.Content = EnsureMarketOptionsDiyPage();
            SaveMarketPageState(_activeMarketPrimaryKey);
            SyncMarketPrimaryFromContent();
            return;
        }

        // Both fields are updated before the page is shown, so
        // GetActiveMarketPrimaryKeyFromContent returns the new key.
        _sharedMarketPrimaryKey = key;
        _activeMarketPrimaryKey = key;
        _contentHost.Content = EnsureMarketDiyPage();
        var tabs = BuildMarketSecondaryTabEntries(key);
        // An empty tab list leaves the previous pinned tabs in place instead of clearing the
        // panel.
        if (tabs.Count > 0)
        {
            EnsureMarketDiyPage().ReplacePinnedPanelTabs(tabs);
        }
        // Returning to futures reopens the last futures tab; only if that fails does the one-time
        // futures panorama default apply.
        if (string.Equals(key, PrimaryFutures, StringComparison.Ordinal) &&
            !RestoreLastFuturesSecondarySelection())
        {
            EnsureInitialFuturesSecondarySelection();
        }
        SaveMarketPageState(_activeMarketPrimaryKey);
        SyncMarketPrimaryFromContent();
    }

    /// <summary>
    /// 期货模块打开后默认切到期货全景；前提是当前布局确实包含这个悬挂页签。
    /// </summary>
    private void EnsureInitialFuturesSecondarySelection()
    {
        // Runs at most once per page lifetime and only while futures is shown. The flag is set
        // only when the resulting tab really is a futures tab, so a failed activation is retried
        // on a later call.
        if (_hasAppliedInitialFuturesSecondarySelection ||
            !string.Equals(GetActiveMarketPrimaryKeyFromContent(), PrimaryFutures, StringComparison.Ordinal))
        {
            return;
        }

        // Activation may fail when the saved layout has no such tab; the current path is read back
        // to see what is active.
        CurrentDiyPage.TryActivateCurrentPanelTabByTitle(SecondaryFuturesPanorama);
        var (currentPrimary, currentSecondary) = GetCurrentTabPath();
        if (string.Equals(currentPrimary, PrimaryFutures, StringComparison.Ordinal) &&
            IsFuturesSecondaryTab(currentSecondary))
        {
            _hasAppliedInitialFuturesSecondarySelection = true;
            _lastFuturesSecondarySelection = currentSecondary;
        }
    }

    /// <summary>
    /// Any valid futures tab counts as the user's choice and suppresses the panorama default
    /// afterwards.
    /// </summary>
    private void CaptureCurrentFuturesSecondarySelection()
    {
        var (currentPrimary, currentSecondary) = GetCurrentTabPath();
        if (!string.Equals(currentPrimary, PrimaryFutures, StringComparison.Ordinal) ||
            !IsFuturesSecondaryTab(currentSecondary))
        {
            return;
        }

        _hasAppliedInitialFuturesSecondarySelection = true;
        _lastFuturesSecondarySelection = currentSecondary;
    }

    /// <summary>
    /// Fails when no futures tab was recorded or the current layout no longer has a tab with that
    /// title.
    /// </summary>
    private bool RestoreLastFuturesSecondarySelection()
    {
        if (!IsFuturesSecondaryTab(_lastFuturesSecondarySelection) ||
            !CurrentDiyPage.TryActivateCurrentPanelTabByTitle(_lastFuturesSecondarySelection!))
        {
            return false;
        }

        _hasAppliedInitialFuturesSecondarySelection = true;
        return true;
    }

    /// <summary>
    /// Checks membership in the current futures tab list, so a tab removed from the workspace model
    /// no longer counts.
    /// </summary>
    private static bool IsFuturesSecondaryTab(string? secondaryTab)
    {
        return secondaryTab is not null &&
            GetMarketSecondaryCategories(PrimaryFutures).Contains(secondaryTab, StringComparer.Ordinal);
    }

    /// <summary>
    /// 外部按一级和二级名称打开行情产品页。标题保留原文，使布局配置和旧页签标题保持一致。
    /// </summary>
    public bool TryNavigateToTab(string? primaryKey, string? secondaryKey)
    {
        // Both keys must be non-blank and, after normalization, belong to this page's categories;
        // e.g. an embedded futures-only page rejects an overseas request.
        if (string.IsNullOrWhiteSpace(primaryKey) || string.IsNullOrWhiteSpace(secondaryKey))
        {
            return false;
        }

        var normalizedPrimary = NormalizeMarketPrimaryKey(primaryKey);
        var normalizedSecondary = NormalizeMarketSecondaryKey(secondaryKey);
        if (!GetMarketPrimaryCategories().Contains(normalizedPrimary) ||
            !GetMarketSecondaryCategories(normalizedPrimary).Contains(normalizedSecondary))
        {
            return false;
        }

        // 行情外壳自己保存一级/二级状态，这里复用相同的标题激活路径。
        ApplyMarketPrimarySelection(normalizedPrimary);
        var activated = CurrentDiyPage.TryActivateCurrentPanelTabByTitle(
            normalizedSecondary);
        // A successful futures navigation also counts as the user's futures choice, so later
        // switches return to it.
        if (activated && string.Equals(normalizedPrimary, PrimaryFutures, StringComparison.Ordinal))
        {
            _hasAppliedInitialFuturesSecondarySelection = true;
            _lastFuturesSecondarySelection = normalizedSecondary;
        }

        return activated;
    }

    /// <summary>
    /// 返回当前的一级分类与二级页签标题。
    /// </summary>
    public (string PrimaryKey, string SecondaryKey) GetCurrentTabPath()
    {
        // The secondary key is the active pinned-tab title, so it reflects the normalized title
        // written during layout validation.
        var primaryKey = GetActiveMarketPrimaryKeyFromContent();
        var secondaryKey = CurrentDiyPage.GetCurrentPanelTabTitleByWidgetKey(MarketSecondaryPanelWidgetKey);
        return (primaryKey, secondaryKey);
    }

    /// <summary>
    /// 刷新当前内容中所有图表的偏好设置。
    /// </summary>
    public void RefreshQuoteRightChartPreferences()
    {
        // Re-syncs the primary bar first, then asks every chart under the hosted page, at any
        // depth, to reload its preferences.
        SyncMarketPrimaryFromContent();
        if (_contentHost.Content is not Control root)
        {
            return;
        }

        foreach (var refreshable in root.GetVisualDescendants().OfType<IChartPreferenceRefreshable>())
        {
            refreshable.RefreshChartPreferences();
        }
    }

    /// <summary>
    /// 判断行情页当前是否应改走本地品种分组。
    /// </summary>
    private static bool UseLocalMarketSource(string? primaryKey, string? secondaryKey)
    {
        // True for futures main-contract, commodity index and industry tabs, for the options quote
        // and three exchange tabs, and for the standard arbitrage tabs; these load security lists
        // locally instead of through a back-end block.
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        if (primaryKey == PrimaryFutures)
        {
            return secondaryKey == SecondaryMainContract
                || secondaryKey == SecondaryCommodityIndex
                || secondaryKey == SecondaryIndustryClass;
        }

        if (primaryKey == PrimaryOptions)
        {
            return secondaryKey == SecondaryOptionsQuote
                || secondaryKey == SecondaryCffex
                || secondaryKey == SecondarySse
                || secondaryKey == SecondarySzse;
        }

        return IsStandardArbitrageSecondary(primaryKey, secondaryKey);
    }

    /// <summary>
    /// 获取本地分组的品种列表（主力合约 / 商品指数 / 行业分类）。
    /// 直接复用 FuturesIndustryClassService 的本地语义来源。
    /// </summary>
    private async Task<List<Security>> GetLocalMarketSecuritiesAsync(string primaryKey, string secondaryKey)
    {
        // Standard arbitrage lists come from the arbitrage service on each call and bypass the
        // local cache below.
        if (IsStandardArbitrageSecondary(primaryKey, secondaryKey))
        {
            return (await ArbitrageVarietyService.Instance.GetBlockSecuritiesAsync(
                    MapMarketBlock(NormalizeMarketPrimaryKey(primaryKey), NormalizeMarketSecondaryKey(secondaryKey))))
                .ToList();
        }

        // Cache key is "primary|secondary"; the keys are used as passed, so callers pass
        // normalized keys to share entries.
        var cacheKey = BuildLocalSecurityCacheKey(primaryKey, secondaryKey);
        if (_marketLocalSecurityCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // The industry arm applies only when the industry dictionary is non-empty; otherwise the
        // default arm returns an empty list.
        var securities = secondaryKey switch
        {
            SecondaryMainContract =>
                await MainContractClass.Getinstance().GetCacheMainContractSecutiry(),
            SecondaryCommodityIndex =>
                await FuturesIndustryClassService.Instance.GetCommodityIndexSecuritiesAsync(),
            SecondaryIndustryClass when
                (await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync()).Count > 0 =>
                await LoadAllIndustrySecuritiesAsync(),
            SecondaryCffex =>
                GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondaryCffex)),
            SecondarySse =>
                GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondarySse)),
            SecondarySzse =>
                GetSecuritiesByMarketCodes(GetOptionMarketCodes(SecondarySzse)),
            _ => []
        };
        // Results are cached whatever their size, so an empty list is also kept and later calls
        // return it without retrying.
        _marketLocalSecurityCache[cacheKey] = securities;
        return securities;
    }

    /// <summary>
    /// Visits industries in dictionary order and keeps the first occurrence of each security, so a
    /// contract listed in several industries appears once.
    /// </summary>
    private static async Task<List<Security>> LoadAllIndustrySecuritiesAsync()
    {
        var industries = await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync();
        var result = new List<Security>();
        var seen = new HashSet<Security>();
        foreach (var industryName in industries.Keys)
        {
            var securities = await FuturesIndustryClassService.Instance.GetIndustrySecuritiesAsync(industryName);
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

    private static string BuildLocalSecurityCacheKey(string primaryKey, string? secondaryKey) => primaryKey + "|" + secondaryKey;

    /// <summary>
    /// 按市场代码列表从 CodeDB 组装本地证券列表。
    /// </summary>
    private static List<Security> GetSecuritiesByMarketCodes(IEnumerable<string> marketCodes)
    {
        // Duplicates are detected by "market:code", and rows with a blank code or market are
        // skipped.
        var seen = new HashSet<string>();
        var result = new List<Security>();
        var models = CodeDB.QueryByMarketCodes(marketCodes.Distinct().ToList());
        foreach (var model in models)
        {
            if (string.IsNullOrWhiteSpace(model?.Code) || string.IsNullOrWhiteSpace(model.MarketCode))
            {
                continue;
            }

            var key = model.MarketCode + ":" + model.Code;
            if (!seen.Add(key))
            {
                continue;
            }

            result.Add(new Security(model.MarketCode, new Code(model.Code)));
        }

        return result;
    }

    /// <summary>
    /// 将期权二级页签映射到本地 market 代码列表。
    /// </summary>
    private static List<string> GetOptionMarketCodes(string? secondaryKey)
    {
        // Each exchange tab maps to one market; any other key, including null, maps to all nine
        // option markets.
        return NormalizeMarketSecondaryKey(secondaryKey) switch
        {
            SecondaryCffex => [ServiceBase.MarketData.Markets.IndexOption.ToString()],
            SecondarySse => [ServiceBase.MarketData.Markets.SHANGFOption.ToString()],
            SecondarySzse => [ServiceBase.MarketData.Markets.SHENFOption.ToString()],
            _ =>
            [
                ServiceBase.MarketData.Markets.SHANGFOption.ToString(),
                ServiceBase.MarketData.Markets.SHENFOption.ToString(),
                ServiceBase.MarketData.Markets.IndexOption.ToString(),
                ServiceBase.MarketData.Markets.SHOption.ToString(),
                ServiceBase.MarketData.Markets.DLOption.ToString(),
                ServiceBase.MarketData.Markets.DLSOption.ToString(),
                ServiceBase.MarketData.Markets.ZZOption.ToString(),
                ServiceBase.MarketData.Markets.ZZSOption.ToString(),
                ServiceBase.MarketData.Markets.GZOption.ToString()
            ]
        };
    }

    /// <summary>
    /// 创建当前二级页签对应的主数据源块。本地分组直接映射为本地伪块。
    /// </summary>
    private static Block CreateMarketDataBlock(string primaryKey, string? secondaryKey)
    {
        // Local groups get a negative pseudo block whose id differs per group, so product caches
        // keyed by block id stay separate; remote tabs and standard arbitrage map to real blocks.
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

        // The futures-only cases are guarded by the primary key because the same secondary text
        // can appear under options, where the CFFEX tab gets its own id.
        switch (secondaryKey)
        {
            case SecondaryMainContract when primaryKey == PrimaryFutures:
                return new Block(-915, secondaryKey);
            case SecondaryCommodityIndex when primaryKey == PrimaryFutures:
                return new Block(-916, secondaryKey);
            case SecondaryIndustryClass when primaryKey == PrimaryFutures:
                return new Block(-917, secondaryKey);
            case SecondaryOptionsQuote:
                return new Block(-911, secondaryKey);
            case SecondaryCffex when primaryKey == PrimaryOptions:
                return new Block(-912, secondaryKey);
            case SecondarySse:
                return new Block(-913, secondaryKey);
            case SecondarySzse:
                return new Block(-914, secondaryKey);
            default:
                return new Block(-999, secondaryKey);
        }
    }

    /// <summary>
    /// 二级导航 -> 后端主数据源 block 映射。
    /// </summary>
    private static Block MapMarketBlock(string primaryKey, string? secondaryKey)
    {
        // Unknown futures secondaries fall back to the DCE futures block, unknown arbitrage to the
        // bad block, and unknown primaries to the DCE futures block.
        return primaryKey switch
        {
            PrimaryFutures => secondaryKey switch
            {
                SecondaryCffex => ServiceBase.MarketData.Blocks.jinrong_futures,
                SecondaryShfe => ServiceBase.MarketData.Blocks.shang_futures,
                SecondaryIne => ServiceBase.MarketData.Blocks.ShanghaiEngery,
                SecondaryDce => ServiceBase.MarketData.Blocks.da_shang_futures,
                SecondaryCzce => ServiceBase.MarketData.Blocks.zheng_shang_futures,
                SecondaryGfex => ServiceBase.MarketData.Blocks.guang_futures,
                SecondaryDceAvgPrice => ServiceBase.MarketData.Blocks.da_shang_avg_futures,
                SecondaryVolatilityIndex => ServiceBase.MarketData.Blocks.VIX,
                _ => ServiceBase.MarketData.Blocks.da_shang_futures
            },
            PrimaryOptions => secondaryKey switch
            {
                SecondaryOptionsWatch => ServiceBase.MarketData.Blocks.OptionWatchAssist,
                _ => ServiceBase.MarketData.Blocks.OptionRank
            },
            PrimaryArbitrage => secondaryKey switch
            {
                SecondaryCzceArbitrage => ServiceBase.MarketData.Blocks.ZSTL,
                SecondaryDceArbitrage => ServiceBase.MarketData.Blocks.DSTL,
                SecondaryGfexArbitrage => ServiceBase.MarketData.Blocks.GQTL,
                SecondaryShfeArbitrage => ServiceBase.MarketData.Blocks.SHTL,
                SecondaryIneArbitrage => ServiceBase.MarketData.Blocks.SNETL,
                _ => ServiceBase.MarketData.Blocks.bad
            },
            PrimaryForex => secondaryKey switch
            {
                SecondaryForexBasic => ServiceBase.MarketData.Blocks.basic_foregin_exchange,
                SecondaryForexCross => ServiceBase.MarketData.Blocks.cross_foregin_exchange,
                SecondaryForexReverse => ServiceBase.MarketData.Blocks.reverse_foregin_exchange,
                _ => ServiceBase.MarketData.Blocks.basic_foregin_exchange
            },
            PrimaryGold => secondaryKey switch
            {
                SecondarySge => ServiceBase.MarketData.Blocks.shanghai_gold_exchange,
                SecondaryLondonGold => ServiceBase.MarketData.Blocks.london_gold_exchange,
                _ => ServiceBase.MarketData.Blocks.shanghai_gold_exchange
            },
            PrimaryOverseas => secondaryKey switch
            {
                SecondaryOverseasCme => ServiceBase.MarketData.Blocks.Chicago_CME,
                SecondaryOverseasNymex => ServiceBase.MarketData.Blocks.NewYork_Nymex,
                SecondaryOverseasComex => ServiceBase.MarketData.Blocks.NewYork_Comex,
                SecondaryOverseasCbot => ServiceBase.MarketData.Blocks.Chicago_Cbot,
                SecondaryOverseasNyIce => ServiceBase.MarketData.Blocks.NewYork_Ice,
                SecondaryOverseasLondonIce => ServiceBase.MarketData.Blocks.London_Ice,
                SecondaryOverseasLme => ServiceBase.MarketData.Blocks.London_Lme,
                SecondaryOverseasHkex => ServiceBase.MarketData.Blocks.HongKongFutures,
                SecondaryOverseasSgx => ServiceBase.MarketData.Blocks.Singapore_Sgx,
                SecondaryOverseasBmd => ServiceBase.MarketData.Blocks.Malaysia_Bmd,
                _ => ServiceBase.MarketData.Blocks.foreign_futures
            },
            _ => ServiceBase.MarketData.Blocks.da_shang_futures
        };
    }

    /// <summary>
    /// 一部分二级导航页保留数据源原有顺序，而不是再次排序。
    /// </summary>
    private static bool ShouldPreserveFuturesSourceOrder(string? secondaryKey)
    {
        // These futures tabs keep the order their source returns; ResolveMarketGridView pairs them
        // with the zero sort field.
        return secondaryKey == SecondaryMainContract
            || secondaryKey == SecondaryIndustryClass
            || secondaryKey == SecondaryFuturesNight;
    }

    /// <summary>
    /// 行情页各二级页签对应的表格视图、排序字段与排序方向。
    /// </summary>
    private static (board_type BoardType, QuoteField SortField, SortOrder SortOrder) ResolveMarketGridView(
        string primaryKey,
        string? secondaryKey)
    {
        // Arms are tried top to bottom, so the option-watch arm must precede the general options
        // arm and the London gold arm the general gold arm; the futures cases are guard clauses
        // after all tuple patterns.
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return (primaryKey, secondaryKey) switch
        {
            (PrimaryOptions, SecondaryOptionsWatch) =>
                (board_type.option_watch_type, QuoteFields.TransactionVolume, SortOrder.Descending),
            (PrimaryOptions, _) =>
                (board_type.option_rank_type, QuoteFields.TransactionVolume, SortOrder.Descending),
            (PrimaryArbitrage, _) =>
                (board_type.MultipleContract, QuoteFields.original_code, SortOrder.Ascending),
            (PrimaryForex, _) =>
                (board_type.foreign_exchange_type, QuoteFields.full_code, SortOrder.Ascending),
            (PrimaryGold, SecondaryLondonGold) =>
                (board_type.london_gold_type, QuoteFields.full_code, SortOrder.Ascending),
            (PrimaryGold, _) =>
                (board_type.shanghai_gold_type, QuoteFields.full_code, SortOrder.Ascending),
            (PrimaryOverseas, _) =>
                (board_type.Internation_All, QuoteFields.full_code, SortOrder.Ascending),
            (PrimaryStocks, "沪深指数") =>
                (board_type.index_type, QuoteFields.full_code, SortOrder.Ascending),
            (PrimaryStocks, _) =>
                (board_type.default_type, QuoteFields.rise_percentage, SortOrder.Descending),
            _ when primaryKey == PrimaryFutures && ShouldPreserveFuturesSourceOrder(secondaryKey) =>
                (board_type.Internation_All, QuoteFields.zero, SortOrder.Ascending),
            _ when primaryKey == PrimaryFutures && secondaryKey == SecondaryCommodityIndex =>
                (board_type.commodityindex_futures, QuoteFields.full_code, SortOrder.Ascending),
            _ when primaryKey == PrimaryFutures && secondaryKey == SecondaryCffex =>
                (board_type.index_futures, QuoteFields.full_code, SortOrder.Ascending),
            _ =>
                (board_type.Internation_All, QuoteFields.full_code, SortOrder.Ascending)
        };
    }

    /// <summary>
    /// 获取二级页签下的三级品种列表；结果按 block 缓存，失败时回退到默认品种列表。
    /// </summary>
    private async Task<IReadOnlyList<string>> GetMarketProductsAsync(string primaryKey, string? secondaryKey, Block block)
    {
        // The fallback list is computed first so every early exit and failure path can return it.
        var fallbackItems = GetMarketProductCategories(primaryKey, secondaryKey);
        // Stock tabs always use their fixed labels and never query the back end or touch the
        // cache.
        if (primaryKey == PrimaryStocks)
        {
            return fallbackItems;
        }

        // Only non-empty cache entries are reused; caches are keyed by block id, so two tabs
        // sharing a block share their product list.
        if (_marketProductCache.TryGetValue(block.id, out var cached) && cached.Count > 0)
        {
            return cached;
        }

        try
        {
            // Local groups load from memory; others ask for the block's securities sorted by full
            // code ascending, and a null reply becomes an empty list.
            var securities = UseLocalMarketSource(primaryKey, secondaryKey)
                ? await GetLocalMarketSecuritiesAsync(primaryKey, secondaryKey)
                : (await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(block, new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.full_code)))?.securities
                  ?? [];
            // No securities means nothing to name, so the fallback is returned and nothing is
            // cached, letting a later call try again.
            if (securities.Count == 0)
            {
                return fallbackItems;
            }

            var quoteCore = ServiceLocator.GetService<GalvaRia.Interface.Quote.IQuoteDataCore>();
            var reply = await quoteCore.RequestRealtimeV2(securities, [QuoteFields.security_name]);
            // Only security names are requested; arbitrage entries keep their names without
            // contract-month trimming.
            var (items, securityMap, indexMap) = BuildMarketProductEntries(reply?.data, block, primaryKey == PrimaryArbitrage);
            if (items.Count == 0)
            {
                // If naming produced nothing the fallback is cached instead, so the bar still
                // shows items and later calls skip the request.
                items = [.. fallbackItems];
            }

            _marketProductCache[block.id] = items;
            _marketProductSecurityCache[block.id] = securityMap;
            _marketProductIndexCache[block.id] = indexMap;
            return items;
        }
        catch
        {
            return fallbackItems;
        }
    }

    /// <summary>
    /// 在表格中定位三级品种：已显示时直接选中，否则选中并滚动到其所在位置。
    /// </summary>
    private Security LocateMarketProduct(ISecurityGrid grid, Block block, string primaryKey, string productKey)
    {
        // Returns the security only when it was selected and scrolled into view; the caller
        // forwards a selection only in that case.
        if (grid is not ISecurityGridSelectionInterface selectionGrid || string.IsNullOrWhiteSpace(productKey))
        {
            return Security.BadSecurity;
        }

        var (targetSecurity, cachedIndex) = ResolveMarketProductSecurity(
            block,
            primaryKey,
            grid.DisplayedSecurities,
            productKey);
        if (Security.IsNullOrBad(targetSecurity))
        {
            return Security.BadSecurity;
        }

        // The grid's full list, when available, gives the true scroll index; otherwise the index
        // cached when the product bar was built is used.
        var fullSecurities = grid.CachedFullSecurityList;
        var resolvedIndex = fullSecurities is not null && fullSecurities.Count > 0
            ? fullSecurities.IndexOf(targetSecurity)
            : cachedIndex;

        // An already visible row is just selected; BadSecurity is returned so LocateProductAsync
        // does not forward a selection on its own.
        if (grid.DisplayedSecurities.Contains(targetSecurity))
        {
            selectionGrid.SetSelectedSecurity(targetSecurity, -1);
            return Security.BadSecurity;
        }

        // Scrolling needs a valid index and a grid that exposes its scrollbar; otherwise nothing
        // is selected.
        if (resolvedIndex >= 0 && grid is ISecurityGridScrollBar scrollGrid)
        {
            selectionGrid.SetSelectedSecurity(targetSecurity, -1);
            scrollGrid.SetScrollbarValue(resolvedIndex, false);
            return targetSecurity;
        }

        return Security.BadSecurity;
    }

    private (Security Security, int Index) ResolveMarketProductSecurity(
        Block block,
        string primaryKey,
        List<Security>? displayedSecurities,
        string productKey)
    {
        // Cached lookups come from BuildMarketProductEntries for the same block; the index is -1
        // when no index entry exists.
        if (_marketProductSecurityCache.TryGetValue(block.id, out var securityMap) &&
            securityMap.TryGetValue(productKey, out var cachedSecurity))
        {
            var cachedIndex = -1;
            return _marketProductIndexCache.TryGetValue(block.id, out var indexMap) &&
                indexMap.TryGetValue(productKey, out var index)
                ? (cachedSecurity, index)
                : (cachedSecurity, cachedIndex);
        }

        // Fallback scan of displayed rows, naming each with no display name; the first row whose
        // normalized name equals the product key wins.
        var outputSecurities = displayedSecurities ?? [];
        for (var index = 0; index < outputSecurities.Count; index++)
        {
            var security = outputSecurities[index];
            if (NormalizeMarketProductName(
                    security,
                    rawDisplayName: null,
                    block,
                    isArbitrage: primaryKey == PrimaryArbitrage) == productKey)
            {
                return (security, index);
            }
        }

        return (Security.BadSecurity, -1);
    }

    /// <summary>
    /// 构建品种栏。
    /// </summary>
    private static (List<string> Items, Dictionary<string, Security> SecurityByName, Dictionary<string, int> IndexByName) BuildMarketProductEntries(
        Dictionary<Security, Dictionary<QuoteField, object>>? replyData,
        Block block,
        bool isArbitrage)
    {
        // Returns three parallel results: ordered unique names, name to security, and name to
        // reply position.
        var items = new List<string>();
        var securityMap = new Dictionary<string, Security>();
        var indexMap = new Dictionary<string, int>();
        if (replyData is null || replyData.Count == 0)
        {
            return (items, securityMap, indexMap);
        }

        var seen = new HashSet<string>();
        // Arbitrage bars start with a "全部" item, which is added to the seen set so no security can
        // produce it again.
        if (isArbitrage)
        {
            seen.Add("全部");
            items.Add("全部");
        }

        var index = 0;
        foreach (var pair in replyData)
        {
            var name = NormalizeMarketProductName(
                pair.Key,
                ResolveSecurityName(pair.Value),
                block,
                isArbitrage);
            // Skipped rows still advance the index, so it stays the position in the reply's
            // enumeration order and not the position in the name list.
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
            {
                index++;
                continue;
            }

            items.Add(name);
            securityMap[name] = pair.Key;
            indexMap[name] = index;
            index++;
        }

        return (items, securityMap, indexMap);
    }

    /// <summary>
    /// 二级导航的品种栏名称规范化。
    /// </summary>
    private static string NormalizeMarketProductName(
        Security security,
        string? rawDisplayName,
        Block block,
        bool isArbitrage)
    {
        // Chooses a label for one security: the futures variety name, then the normalized display
        // name, then the normalized code.
        if (Security.IsNullOrBad(security))
        {
            return string.Empty;
        }

        // Futures product-bar labels use the security's variety name rather than the contract code
        // (IF1510 -> IF, BU2601 -> BU), ignoring display names that still carry the contract month.
        if (!isArbitrage && security.Market.IsChinaFutures())
        {
            // 显示品种中文简称，证券键仍按品种代码定位。
            var varietyCode = new ServiceBase.Instruments.Code_F(security.Code.ToString(), security.Market);
            // Only non-arbitrage China futures take this path; if the variety has no Chinese name,
            // the display name is tried next.
            var chineseName = varietyCode.GetVarietyChineseName();
            if (!string.IsNullOrWhiteSpace(chineseName))
            {
                return chineseName;
            }
        }

        if (!string.IsNullOrWhiteSpace(rawDisplayName))
        {
            var normalizedDisplayName = NormalizeMarketProductName(rawDisplayName, block, isArbitrage);
            if (!string.IsNullOrWhiteSpace(normalizedDisplayName))
            {
                return normalizedDisplayName;
            }
        }

        // Last resort when both names are blank; a null code gives an empty string, which the bar
        // builder skips.
        return NormalizeMarketProductName(security.Code?.ToString() ?? string.Empty, block, isArbitrage);
    }

    /// <summary>
    /// 规范化二级导航的品种栏名称：去掉连续/指数等后缀及合约月号。
    /// </summary>
    private static string NormalizeMarketProductName(string? rawName, Block block, bool isArbitrage)
    {
        // Trims, drops one trailing 'F' or 'f', removes at most one listed suffix, then trims a
        // month number unless the item is arbitrage. Example: "豆粕2605" stays "豆粕2605" through the
        // suffix step and loses "2605" last.
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return string.Empty;
        }

        var normalized = rawName.Trim();
        if (normalized.EndsWith('F') || normalized.EndsWith('f'))
        {
            normalized = normalized[..^1];
        }

        // The loop stops at the first suffix that matches, so only one suffix is removed even if
        // another sits in front of it.
        foreach (var suffix in new[] { "连续", "指数", "主连", "加权", PrimaryFutures, PrimaryArbitrage })
        {
            if (normalized.EndsWith(suffix, StringComparison.Ordinal))
            {
                normalized = normalized[..^suffix.Length];
                break;
            }
        }

        // Arbitrage names keep their trailing digits; if everything was stripped they continue to
        // month trimming, which returns empty for an empty string.
        if (isArbitrage && normalized.Length > 0)
        {
            return normalized;
        }

        normalized = TrimContractMonthSuffix(normalized);
        return normalized.Trim();
    }

    /// <summary>
    /// 从行情快照里取证券显示名。
    /// </summary>
    private static string? ResolveSecurityName(Dictionary<QuoteField, object>? fields)
    {
        // The name field may be absent or null; both give null, which lets the caller fall back to
        // the code.
        if (fields is null)
        {
            return null;
        }

        return fields.TryGetValue(QuoteFields.security_name, out var rawName) && rawName is not null
            ? rawName.ToString()
            : null;
    }

    /// <summary>
    /// 移除末尾合约月号数字，仅保留品种基础名。
    /// 例：豆粕2605 → 豆粕，人民币2510 → 人民币。
    /// 末尾数字不足 3 位时不做修正。
    /// </summary>
    private static string TrimContractMonthSuffix(string? name)
    {
        // Digits are trimmed only when at least three trail a non-digit prefix. Example: "AB12"
        // has end index 2 and length - 3 = 1, so it is kept; "2605" alone has end index 0 and is
        // kept. Trailing '-', '_' or spaces are removed afterwards in every case.
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var varietyNameEndIndex = name.Length;
        while (varietyNameEndIndex > 0 && char.IsDigit(name[varietyNameEndIndex - 1]))
        {
            varietyNameEndIndex--;
        }

        if (varietyNameEndIndex > 0 && varietyNameEndIndex <= name.Length - 3)
        {
            name = name[..varietyNameEndIndex];
        }

        return name.TrimEnd('-', '_', ' ');
    }

    /// <summary>
    /// A missing file yields futures, a saved key outside this page's categories yields futures,
    /// and any read error is logged and yields futures.
    /// </summary>
    private string LoadMarketActivePrimaryKey()
    {
        try
        {
            var state = JsonHelper.ReadJsonFileData<MarketPageState>(AppPaths.GetMarketPageStatePath(CurrentUserStorageIdentity.Require("MarketPage")), out var found);
            var key = NormalizeMarketPrimaryKey(found ? state?.ActivePrimaryKey : PrimaryFutures);
            return GetMarketPrimaryCategories().Contains(key) ? key : PrimaryFutures;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketPage] Load active primary failed: {ex}");
            return PrimaryFutures;
        }
    }

    /// <summary>
    /// Scoped (embedded) pages never write, so they cannot overwrite the global page's saved
    /// category.
    /// </summary>
    private void SaveMarketPageState(string activePrimaryKey)
    {
        if (_marketStorageScope is not null)
        {
            return;
        }

        try
        {
            // Normalized and checked again, so an unknown key is stored as futures rather than as
            // a value the loader would discard.
            var key = NormalizeMarketPrimaryKey(activePrimaryKey);
            if (!GetMarketPrimaryCategories().Contains(key))
            {
                key = PrimaryFutures;
            }

            JsonHelper.SaveJsonFileAllType(new MarketPageState
            {
                ActivePrimaryKey = key
            }, AppPaths.GetMarketPageStatePath(CurrentUserStorageIdentity.Require("MarketPage")));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketPage] Save active primary failed: {ex}");
        }
    }

    /// <summary>
    /// 更新一级 tab 的项目与选中项。
    /// </summary>
    private void UpdateMarketPrimaryStyles()
    {
        // Items and selection come from the category list and the hosted page, so calling this
        // after any content change keeps the bar in step.
        SetMarketTabItems(_marketPrimaryBar, GetMarketPrimaryCategories(), GetActiveMarketPrimaryKeyFromContent());
    }

    /// <summary>
    /// Derives the key from which page is hosted: the options page means options, anything else the
    /// shared key. It also rewrites the cached field, so callers need not update it separately.
    /// </summary>
    private string GetActiveMarketPrimaryKeyFromContent()
    {
        if (_contentHost.Content is null)
        {
            return _activeMarketPrimaryKey;
        }

        _activeMarketPrimaryKey = ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
            ? PrimaryOptions
            : _sharedMarketPrimaryKey;
        return _activeMarketPrimaryKey;
    }

    /// <summary>
    /// 设置一级/二级 tab 的项目源并同步选中项。
    /// </summary>
    private void SetMarketTabItems(FxOverflowTabBar tabBar, IReadOnlyList<string> items, string? selectedKey)
    {
        // Selection is matched by normalized primary key; a key not in the list keeps a
        // SelectedItem with index -1.
        var normalizedKey = NormalizeMarketPrimaryKey(selectedKey);
        var selectedIndex = ResolveMarketTabIndex(items, normalizedKey);
        // The flag makes the bar's SelectionChanged handler ignore the item and selection writes
        // below; finally guarantees it is cleared even if a write throws.
        _isSyncingMarketTabs = true;
        try
        {
            tabBar.ItemsSource = items;
            // Only the primary bar is width-managed; the item count is passed so the width matches
            // the new list immediately.
            if (ReferenceEquals(tabBar, _marketPrimaryBar))
            {
                UpdateMarketPrimaryTabWidth(tabBar, items.Count);
            }
            tabBar.SelectedItem = selectedIndex >= 0 ? items[selectedIndex] : normalizedKey;
            tabBar.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isSyncingMarketTabs = false;
        }
    }

    /// <summary>
    /// Both sides go through primary-key normalization, so a repaired mis-decoded item still
    /// matches its clean key; -1 means no match.
    /// </summary>
    private static int ResolveMarketTabIndex(IReadOnlyList<string> items, string? selectedKey)
    {
        selectedKey = NormalizeMarketPrimaryKey(selectedKey);
        for (var index = 0; index < items.Count; index++)
        {
            if (string.Equals(NormalizeMarketPrimaryKey(items[index]), selectedKey, System.StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Keys are normalized before the delay-badge rule is consulted, so saved mis-decoded titles
    /// get the same badge as clean ones.
    /// </summary>
    private static bool ShouldShowDelayBadge(string? primaryKey, string? secondaryKey)
    {
        primaryKey = NormalizeMarketPrimaryKey(primaryKey);
        secondaryKey = NormalizeMarketSecondaryKey(secondaryKey);
        return OverseasDelayBadgeHelper.ShouldShowForMarketTab(primaryKey, secondaryKey);
    }

    /// <summary>
    /// Shows the shared filter content in a modal owned window. Only one dialog exists at a time,
    /// and the content is detached again afterwards so the same control can be hosted next time.
    /// </summary>
    private async Task OpenOptionFilterDialogAsync(
        string title,
        Control content,
        Action restoreDraft)
    {
        // An open dialog is discarded first: its draft is restored, it is closed, and Task.Yield
        // lets the close complete before the content moves to the new window.
        if (_optionFilterDialog is not null)
        {
            restoreDraft();
            _optionFilterDialog.Close();
            await Task.Yield();
        }

        // A fixed-size dialog titled on the left, with only the close button; it sizes to the
        // filter content.
        _optionFilterDialog = new GalvaRiaWindow(title, canResize: false, showInTaskbar: false)
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            CanMaximize = false,
            CanMinimize = false,
            ShowMinimizeButton = false,
            ShowMaximizeButton = false,
            ShowCloseButton = true,
            TitleAlignment = GalvaRiaWindowTitleAlignment.Left
        };

        var dialog = _optionFilterDialog;
        // Closing always restores the draft, discarding unconfirmed edits; the field is cleared
        // only if it still refers to this window, so a newer dialog is not forgotten.
        dialog.Closed += (_, _) =>
        {
            restoreDraft();
            if (ReferenceEquals(dialog, _optionFilterDialog))
            {
                _optionFilterDialog = null;
            }
        };
        // Closes the dialog if the page leaves the visual tree while it is shown; the handler is
        // removed in finally so later detaches do not touch a closed window.
        DetachedFromVisualTree += CloseOnDetached;
        void CloseOnDetached(object? sender, VisualTreeAttachmentEventArgs e) => dialog.Close();

        // The content is hosted by the dialog while it is shown. The finally block releases it
        // again even if showing throws, so the reused filter content can be shown next time.
        dialog.WindowContent = content;
        try
        {
            await GalvaRiaWindow.ShowOwnedDialogAsync(dialog, Avalonia.Controls.TopLevel.GetTopLevel(this) as Window);
        }
        finally
        {
            DetachedFromVisualTree -= CloseOnDetached;
            dialog.WindowContent = null;
        }
    }

    /// <summary>
    /// Opens a drawer through the top-level shell; if the top level is not a drawer host, the
    /// request is logged and dropped.
    /// </summary>
    private void OpenMarketDrawer(string title, Control content, Action? cancelAction = null, double drawerWidth = OptionFilterDrawerWidth)
    {
        var drawerHost = Avalonia.Controls.TopLevel.GetTopLevel(this) as CalreVioShellDrawerHost;
        if (drawerHost is null)
        {
            LogHelper.Quote.LogError("[MarketPage] OpenMarketDrawer failed: shell drawer host not found.");
            return;
        }

        drawerHost.OpenShellDrawer(new GalvaRiaShellDrawerRequest(content)
        {
            Title = title,
            CancelAction = cancelAction,
            DrawerWidth = drawerWidth
        });
    }

    /// <summary>
    /// Closes the shell drawer, optionally running the drawer's cancel action; nothing happens when
    /// no drawer host is found.
    /// </summary>
    private void CloseMarketDrawer(bool runCancelAction)
    {
        (Avalonia.Controls.TopLevel.GetTopLevel(this) as CalreVioShellDrawerHost)?.CloseShellDrawer(runCancelAction);
    }

    /// <summary>
    /// Both workspace pages are created on first use and then kept, so switching categories reuses
    /// their layouts and widgets.
    /// </summary>
    private DiyPage? _marketDiyPage;
    private DiyPage? _marketOptionsDiyPage;

    /// <summary>
    /// Returns the options page only while it is hosted; otherwise the shared page, creating it if
    /// needed.
    /// </summary>
    public DiyPage CurrentDiyPage => ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
        ? EnsureMarketOptionsDiyPage()
        : EnsureMarketDiyPage();

    private DiyPage EnsureMarketDiyPage() => _marketDiyPage ??= CreateMarketDiyPage();

    private DiyPage EnsureMarketOptionsDiyPage() => _marketOptionsDiyPage ??= CreateMarketOptionsDiyPage();

    /// <summary>
    /// Creates the DIY page.
    /// </summary>
    private DiyPage CreateMarketDiyPage()
    {
        // Shared page for all non-option categories, stored under the shared layout key.
        var options = DiyPageOptions.CreateContractPage(_marketSharedStorageKey);
        options.AllowDefaultSecurityFallback = false;
        // Switching pinned market tabs clears the linked security, since a new tab shows a
        // different market.
        options.ShouldClearSecurityOnPanelTabChange = node => node.IsPinned && node.WidgetKey == MarketSecondaryPanelWidgetKey;
        options.ShowPanelMenuButton = true;
        // Saved layouts are accepted only if their market panel matches a non-option category;
        // otherwise the default layout below is used.
        options.ValidateLoadedLayout = root => IsValidDockedMarketLayout(root);
        options.ResolveWidgetControl = ResolveDockedMarketWidget;
        // Lets a market grid reuse itself when a tab change stays within the same grid view; any
        // other control is rebuilt.
        options.TryUpdatePanelTabContent = static (control, tab) =>
            control is MarketGridPanelControl marketGrid && marketGrid.TrySwitchExchange(tab.WidgetConfigJson);
        // The futures panorama tab is shown as a full page instead of inside its panel.
        options.ShouldPresentPanelAsFullPage = node => IsMarketPanelTabActive(node, SecondaryFuturesPanorama);
        // Market panel tabs carry only a descriptor rebuilt from their keys, so their widget
        // config is excluded from persistence.
        options.ShouldPersistWidgetConfig = tab => !string.Equals(
            tab.WidgetKey,
            MarketSecondaryPanelWidgetKey,
            System.StringComparison.OrdinalIgnoreCase);
        // The default layout is built from the shared key at creation time, so the first category
        // decides the initial pinned tabs.
        var defaultLayout = BuildDockedMarketDefaultLayout(_sharedMarketPrimaryKey);
        return ProductWorkspace.Create(
            options,
            defaultLayout);
    }

    /// <summary>
    /// Looks only at pinned nodes; the active index is clamped, so an out-of-range saved index
    /// reads the nearest tab.
    /// </summary>
    private static bool IsMarketPanelTabActive(DiyLayoutNode node, string title)
    {
        if (!node.IsPinned || node.Tabs.Count == 0)
        {
            return false;
        }

        var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        var activeTab = node.Tabs[activeIndex];
        return activeTab.WidgetKey == MarketSecondaryPanelWidgetKey &&
            string.Equals(activeTab.Title, title, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates the options DIY page.
    /// </summary>
    private DiyPage CreateMarketOptionsDiyPage()
    {
        // Options page under its own storage key; unlike the shared page it keeps securities
        // across tab changes and has no grid reuse.
        var options = DiyPageOptions.CreateContractPage(_marketOptionsStorageKey);
        options.ShowPanelMenuButton = true;
        options.ValidateLoadedLayout = root => IsValidDockedMarketLayout(root, isOptionsPage: true);
        options.ResolveWidgetControl = ResolveDockedMarketWidget;
        options.ShouldPresentPanelAsFullPage = node => IsMarketPanelTabActive(node, SecondaryOptionsOverview);
        options.ShouldPersistWidgetConfig = tab => !string.Equals(
            tab.WidgetKey,
            MarketSecondaryPanelWidgetKey,
            System.StringComparison.OrdinalIgnoreCase);
        var defaultLayout = BuildDockedMarketOptionsLayout();
        return ProductWorkspace.Create(
            options,
            defaultLayout);
    }

    /// <summary>
    /// 校验新的 docked layout 是否仍然和当前主导航一致。
    /// </summary>
    private bool IsValidDockedMarketLayout(DiyLayoutNode root, bool isOptionsPage = false)
    {
        // Checks a loaded layout and repairs it in place: market tabs are locked, descriptors and
        // titles normalized, and the tab list rebuilt when it differs from the allowed list. It
        // returns true only if the layout has one market container, no empty containers and the
        // right primary.
        var containers = root.EnumerateContainers().ToList();
        var marketPanelFound = false;
        var marketPanelLayoutBroken = false;
        string? resolvedPrimaryKey = null;
        DiyLayoutNode? panelContainer = null;
        foreach (var container in containers)
        {
            foreach (var tab in container.Tabs)
            {
                if (!string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                marketPanelFound = true;
                // Market tabs spread across two containers mark the layout broken, since the page
                // assumes one pinned secondary panel.
                if (panelContainer is null)
                {
                    panelContainer = container;
                }
                else if (!ReferenceEquals(panelContainer, container))
                {
                    marketPanelLayoutBroken = true;
                }

                // Locked on every load, so saved layouts cannot keep movable or closable market
                // tabs.
                tab.CanClose = false;
                tab.CanMove = false;
                tab.HeaderPresentation = DiyPanelTabHeaderPresentation.Default;
                // A market tab without a descriptor cannot be resolved to a panel, so the layout
                // is rejected.
                if (string.IsNullOrWhiteSpace(tab.WidgetConfigJson))
                {
                    marketPanelLayoutBroken = true;
                    continue;
                }

                try
                {
                    var descriptor = JsonHelper.DeserializeObjectByString<MarketPanelDescriptor>(tab.WidgetConfigJson);
                    if (descriptor is null || string.IsNullOrWhiteSpace(descriptor.PrimaryKey) || string.IsNullOrWhiteSpace(descriptor.SecondaryKey))
                    {
                        marketPanelLayoutBroken = true;
                        continue;
                    }

                    var normalizedPrimary = NormalizeMarketPrimaryKey(descriptor.PrimaryKey);
                    var normalizedSecondary = NormalizeMarketSecondaryKey(descriptor.SecondaryKey);
                    // All market tabs must name the same primary; the first one fixes the expected
                    // key.
                    if (resolvedPrimaryKey is null)
                    {
                        resolvedPrimaryKey = normalizedPrimary;
                    }
                    else if (!string.Equals(resolvedPrimaryKey, normalizedPrimary, StringComparison.Ordinal))
                    {
                        marketPanelLayoutBroken = true;
                    }

                    // A primary with no secondary tabs (an unknown key) cannot be rebuilt, so the
                    // layout is rejected.
                    if (GetMarketSecondaryCategories(normalizedPrimary).Count == 0)
                    {
                        marketPanelLayoutBroken = true;
                    }

                    // Writes normalized keys back to the descriptor JSON and title, so repaired
                    // mis-decoded text is used from now on.
                    descriptor.PrimaryKey = normalizedPrimary;
                    descriptor.SecondaryKey = normalizedSecondary;
                    tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(descriptor);
                    tab.Title = normalizedSecondary;
                    var showDelayBadge = ShouldShowDelayBadge(normalizedPrimary, normalizedSecondary);
                    tab.BadgeText = showDelayBadge ? DelayBadgeText : string.Empty;
                    tab.BadgeBrushKey = showDelayBadge ? "Brush.StatusWarning100" : string.Empty;
                }
                catch
                {
                    marketPanelLayoutBroken = true;
                }
            }
        }

        if (!marketPanelLayoutBroken && panelContainer is not null && resolvedPrimaryKey is not null)
        {
            var allowedTabs = GetMarketSecondaryCategories(resolvedPrimaryKey);
            var currentTabs = panelContainer.Tabs
                .Where(tab => string.Equals(tab.WidgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
                .Select(tab => NormalizeMarketSecondaryKey(tab.Title))
                .ToList();
            // Example: saved tabs A, B against allowed tabs A, B, C are rebuilt to A, B, C, and
            // the previously active title is reselected if it is still allowed, otherwise the
            // first tab.
            if (!currentTabs.SequenceEqual(allowedTabs, StringComparer.Ordinal))
            {
                var activeTitle = panelContainer.Tabs.Count == 0
                    ? allowedTabs[0]
                    : NormalizeMarketSecondaryKey(panelContainer.Tabs[Math.Clamp(panelContainer.ActiveTabIndex, 0, panelContainer.Tabs.Count - 1)].Title);
                panelContainer.Tabs.Clear();
                panelContainer.Tabs.AddRange(BuildMarketSecondaryTabEntries(resolvedPrimaryKey));
                var restoredIndex = allowedTabs.ToList().FindIndex(item => string.Equals(item, activeTitle, StringComparison.Ordinal));
                panelContainer.ActiveTabIndex = restoredIndex >= 0 ? restoredIndex : 0;
            }
        }

        // Empty containers anywhere invalidate the layout, not just the market container.
        var hasEmptyContainer = containers.Any(node => node.Tabs.Count == 0);
        // The options page accepts only the options primary, and the shared page only the others.
        var sameAsCurrentPrimary = resolvedPrimaryKey is not null &&
            (isOptionsPage
                ? string.Equals(resolvedPrimaryKey, PrimaryOptions, StringComparison.Ordinal)
                : !string.Equals(resolvedPrimaryKey, PrimaryOptions, StringComparison.Ordinal));
        var valid = marketPanelFound &&
            !hasEmptyContainer &&
            !marketPanelLayoutBroken &&
            sameAsCurrentPrimary;
        // A valid shared layout decides the shared primary key, so a restored layout overrides the
        // constructor's choice.
        if (valid && !isOptionsPage)
        {
            _sharedMarketPrimaryKey = resolvedPrimaryKey!;
        }
        return valid;
    }

    /// <summary>
    /// 创建只暴露左侧一级面板与右侧二级面板的默认 DiyPage 节点树。
    /// </summary>
    private static DiyLayoutNode BuildDockedMarketDefaultLayout(string primaryKey)
    {
        // The secondary panel and the chart column are split with MarketLeftColumnRatio.
        var left = BuildDockedMarketLeftPanel(primaryKey);
        var right = BuildDockedMarketDefaultCharts();

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            left,
            right,
            MarketLeftColumnRatio);
    }

    /// <summary>
    /// 右侧默认图表区拆成上下两栏，上面是分时，下面是日 K。
    /// </summary>
    private const double MarketAnalysisChartUpperRatio = 0.5;

    /// <summary>
    /// Both containers hold the combo chart; they differ only in the initial period key passed into
    /// the chart config.
    /// </summary>
    private static DiyLayoutNode BuildDockedMarketDefaultCharts()
    {
        var topContainer = CreateMarketDefaultChartContainer(
            WidgetKeys.ComboChart,
            MarketDefaultChartTitle,
            Periods.trend.Key);

        var bottomContainer = CreateMarketDefaultChartContainer(
            WidgetKeys.ComboChart,
            MarketDefaultChartTitle,
            Periods.day.Key);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            topContainer,
            bottomContainer,
            ratio: 0.5);
    }

    private const double MarketLeftColumnRatio = 0.74;

    /// <summary>
    /// The options page pairs the secondary panel with a target chart above a tabbed chart
    /// container, using the same left-column ratio.
    /// </summary>
    private static DiyLayoutNode BuildDockedMarketOptionsLayout()
    {
        var left = BuildDockedMarketLeftPanel(PrimaryOptions);
        var optionPanorama = CreateMarketDefaultChartContainer(
            WidgetKeys.OptionTargetTrendChart,
            MarketDefaultTargetChartTitle);
        var bottomContainer = CreateMarketOptionBottomChartContainer();
        var right = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            optionPanorama,
            bottomContainer,
            ratio: 0.5);
        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            left,
            right,
            MarketLeftColumnRatio);
    }

    /// <summary>
    /// Three tabs with the first, the trend combo chart, active; only that tab gets a period in its
    /// config.
    /// </summary>
    private static DiyLayoutNode CreateMarketOptionBottomChartContainer()
    {
        var container = DiyLayoutNode.CreateContainer();
        container.Tabs.Add(CreateMarketChartTab(
            WidgetKeys.ComboChart,
            MarketDefaultChartTitle,
            Periods.trend.Key));
        container.Tabs.Add(CreateMarketChartTab(
            WidgetKeys.OptionBuyProfitChart,
            MarketOptionBuyProfitTitle));
        container.Tabs.Add(CreateMarketChartTab(
            WidgetKeys.OptionSellProfitChart,
            MarketOptionSellProfitTitle));
        container.ActiveTabIndex = 0;
        return container;
    }

    /// <summary>
    /// One-tab container; the empty default period is harmless for widgets that get no config.
    /// </summary>
    private static DiyLayoutNode CreateMarketDefaultChartContainer(
        string widgetKey,
        string title,
        string initialPeriodKey = "")
    {
        var container = DiyLayoutNode.CreateContainer();
        container.Tabs.Add(CreateMarketChartTab(widgetKey, title, initialPeriodKey));
        container.ActiveTabIndex = 0;
        return container;
    }

    /// <summary>
    /// Chart tabs join link group "1" for security linkage but not time linkage.
    /// </summary>
    private static DiyPanelTabEntry CreateMarketChartTab(
        string widgetKey,
        string title,
        string initialPeriodKey = "")
    {
        var tab = new DiyPanelTabEntry(widgetKey, title)
        {
            GroupName = "1",
            GroupType = WidgetGroupType.Group,
            IsLinkSecurity = true,
            IsLinkTime = false
        };

        // Only the combo chart and the option target chart receive config JSON; for other widget
        // keys the period argument is ignored.
        if (ShouldEnableChartDoubleClickNavigation(widgetKey))
        {
            tab.WidgetConfigJson = CreateComboChartConfigJson(
                enableDoubleClickNavigate: true,
                initialPeriodKey: initialPeriodKey);
        }

        return tab;
    }

    /// <summary>
    /// Keys are compared ignoring case, matching how widget keys are compared elsewhere in this
    /// page.
    /// </summary>
    private static bool ShouldEnableChartDoubleClickNavigation(string widgetKey)
    {
        return string.Equals(widgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase)
            || string.Equals(widgetKey, WidgetKeys.OptionTargetTrendChart, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a dictionary so the JSON property names are exactly these two keys.
    /// </summary>
    private static string CreateComboChartConfigJson(
        bool enableDoubleClickNavigate,
        string initialPeriodKey)
    {
        var config = new Dictionary<string, object?>
        {
            ["doubleClickNavigateToContractEnabled"] = enableDoubleClickNavigate,
            ["initialPeriodKey"] = initialPeriodKey
        };
        return JsonHelper.SerializeObjectByModel(config);
    }

    /// <summary>
    /// 构建默认的左侧二级面板。
    /// </summary>
    private static DiyLayoutNode BuildDockedMarketLeftPanel(string primaryKey)
    {
        // The first secondary tab is active in a fresh layout.
        var container = DiyLayoutNode.CreateContainer();
        container.Tabs.AddRange(BuildMarketSecondaryTabEntries(primaryKey));
        container.ActiveTabIndex = 0;
        return container;
    }

    /// <summary>
    /// Each tab stores its primary and secondary key as JSON; ResolveDockedMarketWidget and
    /// TrySwitchExchange read that descriptor back.
    /// </summary>
    private static List<DiyPanelTabEntry> BuildMarketSecondaryTabEntries(string primaryKey)
    {
        var items = GetMarketSecondaryCategories(primaryKey);
        var result = new List<DiyPanelTabEntry>(items.Count);
        foreach (var item in items)
        {
            var showDelayBadge = ShouldShowDelayBadge(primaryKey, item);
            result.Add(new DiyPanelTabEntry(MarketSecondaryPanelWidgetKey, item)
            {
                GroupName = "1",
                GroupType = WidgetGroupType.Group,
                IsLinkSecurity = true,
                IsLinkTime = false,
                CanClose = false,
                CanMove = false,
                HeaderPresentation = DiyPanelTabHeaderPresentation.Default,
                BadgeText = showDelayBadge ? DelayBadgeText : string.Empty,
                BadgeBrushKey = showDelayBadge ? "Brush.StatusWarning100" : string.Empty,
                WidgetConfigJson = JsonHelper.SerializeObjectByModel(new MarketPanelDescriptor
                {
                    PrimaryKey = primaryKey,
                    SecondaryKey = item
                })
            });
        }

        return result;
    }

    /// <summary>
    /// Badge text for delayed tabs; it is paired with the warning brush in both places that set
    /// badges.
    /// </summary>
    private const string DelayBadgeText = "延时";

    /// <summary>
    /// Returns null for other widget keys, for missing descriptors and for blank keys; otherwise it
    /// builds the panel for the node's active tab, with a clamped index.
    /// </summary>
    private Control? ResolveDockedMarketWidget(string widgetKey, DiyLayoutNode node)
    {
        if (!string.Equals(widgetKey, MarketSecondaryPanelWidgetKey, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var entry = node.Tabs.Count == 0
            ? null
            : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];

        if (string.IsNullOrWhiteSpace(entry?.WidgetConfigJson))
        {
            return null;
        }

        var descriptor = JsonHelper.DeserializeObjectByString<MarketPanelDescriptor>(entry.WidgetConfigJson);
        if (descriptor is null ||
            string.IsNullOrWhiteSpace(descriptor.PrimaryKey) ||
            string.IsNullOrWhiteSpace(descriptor.SecondaryKey))
        {
            return null;
        }

        return CreateDockedMarketPanelControl(descriptor);
    }

    /// <summary>
    /// Dedicated widgets are chosen by key pair; anything not matched, including unknown option
    /// keys, falls through to a market grid panel.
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
            return new FuturesPanoramaPanel();
        }

        // The global category uses the same text as its only secondary tab, so the primary
        // constant is compared against the secondary key.
        if (primaryKey == PrimaryGlobal && secondaryKey == PrimaryGlobal)
        {
            return CreateGlobalPanoramaPanel();
        }

        return new MarketGridPanelControl(this, primaryKey, secondaryKey);
    }

    /// <summary>
    /// Hooks whichever selection interfaces the control implements; a control implementing several
    /// forwards selections from each of them.
    /// </summary>
    private void BindDockedMarketSelectionBridge(Control control)
    {
        if (control is IInitialSecuritySelectionObservable initialObservable)
        {
            initialObservable.InitialSecuritySelectionReady += security =>
            {
                ApplyDockedMarketSecuritySelection(control, security,
                    selectionSource: SecuritySelectionSource.InitialSelection);
            };
        }

        // Only the first selected security is forwarded, and bad values are ignored.
        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            gridSelection.SecuritySelectionChanged += (_, _) =>
            {
                var displayed = gridSelection.SelectedSecurities.FirstOrDefault();
                if (displayed is { } && !Security.IsNullOrBad(displayed))
                {
                    ApplyDockedMarketSecuritySelection(control, displayed,
                        selectionSource: SecuritySelectionSource.PanelLinkageSync);
                }
            };
        }

        if (control is ISecuritySelectionObservable observable)
        {
            observable.SecuritySelectionChanged += (_, evt) =>
            {
                if (!Security.IsNullOrBad(evt.Security))
                {
                    ApplyDockedMarketSecuritySelection(control, evt.Security,
                        selectionSource: SecuritySelectionSource.PanelLinkageSync);
                }
            };
        }
    }

    /// <summary>
    /// 将面板中选中的品种投递到当前 DIY 页面的面板组。
    /// </summary>
    private void ApplyDockedMarketSecuritySelection(
        Control sourceControl,
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.PanelLinkageSync)
    {
        // The target is whichever page is hosted at the time the event fires, not the page the
        // control was created in.
        var page = ReferenceEquals(_contentHost.Content, _marketOptionsDiyPage)
            ? _marketOptionsDiyPage
            : _marketDiyPage;
        if (Security.IsNullOrBad(security) || page is null)
        {
            return;
        }

        page.TryApplyCurrentPanelGroupSecuritySelection(new SecuritySelectionRequest
        {
            SourceControl = sourceControl,
            Security = security,
            PreferredScope = SecuritySelectionScopeKind.CurrentPanelGroup,
            SelectionSource = selectionSource
        });
    }

    private Control CreateOptionPanoramaPanel()
    {
        var control = CreateOptionPanoramaWidget(SecuritySelectionRole.Sender);
        BindDockedMarketSelectionBridge(control);
        return control;
    }

    /// <summary>
    /// The overview forwards a clicked security by switching to the options quote tab and applying
    /// the security there.
    /// </summary>
    private Control CreateOptionOverviewPanel()
    {
        var control = ModuleHost.CreateWidget(WidgetKeys.OptionMarketOverview);
        // Negative left margin of one pixel lets the overview overlap its panel's left edge.
        control.Margin = new Thickness(-1, 0, 0, 0);
        if (control is ISecuritySelectionObservable observable)
        {
            observable.SecuritySelectionChanged += (_, evt) =>
            {
                var security = evt.Security;
                if (Security.IsNullOrBad(security))
                {
                    return;
                }

                // Posted at Loaded priority so the tab switch can finish building the quote panel
                // before the security is applied; nothing happens if the switch fails.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_marketOptionsDiyPage is null ||
                        !_marketOptionsDiyPage.TryActivatePinnedPanelTabByTitle(SecondaryOptionsQuote, false))
                    {
                        return;
                    }

                    _marketOptionsDiyPage.TryApplyPinnedPanelSecuritySelection(security);
                }, DispatcherPriority.Loaded);
            };
        }

        return control;
    }

    private Control CreateForexOverviewPanel()
    {
        var control = ModuleHost.CreateWidget(WidgetKeys.ForexOverview);
        BindDockedMarketSelectionBridge(control);
        return control;
    }

    private Control CreateOptionAnalysisPanel()
    {
        var control = ModuleHost.CreateWidget(WidgetKeys.OptionAnalysis);
        BindDockedMarketSelectionBridge(control);
        return control;
    }

    private Control CreateOptionScanPanel()
    {
        var control = ModuleHost.CreateWidget(WidgetKeys.OptionScan);
        BindDockedMarketSelectionBridge(control);
        return control;
    }

    /// <summary>
    /// Builds the option-rank grid, applies the saved filter, requests data, and wraps it with a
    /// kind toolbar and a filter dialog. The filter content and its sync action are created later
    /// but read through captured variables when the dialog opens.
    /// </summary>
    private Control CreateOptionRankPanel()
    {
        var optionRankGrid = CreateOptionRankGrid();
        BindDockedMarketSelectionBridge(optionRankGrid);
        var filterConfig = OptionRankFilterConfigManager.Load();
        // The saved filter is applied without refresh only when it narrows something, so the data
        // request below already carries the filter.
        if (!IsFullOptionRankSelection(
                filterConfig.SelectedExchanges,
                OptionRankFilterKeys.AllExchanges) ||
            !IsFullOptionRankSelection(
                filterConfig.SelectedOptionKinds,
                OptionRankFilterKeys.AllOptionKinds))
        {
            ApplyOptionRankFilter(optionRankGrid, filterConfig, requestRefresh: false);
        }

        if (optionRankGrid is ISecurityGrid rankSecurityGrid)
        {
            rankSecurityGrid.RequestBlockSecurities(ServiceBase.MarketData.Blocks.OptionRank);
        }

        // Placeholder until BuildOptionRankFilterContent assigns the real sync action through its
        // out parameter; the lambdas capture the variable, so they see the later value.
        Action syncFilterDrawer = () => { };
        Control? optionRankFilterContent = null;
        // The host's funnel button opens the dialog; before the content exists it does nothing.
        var root = new OptionRankPanelHost(() =>
        {
            if (optionRankFilterContent is null)
            {
                return Task.CompletedTask;
            }

            // Check boxes are reset from the saved config before showing, so edits from a dialog
            // closed without confirm are not shown again.
            syncFilterDrawer();
            return OpenOptionFilterDialogAsync(
                "期权排名筛选",
                optionRankFilterContent,
                syncFilterDrawer);
        })
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        // The button's active state reflects only the exchange selection, because the kind choice
        // is visible in the toolbar.
        void UpdateFilterButton() =>
            root.SetFilterActive(IsOptionRankFilterActive(filterConfig));
        UpdateFilterButton();

        root.Children.Add(BuildOptionRankToolbar(optionRankGrid, filterConfig, UpdateFilterButton));
        Grid.SetRow(optionRankGrid, 1);
        root.Children.Add(optionRankGrid);

        optionRankFilterContent = BuildOptionRankFilterContent(
            optionRankGrid,
            filterConfig,
            UpdateFilterButton,
            out syncFilterDrawer);
        // The grid can also request the filter; that call is not awaited.
        if (optionRankGrid is IOptionRankSecurityInterface optionRankCore)
        {
            optionRankCore.FilterRequested += (_, _) =>
            {
                syncFilterDrawer();
                OpenOptionFilterDialogAsync(
                    "期权排名筛选",
                    optionRankFilterContent!,
                    syncFilterDrawer);
            };
        }

        return root;
    }

    /// <summary>
    /// 构建期权品种/价格排名面板工具条（认购/认沽选项卡）。
    /// </summary>
    private Control BuildOptionRankToolbar(Control grid, OptionRankFilterConfig filterConfig, Action updateFilterButton)
    {
        var panel = new Border();
        panel.SetPaddingMetrics(OptionToolbarHorizontalInsetMetric, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm);
        panel.SetBackgroundKey("Brush.SurfaceSecondary");
        // Item order must match ResolveOptionRankKindIndex: 0 all, 1 calls, 2 puts.
        var kindBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Segmented,
            TypographyComponentKey = "avalonia.navigation.moduleSecondaryTabBar",
            ItemsSource = new List<OptionRankKindTab>
            {
                new("全部", "all"),
                new("认购", "C"),
                new("认沽", "P"),
            },
            DisplayMemberPath = nameof(OptionRankKindTab.Text),
            SelectedIndex = ResolveOptionRankKindIndex(filterConfig),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsOverflowEnabled = true,
            AllowFullCollapse = true,
            OverflowText = "更多",
            UseSelectedOverflowText = true
        };
        // Segmented sizing with the smallest font and 12-pixel line height.
        BindMarketNavigationSizing(kindBar, "avalonia.selection.segmentedTabBar", FontKeys.Smallest, LineHeightKeys.Height12);

        // Each kind change saves the config and applies the filter with a back-end refresh; "all"
        // stores the full kind list.
        kindBar.SelectionChanged += (_, _) =>
            {
                if (kindBar.SelectedItem is OptionRankKindTab tab)
                {
                    filterConfig.SelectedOptionKinds = tab.Value == "all"
                        ? [.. OptionRankFilterKeys.AllOptionKinds]
                        : [tab.Value];
                    OptionRankFilterConfigManager.Save(filterConfig);
                    ApplyOptionRankFilter(grid, filterConfig, requestRefresh: true);
                    updateFilterButton();
                }
            };

        panel.Child = kindBar;
        return panel;
    }

    private Control BuildOptionRankFilterContent(
        Control grid,
        OptionRankFilterConfig filterConfig,
        Action updateFilterButton,
        out Action syncDrawer)
    {
        // Filled by BuildOptionRankExchangeContent with exchange key to check box; confirm and
        // sync read the boxes through this map.
        var exchangeBoxes = new Dictionary<string, CheckBox>();
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var sectionsPanel = BuildOptionRankExchangeContent(filterConfig, exchangeBoxes);
        Grid.SetRow(sectionsPanel, 0);
        content.Children.Add(sectionsPanel);

        // Confirm saves the checked exchange keys, applies with refresh, updates the funnel button
        // and closes the dialog; closing runs the sync again, which now matches the saved state.
        var footer = BuildOptionRankFilterFooter(
            exchangeBoxes,
            () =>
            {
                filterConfig.SelectedExchanges = exchangeBoxes
                    .Where(kv => kv.Value.IsChecked == true)
                    .Select(kv => kv.Key)
                    .ToList();
                OptionRankFilterConfigManager.Save(filterConfig);
                ApplyOptionRankFilter(grid, filterConfig, requestRefresh: true);
                updateFilterButton();
                _optionFilterDialog?.Close();
            });
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);
        syncDrawer = () => SyncOptionRankExchangeBoxes(exchangeBoxes, filterConfig);
        return content;
    }

    /// <summary>
    /// 按当前筛选配置同步交易所复选框的勾选状态。
    /// </summary>
    private static void SyncOptionRankExchangeBoxes(
        Dictionary<string, CheckBox> exchangeBoxes,
        OptionRankFilterConfig filterConfig)
    {
        // A null exchange selection means all, so every box is checked.
        var selected = (filterConfig.SelectedExchanges ?? [.. OptionRankFilterKeys.AllExchanges]).ToHashSet();
        foreach (var (key, box) in exchangeBoxes)
        {
            box.IsChecked = selected.Contains(key);
        }
    }

    /// <summary>
    /// 构建期权交易所多选内容（按交易所）。
    /// </summary>
    private static Border BuildOptionRankExchangeContent(
        OptionRankFilterConfig filterConfig,
        Dictionary<string, CheckBox> exchangeBoxes)
    {
        var layout = new StackPanel();
        layout.SetSpacingMetric(ComponentMetricKeys.GapMd);

        layout.Children.Add(OptionFilterDrawerVisuals.CreateSectionTitle("选择交易所"));

        var exchangeGrid = OptionFilterDrawerVisuals.CreateExchangeCheckBoxGrid(columns: 3);
        // Keys are the exchange codes stored in the filter config and handled by
        // MapExchangesToMarkets; labels reuse the secondary tab constants.
        var exchanges = new[]
        {
            (Key: "SHFE", Label: SecondaryShfe),
            (Key: "ZCEX", Label: SecondaryCzce),
            (Key: "DCEX", Label: SecondaryDce),
            (Key: "UCFS", Label: SecondaryIne),
            (Key: "GZFE", Label: SecondaryGfex),
            (Key: "CFFE", Label: SecondaryCffex),
            (Key: "SSE", Label: SecondarySse),
            (Key: "SZSE", Label: SecondarySzse)
        };

        for (var i = 0; i < exchanges.Length; i++)
        {
            var ex = exchanges[i];
            // A null selection checks every box, matching SyncOptionRankExchangeBoxes.
            var checkBox = OptionFilterDrawerVisuals.CreateExchangeCheckBox(
                ex.Label,
                filterConfig.SelectedExchanges?.Contains(ex.Key) ?? true);
            OptionFilterDrawerVisuals.PlaceExchangeCheckBox(checkBox, i, columns: 3);
            exchangeGrid.Children.Add(checkBox);
            exchangeBoxes[ex.Key] = checkBox;
        }

        layout.Children.Add(exchangeGrid);
        return OptionFilterDrawerVisuals.CreateContentCard(layout, false, true);
    }

    /// <summary>
    /// Reset only checks the boxes; nothing is saved until confirm runs.
    /// </summary>
    private static Control BuildOptionRankFilterFooter(
        Dictionary<string, CheckBox> exchangeBoxes,
        Action confirm)
    {
        var footer = OptionFilterDrawerVisuals.CreateFooterContainer(ComponentMetricKeys.GapLg, ComponentMetricKeys.GapLg, ComponentMetricKeys.PaddingLg);
        var resetAllButton = OptionFilterDrawerVisuals.CreateFooterResetButton();
        resetAllButton.Click += (_, _) =>
        {
            foreach (var box in exchangeBoxes.Values)
            {
                box.IsChecked = true;
            }
        };
        footer.Children.Add(resetAllButton);

        var footerButtons = OptionFilterDrawerVisuals.CreateFooterActions();
        var confirmButton = OptionFilterDrawerVisuals.CreateFooterConfirmButton();
        confirmButton.Click += (_, _) => confirm();
        footerButtons.Children.Add(confirmButton);
        Grid.SetColumn(footerButtons, 2);
        footer.Children.Add(footerButtons);

        return footer;
    }

    /// <summary>
    /// Only exchanges count; a kind-only filter leaves the button inactive.
    /// </summary>
    private static bool IsOptionRankFilterActive(OptionRankFilterConfig filterConfig)
    {
        return !IsFullOptionRankSelection(
            filterConfig.SelectedExchanges,
            OptionRankFilterKeys.AllExchanges);
    }

    /// <summary>
    /// A null selection counts as all; otherwise every key of the full set must be selected.
    /// </summary>
    private static bool IsFullOptionRankSelection(IEnumerable<string>? selected, IEnumerable<string> all)
        => selected is null || all.All(selected.Contains);

    /// <summary>
    /// 按已选期权类型解析认购/认沽选项卡的初始索引。
    /// </summary>
    private static int ResolveOptionRankKindIndex(OptionRankFilterConfig filterConfig)
    {
        // Both or neither kind selected gives index 0 (all).
        var kinds = filterConfig.SelectedOptionKinds ?? [.. OptionRankFilterKeys.AllOptionKinds];
        var hasCall = kinds.Contains("C");
        var hasPut = kinds.Contains("P");
        if (hasCall && !hasPut)
        {
            return 1;
        }

        if (!hasCall && hasPut)
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// 将交易所选择转换为 Market 过滤集合。
    /// </summary>
    private static HashSet<Market> MapExchangesToMarkets(IList<string>? exchanges)
    {
        // Null gives an empty set. Exchanges with two option markets add both, and unknown codes
        // add nothing.
        var markets = new HashSet<Market>();
        if (exchanges is null)
        {
            return markets;
        }

        foreach (var exchange in exchanges)
        {
            switch (exchange)
            {
                case "CFFE":
                    markets.Add(Markets.IndexOption);
                    break;
                case "SSE":
                    markets.Add(Markets.SHANGFOption);
                    break;
                case "SZSE":
                    markets.Add(Markets.SHENFOption);
                    break;
                case "SHFE":
                    markets.Add(Markets.SHOption);
                    break;
                case "UCFS":
                    markets.Add(ShangNengYuanOptionMarket);
                    break;
                case "ZCEX":
                    markets.Add(Markets.ZZOption);
                    markets.Add(Markets.ZZSOption);
                    break;
                case "DCEX":
                    markets.Add(Markets.DLOption);
                    markets.Add(Markets.DLSOption);
                    break;
                case "GZFE":
                    markets.Add(Markets.GZOption);
                    break;
            }
        }

        return markets;
    }

    /// <summary>
    /// 生成 OptionRank 请求市场列表；上能源独立伪市场需由 SH 主市场请求后再过滤。
    /// </summary>
    private static List<Market> BuildOptionRankRequestMarkets(HashSet<Market> filterMarkets)
    {
        // The pseudo market cannot be requested directly, so it is replaced by the SH option
        // market and narrowed later by the client-side filter; duplicates collapse in the set.
        var requestMarkets = new HashSet<Market>();
        foreach (var market in filterMarkets)
        {
            if (market.Equals(ShangNengYuanOptionMarket))
            {
                requestMarkets.Add(Markets.SHOption);
                continue;
            }

            requestMarkets.Add(market);
        }

        return [.. requestMarkets];
    }

    /// <summary>
    /// 将筛选条件应用到期权排名服务。
    /// </summary>
    /// <param name="grid">目标表格。</param>
    /// <param name="cfg">当前筛选配置。</param>
    /// <param name="requestRefresh">true 表示触发一次后端刷新；false 仅下发本地过滤条件。</param>
    private static void ApplyOptionRankFilter(Control grid, OptionRankFilterConfig cfg, bool requestRefresh)
    {
        // Grids that are not option-rank cores are left unchanged.
        if (grid is not IOptionRankSecurityInterface core)
        {
            return;
        }

        // A null exchange selection expands to every exchange key.
        var markets = MapExchangesToMarkets(cfg.SelectedExchanges ?? [.. OptionRankFilterKeys.AllExchanges]);
        var kinds = cfg.SelectedOptionKinds ?? [];
        // Whether all exchanges are selected is decided by comparing the count with the full key
        // list. A null selection means all exchanges.
        var isAllExchanges = cfg.SelectedExchanges is null || cfg.SelectedExchanges.Count == OptionRankFilterKeys.AllExchanges.Count;
        // Two or more kinds count as all kinds; exactly one gives singleKind, e.g. ["C"] makes
        // only calls pass. An empty list gives neither, so isAllKinds is false and no kind check
        // runs.
        var isAllKinds = kinds.Count >= 2;
        string? singleKind = isAllKinds
            ? null
            : kinds.Count == 1
                ? kinds[0]
                : null;

        core.FilterMarketList = markets;
        core.OptionKindType = [.. kinds];

        // When anything is narrowed, only the selected markets are requested and the rows are
        // filtered on the client; otherwise all option markets are requested.
        var isFilterActive = !isAllExchanges || !isAllKinds;
        var requestMarkets = isFilterActive
            ? BuildOptionRankRequestMarkets(markets)
            : GetAllOptionMarkets();
        if (grid is ISecurityGrid securityGrid)
        {
            // Keep the grid's own market list in sync with the request markets,
            // so any later refresh in the grid does not re-request with a stale
            // default market list and silently wipe the exchange filter.
            securityGrid.LocalMarkets = requestMarkets;
            // Restarts sorting from the first row after the market list changes.
            core.SetSortBegin(0);
        }
        core.ForceClientSideFilter = isFilterActive;

        LogHelper.Quote.LogInfo($"[OptionRankFilter] apply exchanges={string.Join(',', cfg.SelectedExchanges ?? [])}, kinds={string.Join(',', kinds)}, filterMarkets={string.Join(',', markets)}, requestMarkets={string.Join(',', requestMarkets)}, requestRefresh={requestRefresh}");
        // With everything selected the feed filter is removed; otherwise each security is tested,
        // with the market check skipped when all exchanges are selected.
        if (isAllExchanges && isAllKinds)
        {
            core.IsFeedFilterFunc = null;
        }
        else
        {
            core.IsFeedFilterFunc = security => MatchesOptionFilter(security, markets, singleKind, shouldCheckMarket: !isAllExchanges);
        }

        // False only at panel creation, where the request that follows already uses the filter.
        if (requestRefresh)
        {
            core.OnFilterChanged();
        }
    }

    /// <summary>
    /// 判断单条期权是否命中当前筛选条件。
    /// </summary>
    private static bool MatchesOptionFilter(
        Security security,
        HashSet<Market> markets,
        string? singleKind,
        bool shouldCheckMarket)
    {
        // Invalid securities never pass. The market is the catalog's display market, so a
        // pseudo-market option matches its own exchange entry.
        if (!Security.IsGood(security))
        {
            return false;
        }

        var displayMarket = OptionSecurityCatalog.ResolveExchangeFilterMarket(security);
        if (shouldCheckMarket && !markets.Contains(displayMarket))
        {
            return false;
        }

        return singleKind is null ||
            string.Equals(ResolveOptionRankKind(security), singleKind, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returned for non-option contracts, so they never equal "C" or "P".
    /// </summary>
    private const string OptionRankUnknownKind = "";

    /// <summary>
    /// 解析期权类型（CodeDB 优先，其次按合约代码兜底）。
    /// </summary>
    private static string ResolveOptionRankKind(Security security)
    {
        // Sources in order: catalog metadata, then the code database side, then parsing the code.
        // The last two treat anything not a put as a call.
        if (OptionSecurityCatalog.TryGetOptionMetadata(security, out var metadata)
            && !string.IsNullOrEmpty(metadata.OptionKind))
        {
            return metadata.OptionKind!;
        }

        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString()!, security.Market);
        if (codeModel is not null)
        {
            return codeModel.OptionSide == OptionSide.Put ? "P" : "C";
        }

        var raw = new ServiceBase.Instruments.Code_F(security.Code.ToString()!, security.Market);
        if (raw.ProductClass != ProductClass.Option)
        {
            return OptionRankUnknownKind;
        }

        return raw.OptionSide == OptionSide.Put ? "P" : "C";
    }

    /// <summary>
    /// The watch view provides its own filter content and draft restore; the dialog closes through
    /// the callback passed to the view.
    /// </summary>
    private Control CreateOptionWatchPanel()
    {
        var view = new OptionWatchBoardView();
        BindDockedMarketSelectionBridge(view);
        view.FilterRequested += (_, _) =>
        {
            _ = OpenOptionFilterDialogAsync(
                "期权异动筛选",
                view.GetFilterDrawerContent(() => _optionFilterDialog?.Close()),
                view.RestoreFilterDrawerDraft);
        };
        view.EnsureLoaded();
        return view;
    }

    private Control CreateTemporaryOptionPanel()
    {
        var grid = CreateTemporaryOptionWidget();
        BindDockedMarketSelectionBridge(grid);
        return grid;
    }

    /// <summary>
    /// Six global blocks with zero sort, keeping source order; only the exchange-rate cell gets a
    /// watermark.
    /// </summary>
    private Control CreateGlobalPanoramaPanel()
    {
        var zero = QuoteFields.zero;
        var order = SortOrder.Ascending;
        var cells = new List<MarketPanoramaPanel.PanoramaCellDescriptor>
        {
            new("美洲", ServiceBase.MarketData.Blocks.GolbalUsa, board_type.golbal_type, zero, order),
            new("亚太", ServiceBase.MarketData.Blocks.GolbalAsia, board_type.golbal_type, zero, order),
            new("欧非中东", ServiceBase.MarketData.Blocks.GolbalEurope, board_type.golbal_type, zero, order),
            new("大中华", ServiceBase.MarketData.Blocks.GolbalBigChina, board_type.golbal_type, zero, order),
            new("商品", ServiceBase.MarketData.Blocks.GolbalShangping, board_type.golbal_type, zero, order),
            new("汇率", ServiceBase.MarketData.Blocks.GolbalExrate, board_type.golbal_type, zero, order, AddWatermark: true)
        };
        // The panel starts from the last selected security, which is updated on every valid
        // selection, so a recreated panel reselects it.
        var panel = new MarketPanoramaPanel(cells, _lastGlobalPanoramaSelectedSecurity);
        panel.SecuritySelectionChanged += (_, e) =>
        {
            if (!Security.IsNullOrBad(e.Security))
            {
                _lastGlobalPanoramaSelectedSecurity = e.Security;
            }
        };
        // The wrapper exposes that security as the initial source to the DIY page, and its
        // forwarded events go through the selection bridge.
        var sourceControl = new MarketPanoramaInitialSecuritySourceControl(panel, _lastGlobalPanoramaSelectedSecurity);
        BindDockedMarketSelectionBridge(sourceControl);
        return sourceControl;
    }

    /// <summary>
    /// The grid starts with the view from ResolveMarketGridView and the initial block; option-rank
    /// and watch views hide column settings.
    /// </summary>
    private static ISecurityGrid CreateConfiguredMarketGrid(string primaryKey, string? secondaryKey)
    {
        var (boardType, quoteField, sortOrder) = ResolveMarketGridView(primaryKey, secondaryKey);
        var block = CreateInitialMarketDataBlock(primaryKey, secondaryKey);
        var configModel = new SecurityGridConfigModel
        {
            ReqBlock = block,
            IsSupportOrderMenuItem = true,
            BoardType = boardType,
            SortField = quoteField,
            SortOrder = sortOrder,
            GridDisplayName = block.name,
            IsSupportColumnSet = boardType is not board_type.option_rank_type
                && boardType is not board_type.option_watch_type
        };
        return (ISecurityGrid)SecurityGridHelper.CreateSecurityGridByType(configModel);
    }

    /// <summary>
    /// 表格行统一用四舍五入到整数，避免表格高度随主题字体小数缩放。
    /// </summary>
    internal static double csd(string key) => Math.Round(ThemeMetricExtension.EvaluateMetricExpression(key), MidpointRounding.AwayFromZero);

    /// <summary>
    /// 期权排名面板容器：提供右上角筛选按钮。
    /// </summary>
    private sealed class OptionRankPanelHost : Grid, IDiyPanelMenuContributor
    {
        /// <summary>
        /// The button is moved out of the grid into the panel's top-right overlay when the DIY page
        /// asks for it.
        /// </summary>
        private readonly FxButton _filterButton;

        public OptionRankPanelHost(Func<Task> openFilter)
        {
            _filterButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                IconKey = IconKeys.CommonFunnel,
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
            SetFilterActive(false);
            // The tooltip is cleared while the filter opens and restored afterwards only if
            // nothing set a new one, since SetFilterActive sets its own tip when a filter is
            // confirmed.
            _filterButton.Click += async (_, _) =>
            {
                var tip = ToolTip.GetTip(_filterButton);
                try
                {
                    ToolTip.SetIsOpen(_filterButton, false);
                    ToolTip.SetTip(_filterButton, null);
                    await openFilter();
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[MarketPage] 打开期权筛选失败: {ex}");
                }
                finally
                {
                    if (ToolTip.GetTip(_filterButton) is null)
                    {
                        ToolTip.SetTip(_filterButton, tip);
                    }
                }
            };
        }

        /// <summary>
        /// Icon colour, highlight and tooltip switch together between the active and idle states.
        /// </summary>
        public void SetFilterActive(bool isActive)
        {
            _filterButton.IconFillColorKey = isActive ? "Brush.IconActive" : "Brush.IconSecondary";
            _filterButton.IsIconHighlightEnabled = isActive;
            ToolTip.SetTip(_filterButton, isActive ? "筛选已启用" : "筛选");
        }

        public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
        {
            // No extra menu items; the panel only contributes the overlay button.
            return null;
        }

        public Control GetPanelTopRightOverlay(DiyPanelMenuContext context)
        {
            // Detaches the button from any previous parent first, since a control can have only
            // one parent in Avalonia.
            if (_filterButton.Parent is Panel parent)
            {
                parent.Children.Remove(_filterButton);
            }

            return _filterButton;
        }
    }

    /// <summary>
    /// 包装环球全景面板，向 DIY 页面提供初始/当前选中品种。
    /// </summary>
    private sealed class MarketPanoramaInitialSecuritySourceControl : UserControl, IInitialSecuritySource, ICurrentSecuritySelectionSource, ISecuritySelectionObservable, IDisposable
    {
        private readonly MarketPanoramaPanel _panel;
        private readonly Security _restoredSecurity;
        private bool _disposed;

        /// <summary>
        /// The restored security is only a fallback; a missing value becomes BadSecurity so the
        /// checks below treat it as absent.
        /// </summary>
        public MarketPanoramaInitialSecuritySourceControl(MarketPanoramaPanel panel, Security? restoredSecurity = null)
        {
            _panel = panel;
            _restoredSecurity = restoredSecurity ?? Security.BadSecurity;
            Content = panel;
            _panel.SecuritySelectionChanged += OnPanelSecuritySelectionChanged;
        }

        public Security SelectedSecurity => _panel.SelectedSecurity;

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

        /// <summary>
        /// Same anchor rule as TryGetCurrentSecurity: the panel's live selection first, then the
        /// restored security.
        /// </summary>
        public bool TryGetFirstAvailableSecurity(out Security security)
        {
            if (TryGetAnchorSecurity(out security))
            {
                return true;
            }

            security = Security.BadSecurity;
            return false;
        }

        public bool TryGetCurrentSecurity(out Security security) => TryGetAnchorSecurity(out security);

        private bool TryGetAnchorSecurity(out Security security)
        {
            if (Security.IsGood(_panel.SelectedSecurity))
            {
                security = _panel.SelectedSecurity;
                return true;
            }

            if (Security.IsGood(_restoredSecurity))
            {
                security = _restoredSecurity;
                return true;
            }

            security = Security.BadSecurity;
            return false;
        }

        private void OnPanelSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
        {
            // Re-raises the panel's events with this wrapper as sender, so the bridge reports the
            // wrapper as the source control.
            SecuritySelectionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Disposing twice is ignored; the first call unhooks the panel, disposes it and drops all
        /// subscribers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _panel.SecuritySelectionChanged -= OnPanelSecuritySelectionChanged;
            _panel.Dispose();
            SecuritySelectionChanged = null;
        }
    }

    /// <summary>
    /// 二级页签的行情表格面板：顶部三级品种栏 + 行情表格。
    /// </summary>
    private sealed class MarketGridPanelControl : UserControl, IInteractiveResizeAware, IInitialSecuritySource, ICurrentSecuritySelectionSource, IDisposable
    {
        /// <summary>
        /// Left inset of the product bar; the same metric is evaluated once at bar creation for the
        /// tertiary layout.
        /// </summary>
        private static readonly string DockedProductBarHorizontalInsetMetric = ComponentMetricKeys.PaddingMd;

        private readonly MarketPage _owner;
        private readonly string _primaryKey;
        private string _secondaryKey;
        private readonly ISecurityGrid _grid;
        private readonly FxOverflowTabBar _productBar;
        private readonly Border _productHost;
        private MarketBoardView? _boardView;
        /// <summary>
        /// Incremented when the exchange switches; async work compares its captured value and drops
        /// results from an older tab.
        /// </summary>
        private int _navigationVersion;
        /// <summary>
        /// Prevents the load sequence from running twice when Loaded fires again after
        /// reattachment.
        /// </summary>
        private bool _loaded;
        private bool _disposed;
        /// <summary>
        /// Set while the product bar's items are replaced, so programmatic selection does not
        /// trigger a locate.
        /// </summary>
        private bool _isSyncingProductBar;

        internal MarketGridPanelControl(MarketPage owner, string primaryKey, string secondaryKey)
        {
            _owner = owner;
            _primaryKey = primaryKey;
            _secondaryKey = secondaryKey;
            // The grid is built before the product bar, so the first locate can use it.
            _grid = CreateConfiguredMarketGrid(primaryKey, secondaryKey);
            if (_grid is ISecurityGridSelectionInterface selection)
            {
                selection.SecuritySelectionChanged += OnGridSecuritySelectionChanged;
            }

            _productBar = CreateProductBar();
            _productBar.SelectionChanged += OnProductSelectionChanged;
            _productHost = CreateProductHost(_productBar);
            // Starts with the default labels so the bar has content before the async refresh
            // replaces it.
            UpdateProductBarItems(GetMarketProductCategories(primaryKey, secondaryKey), keepSelection: true);
            // Futures grids are wrapped in a board view; BuildRoot shows that view instead of the
            // bare grid.
            if (primaryKey == PrimaryFutures)
            {
                _boardView = new MarketBoardView((Control)_grid, owner._workspaceThemeResources, true);
            }

            Content = BuildRoot();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Local grids offer their local list first, then the full cached list; nothing available
        /// gives BadSecurity.
        /// </summary>
        public bool TryGetFirstAvailableSecurity(out Security security)
        {
            if (_grid.GridBlock == ServiceBase.MarketData.Blocks.local_securities &&
                InitialSecuritySourceHelper.TryGetFirstAvailableSecurity(_grid.LocalSecurities, out security))
            {
                return true;
            }

            if (InitialSecuritySourceHelper.TryGetFirstAvailableSecurity(_grid.CachedFullSecurityList, out security))
            {
                return true;
            }

            security = Security.BadSecurity;
            return false;
        }

        /// <summary>
        /// The current security is the first valid selected row, not the first row of the grid.
        /// </summary>
        public bool TryGetCurrentSecurity(out Security security)
        {
            if (_grid is ISecurityGridSelectionInterface selection &&
                InitialSecuritySourceHelper.TryGetFirstAvailableSecurity(selection.SelectedSecurities, out security))
            {
                return true;
            }

            security = Security.BadSecurity;
            return false;
        }

        private static bool IsStandardExchange(string secondaryKey)
        {
            return secondaryKey is SecondaryShfe or SecondaryDce or SecondaryCzce or SecondaryIne or SecondaryGfex;
        }

        /// <summary>
        /// 在同一表格视图的标准交易所之间切换时复用当前表格，只替换请求的数据源。
        /// </summary>
        internal bool TrySwitchExchange(string? config)
        {
            if (_disposed ||
                _primaryKey != PrimaryFutures ||
                !IsStandardExchange(_secondaryKey) ||
                string.IsNullOrWhiteSpace(config))
            {
                return false;
            }

            var descriptor = JsonHelper.DeserializeObjectByString<MarketPanelDescriptor>(config);
            if (descriptor is null || NormalizeMarketPrimaryKey(descriptor.PrimaryKey) != _primaryKey)
            {
                return false;
            }

            var secondaryKey = NormalizeMarketSecondaryKey(descriptor.SecondaryKey);
            if (!IsStandardExchange(secondaryKey) ||
                ResolveMarketGridView(_primaryKey, secondaryKey) != ResolveMarketGridView(_primaryKey, _secondaryKey))
            {
                return false;
            }

            if (secondaryKey == _secondaryKey)
            {
                return true;
            }

            // The version bump invalidates refreshes still running for the previous exchange.
            _navigationVersion++;
            _secondaryKey = secondaryKey;
            UpdateProductBarItems(GetMarketProductCategories(_primaryKey, secondaryKey), keepSelection: false);
            // The new block is requested directly and the product selection reset, since the old
            // product belongs to another exchange.
            RequestDockedMarketBlock(CreateInitialMarketDataBlock(_primaryKey, secondaryKey));
            // Before Loaded, OnLoaded performs the refresh, so a second one is not started here.
            if (_loaded)
            {
                _ = RefreshAndLocateProductAsync();
            }

            return true;
        }

        private Control BuildRoot()
        {
            var root = new FxDockPanel();
            DockPanel.SetDock(_productHost, Dock.Top);
            root.Children.Add(_productHost);
            root.Children.Add((Control?)_boardView ?? (Control)_grid);
            return root;
        }

        private static Border CreateProductHost(Control child)
        {
            var host = new FxBorder
            {
                Child = child,
                IsVisible = false
            };
            host.SetPaddingMetrics(DockedProductBarHorizontalInsetMetric, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
            return host;
        }

        private static FxOverflowTabBar CreateProductBar()
        {
            var bar = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.Navigation,
                OverflowText = "更多",
                UseSelectedOverflowText = true,
                IsOverflowEnabled = true,
                AllowFullCollapse = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ShowSeparators = false
            };
            MarketNavigationTabs.ConfigureHushenjingTertiary(bar, ThemeMetricExtension.EvaluateMetricExpression(DockedProductBarHorizontalInsetMetric));
            return bar;
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (_disposed || _loaded)
            {
                return;
            }

            try
            {
                _loaded = true;
                // Hardcoded tertiary, industry and standard arbitrage tabs load their rows when a
                // product is located, so the general initial load is skipped for them.
                var selfLoadingLocate = HasHardcodedTertiary(_primaryKey, _secondaryKey) ||
                    (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass) ||
                    IsStandardArbitrageSecondary(_primaryKey, _secondaryKey);
                // Standard futures exchange tabs also skip it; their grid was configured with that
                // block as ReqBlock at construction.
                if (!selfLoadingLocate &&
                    !(_primaryKey == PrimaryFutures && IsStandardExchange(_secondaryKey)))
                {
                    await LoadInitialMarketDataAsync();
                }

                await RefreshAndLocateProductAsync();
                // If no product ended up selected, the self-loading tabs would stay empty, so the
                // general load runs as a fallback.
                if (!_disposed && selfLoadingLocate &&
                    _productBar.SelectedItem is not string { Length: > 0 })
                {
                    await LoadInitialMarketDataAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MarketPage] Load market grid panel failed, primary={_primaryKey}, secondary={_secondaryKey}, ex={ex}");
            }
        }

        private async Task RefreshAndLocateProductAsync()
        {
            try
            {
                // Captured before the await; a newer exchange switch stops the stale locate.
                var version = _navigationVersion;
                await RefreshProductBarAsync();
                if (!_disposed && version == _navigationVersion &&
                    _productBar.SelectedItem is string { Length: > 0 } productKey)
                {
                    await LocateProductAsync(productKey);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MarketPage] Refresh market products failed, primary={_primaryKey}, secondary={_secondaryKey}, ex={ex}");
            }
        }

        private async Task LoadInitialMarketDataAsync()
        {
            // Local groups fill the grid from memory; all others request the initial block.
            if (UseLocalMarketSource(_primaryKey, _secondaryKey))
            {
                await LoadLocalSecuritiesAsync();
            }
            else
            {
                RequestDockedMarketBlock(CreateInitialMarketDataBlock(_primaryKey, _secondaryKey));
            }
        }

        private void OnProductSelectionChanged(object? sender, EventArgs e)
        {
            // Ignores selection changes made by UpdateProductBarItems.
            if (_isSyncingProductBar)
            {
                return;
            }

            if (_productBar.SelectedItem is string productKey)
            {
                _ = LocateProductAsync(productKey);
            }
        }

        private void OnGridSecuritySelectionChanged(object? sender, EventArgs e)
        {
            if (_grid is not ISecurityGridSelectionInterface selection)
            {
                return;
            }

            var security = selection.SelectedSecurities.FirstOrDefault();
            // Only valid selections are forwarded to the page's panel group, tagged as panel
            // linkage.
            if (security is not null && !Security.IsNullOrBad(security))
            {
                _owner.ApplyDockedMarketSecuritySelection(this, security, SecuritySelectionSource.PanelLinkageSync);
            }
        }

        private async Task LoadLocalSecuritiesAsync()
        {
            var securities = await _owner.GetLocalMarketSecuritiesAsync(_primaryKey, _secondaryKey);
            // The grid is left untouched if the panel was disposed during the await.
            if (_disposed)
            {
                return;
            }

            // Order matters: block and name are set before the local list is handed over and the
            // local block is requested.
            _grid.GridBlock = ServiceBase.MarketData.Blocks.local_securities;
            _grid.DisplayName = _secondaryKey;
            _grid.OutSetLocalSecurities(securities);
            _grid.RequestBlockSecurities(ServiceBase.MarketData.Blocks.local_securities);
        }

        private async Task RefreshProductBarAsync()
        {
            // Branch order mirrors LocateProductAsync: hidden bar, hardcoded labels, industry
            // names, arbitrage varieties, then block-based product names.
            if (!ShouldShowMarketProductBar(_primaryKey, _secondaryKey))
            {
                UpdateProductBarItems(Array.Empty<string>());
                return;
            }

            if (HasHardcodedTertiary(_primaryKey, _secondaryKey))
            {
                UpdateProductBarItems(GetHardcodedTertiaryLabels(_primaryKey, _secondaryKey));
                return;
            }

            if (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass)
            {
                var industries = await FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync();
                if (!_disposed)
                {
                    UpdateProductBarItems(industries.Keys.ToList());
                }

                return;
            }

            if (IsStandardArbitrageSecondary(_primaryKey, _secondaryKey))
            {
                var varieties = await ArbitrageVarietyService.Instance.GetVarietyNamesAsync(CreateMarketDataBlock(_primaryKey, _secondaryKey));
                if (!_disposed)
                {
                    // Empty variety lists fall back to the default arbitrage label.
                    UpdateProductBarItems(varieties.Count > 0 ? varieties : GetMarketProductCategories(_primaryKey, _secondaryKey));
                }

                return;
            }

            var version = _navigationVersion;
            var block = CreateMarketDataBlock(_primaryKey, _secondaryKey);
            // A bad block cannot be queried, so the default labels are used.
            var items = block.IsBad
                ? GetMarketProductCategories(_primaryKey, _secondaryKey)
                : await _owner.GetMarketProductsAsync(_primaryKey, _secondaryKey, block);
            // Results are dropped if the panel was disposed or the exchange changed while waiting.
            if (!_disposed && version == _navigationVersion)
            {
                UpdateProductBarItems(items);
            }
        }

        private void UpdateProductBarItems(IReadOnlyList<string> items, bool keepSelection = true)
        {
            // keepSelection false drops the old selection; a current item missing from the new
            // list also falls back to the first item, or empty when there are none.
            var current = keepSelection
                ? _productBar.SelectedItem as string ?? string.Empty
                : string.Empty;
            var selected = items.Contains(current)
                ? current
                : items.Count > 0 ? items[0] : string.Empty;
            _isSyncingProductBar = true;
            _productBar.ItemsSource = items;
            _productBar.SelectedItem = selected;
            _isSyncingProductBar = false;
            // The bar is hidden whenever it has no items.
            _productHost.IsVisible = items.Count > 0;
        }

        private async Task LocateProductAsync(string productKey)
        {
            try
            {
                // Dispatch matches the tab kind: hardcoded labels load a local list or request a
                // block, industry and arbitrage tabs load variety lists, and other tabs locate a
                // row in the grid.
                if (HasHardcodedTertiary(_primaryKey, _secondaryKey))
                {
                    if (IsHardcodedLocalTertiary(_primaryKey, _secondaryKey, productKey))
                    {
                        await LoadHardcodedLocalTertiaryAsync(productKey);
                        return;
                    }

                    RequestDockedMarketBlock(MapHardcodedTertiaryBlock(_primaryKey, _secondaryKey, productKey));
                    return;
                }

                if (_primaryKey == PrimaryFutures && _secondaryKey == SecondaryIndustryClass)
                {
                    await LoadIndustrySecuritiesAsync(productKey);
                    return;
                }

                if (IsStandardArbitrageSecondary(_primaryKey, _secondaryKey))
                {
                    await LoadArbitrageSecuritiesAsync(productKey);
                    return;
                }

                var located = _owner.LocateMarketProduct(_grid, CreateMarketDataBlock(_primaryKey, _secondaryKey), _primaryKey, productKey);
                if (Security.IsGood(located))
                {
                    _owner.ApplyDockedMarketSecuritySelection(this, located, SecuritySelectionSource.PanelLinkageSync);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MarketPage] LocateProductAsync failed, primary={_primaryKey}, secondary={_secondaryKey}, product={productKey}, ex={ex}");
            }
        }

        private async Task LoadHardcodedLocalTertiaryAsync(string productKey)
        {
            // Unknown local labels give an empty list.
            var securities = productKey switch
            {
                TertiaryAllMainContract => await MainContractClass.Getinstance().GetCacheMainContractSecutiry(),
                TertiaryNightMainContract => await LoadNightMainContractsAsync(),
                _ => new List<Security>()
            };
            // Results are applied only if this product is still selected and the panel not
            // disposed.
            if (IsCurrentProduct(productKey))
            {
                SetLocalSecurities(productKey, securities);
            }
        }

        private async Task LoadIndustrySecuritiesAsync(string industryName)
        {
            var securities = await FuturesIndustryClassService.Instance.GetIndustrySecuritiesAsync(industryName);
            if (IsCurrentProduct(industryName))
            {
                SetLocalSecurities(industryName, securities);
            }
        }

        private async Task LoadArbitrageSecuritiesAsync(string varietyName)
        {
            var block = CreateMarketDataBlock(_primaryKey, _secondaryKey);
            var securities = await ArbitrageVarietyService.Instance.GetSecuritiesByVarietyAsync(block, varietyName);
            if (!IsCurrentProduct(varietyName))
            {
                return;
            }

            if (_grid is ISecurityGridSelectionInterface selection)
            {
                // Only the first load auto-selects a row, so later refreshes keep the user's row.
                selection.AutoSelectedOnlyOnce = true;
            }

            // Arbitrage grids are titled by the block name, not by the variety.
            SetLocalSecurities(block.name, securities);
        }

        private bool IsCurrentProduct(string product)
        {
            // Equals handles a null SelectedItem; a disposed panel never counts as current.
            return !_disposed && Equals(_productBar.SelectedItem, product);
        }

        private static async Task<List<Security>> LoadNightMainContractsAsync()
        {
            var mainSecurities = await MainContractClass.Getinstance().GetCacheMainContractSecutiry();
            // Variety info is initialized before the filter reads VarietyInfos.
            await VarietyManager.InitVariety();
            // Keeps main contracts whose variety is listed as night trading; Distinct removes
            // repeated securities.
            return mainSecurities
                .Where(security =>
                {
                    var varietyCode = new ServiceBase.Instruments.Code_F(security.Code.ToString(), security.Market).GetVarietyCode();
                    return VarietyManager.VarietyInfos.TryGetValue(varietyCode, out var info) && info.IsNightTrading;
                })
                .Distinct()
                .ToList();
        }

        private void SetLocalSecurities(string displayName, List<Security> securities)
        {
            _grid.GridBlock = ServiceBase.MarketData.Blocks.local_securities;
            _grid.DisplayName = displayName;
            _grid.OutSetLocalSecurities(securities);
            _grid.RequestBlockSecurities(ServiceBase.MarketData.Blocks.local_securities);
        }

        /// <summary>
        /// Bad blocks are ignored, leaving the grid's current data.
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
        /// Resize notifications are passed on only when the grid supports them.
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
        /// Disposing twice is ignored. The first call detaches handlers, disposes the board view
        /// and releases the content.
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
            _boardView?.Dispose();
            _boardView = null;
            if (_grid is ISecurityGridSelectionInterface selection)
            {
                selection.SecuritySelectionChanged -= OnGridSecuritySelectionChanged;
            }

            Content = null;
        }
    }
}
