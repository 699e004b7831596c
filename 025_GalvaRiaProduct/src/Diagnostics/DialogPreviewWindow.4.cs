/*
 * Builds the two preview catalogues for the diagnostics window. One list has an entry per widget
 * key, and the other has page and interaction-state entries. Each entry pairs display text with
 * delegates that are stored, not run, so no widget, page or service is built while a list is
 * assembled; controls are created only when a delegate is invoked later. Widget entries go through
 * CreateWidgetEntry, which binds ShowWidgetPreviewAsync and CreateWidgetCaptureContent to the same
 * label and key. Page entries either wrap a control factory via CreatePageStateEntry or name a
 * widget key via CreateWidgetStateEntry. Every call returns a newly allocated list.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.CompositeControl.Common;
using GalvaRia.Interface.Service;
using GalvaRia.Product.Diagnostics.Entities;
using GalvaRia.Product.Diagnostics.Viewers;
using GalvaRia.Product.Diagnostics.Window;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Shell;
using GalvaRia.UI;
using GalvaRia.UI.Model;
using GalvaRia.UI.Widgets;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Workspace.DiyPage.Widgets;


namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Builds a new list on every call, with entries in the order written below. Keys come from two
    /// sources, WidgetKeys and TradeWidgetKeys, and the two can be mixed freely because
    /// CreateWidgetEntry only turns the key into text and passes it to the preview delegates. Six
    /// entries pass true as the last argument: F10, 社区, 基差, 期权分析, 期权扫描 and 持仓分析. Those entries end
    /// up with no capture factory, while every other entry here gets one.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildWidgetPreviewEntries()
    {
        // The third argument of each call is handed unchanged to PreviewEntry as its state text,
        // so editing those long descriptions changes no behaviour. To add a widget, add one
        // CreateWidgetEntry line, and pass true only when the entry must be built without a
        // capture factory. Some keys also appear in the page-state list, for example OptionTQuote,
        // ComboChart and QuoteRangeList. Those are separate entries with their own delegates, so
        // removing a key here does not remove the other entry.
        return new List<PreviewEntry>
        {
            CreateWidgetEntry("图表", WidgetKeys.ComboChart, "行情图表主 Widget"),
            CreateWidgetEntry("分时图", WidgetKeys.TrendChart, "独立分时图组件"),
            CreateWidgetEntry("迷你分时", WidgetKeys.FuturesMiniTrend, "迷你分时组件"),
            CreateWidgetEntry("右侧分时", WidgetKeys.QuoteRightTrendChart, "右侧面板专用分时图组件"),
            CreateWidgetEntry("右侧K线", WidgetKeys.QuoteRightCandleChart, "右侧面板专用K线图组件"),
            CreateWidgetEntry("DIY 买卖盘", WidgetKeys.DiyBidAskBoard, "DIY 页面买卖盘组件"),
            CreateWidgetEntry("F10", WidgetKeys.FuturesF10, "合约 F10 信息面板", true),
            CreateWidgetEntry("买卖盘", WidgetKeys.FuturesBidAskBoard, "盘口买卖盘组件"),
            CreateWidgetEntry("成交明细", WidgetKeys.TradingHistory, "股票与期货共用，随证券切换字段；股票保留时间、成交、现量、笔数四列，无开平列，缺失笔数显示--；个股页栏目标题沿用组件标题，不追加手/股；实机核对沪深A股Level1及期货切换，保留滚轮与键盘翻页"),
            CreateWidgetEntry("股票盘口", WidgetKeys.StockBidAsk, "左右双列的股票盘口，五档／十档沿用市场与行情权限"),
            CreateWidgetEntry("股票关键数据", WidgetKeys.StockKeyData, "独立行情字段，窄栏滚动与主题字号自适应"),
            CreateWidgetEntry("资金分析", WidgetKeys.FundsSummary, "主力流入、流出及净流入，标签统一标注（万元）"),
            CreateWidgetEntry("成分股", WidgetKeys.SectorConstituentGrid, "成分股报价表，标准面板菜单与代码联动"),
            CreateWidgetEntry("投资日历", WidgetKeys.InvestmentCalendar, "农历日期、每日签语和宜忌，隐藏停止刷新") ,
            CreateWidgetEntry("大盘异动", WidgetKeys.MarketEvents, "按日期查询，日期标题与时间列左对齐、选择器与异动文本左对齐；未来日期及前进导航禁用，单/双箭头均16DIP"),
            CreateWidgetEntry("大单", WidgetKeys.BigOrderWindow, "大单监控组件"),
            CreateWidgetEntry("价量分布", WidgetKeys.PriceVolumeDistribution, "价量分布组件"),
            CreateWidgetEntry("价量统计", WidgetKeys.PriceVolumeStatistics, "价量统计组件"),
            CreateWidgetEntry("自选行情", WidgetKeys.SecurityPaintGridAgent, "自选行情表格组件"),
            CreateWidgetEntry("盘口字段", WidgetKeys.SecurityHeader, "合约盘口字段组件"),
            CreateWidgetEntry("资讯", WidgetKeys.News, "资讯列表组件"),
            CreateWidgetEntry("个股研报", WidgetKeys.StockResearch, "真实证券研报：机构、研究员、评级、分页与独立阅读窗"),
            CreateWidgetEntry("行业资讯", WidgetKeys.StockIndustryNews, "所属主行业的新闻与研报双列；切换证券后更新行业身份"),
            CreateWidgetEntry("关联报价", WidgetKeys.StockRelatedQuotes, "关联板块及其成分：本地选择、名称悬停分时和双击导航"),
            CreateWidgetEntry("相关合约", WidgetKeys.RelatedContractGrid, "相关合约组件"),
            CreateWidgetEntry("关联品种", WidgetKeys.FuturesProductChains, "关联品种组件"),
            CreateWidgetEntry("社区", WidgetKeys.Community, "社区 WebView Widget", true),
            CreateWidgetEntry("基差", WidgetKeys.Basis, "基差 WebView Widget", true),
            CreateWidgetEntry("行情列表", WidgetKeys.QuoteRangeList, "行情范围列表组件"),
            CreateWidgetEntry("收益图", WidgetKeys.OptionBuyProfitChart, "期权收益图组件"),
            CreateWidgetEntry("T 型报价表", WidgetKeys.OptionTQuote, "期权 T 型报价组件"),
            CreateWidgetEntry("期权分析", WidgetKeys.OptionAnalysis, "期权分析 WebView Widget", true),
            CreateWidgetEntry("期权扫描", WidgetKeys.OptionScan, "期权扫描 WebView Widget", true),
            CreateWidgetEntry("标的图表", WidgetKeys.OptionTargetTrendChart, "期权标的图表组件"),
            CreateWidgetEntry("交易下单", WidgetKeys.FuturesMainInvest, "期货下单主组件"),
            CreateWidgetEntry("账户总览", TradeWidgetKeys.AccountOverview, "交易账户总览组件"),
            CreateWidgetEntry("资金", TradeWidgetKeys.AssetControl, "资金查询组件"),
            CreateWidgetEntry("合约信息", TradeWidgetKeys.ContractControl, "合约信息组件"),
            CreateWidgetEntry("持仓", WidgetKeys.FuturePosition, "持仓列表组件"),
            CreateWidgetEntry("委托", WidgetKeys.FuturesOrderList, "委托列表组件"),
            CreateWidgetEntry("成交", WidgetKeys.FuturesTransaction, "成交列表组件"),
            CreateWidgetEntry("外盘合约", WidgetKeys.OverseasContractGrid, "外盘对应合约组件"),
            CreateWidgetEntry("临期期权", WidgetKeys.TemporaryOptionQuote, "临近到期期权报价组件"),
            CreateWidgetEntry("行情页左列", WidgetKeys.FutureQuotationPageLeftItem, "行情页左侧列表组件"),
            CreateWidgetEntry("委托查询", TradeWidgetKeys.QryOrderInfo, "交易委托查询组件"),
            CreateWidgetEntry("成交查询", TradeWidgetKeys.QryTradeInfo, "交易成交查询组件"),
            CreateWidgetEntry("行权查询", TradeWidgetKeys.QryExecOrder, "期权行权记录组件"),
            CreateWidgetEntry("交易记录", TradeWidgetKeys.QryTradeLog, "用户可见交易日志组件"),
            CreateWidgetEntry("持仓收益", WidgetKeys.PositionProfit, "账户持仓收益分时组件"),
            CreateWidgetEntry("持仓分析", WidgetKeys.PositionAnalysis, "持仓分析 WebView Widget", true),
            CreateWidgetEntry("云条件单", WidgetKeys.FuturesConditionOrder, "云条件单列表组件"),
            CreateWidgetEntry("损盈单", WidgetKeys.FuturesStopOrder, "止损止盈单列表组件"),
        };
    }

    /// <summary>
    /// Builds one widget entry from a label, a key and a description. The second PreviewEntry field
    /// is the key prefixed with "WidgetKey: ", and the fourth is one fixed creation note shared by
    /// every widget entry. For example, CreateWidgetEntry("资讯", WidgetKeys.News, "资讯列表组件") yields
    /// the label 资讯, the text "WidgetKey: " followed by the value of WidgetKeys.News, the
    /// description, the shared note, a preview delegate, and a capture delegate because isWebHosted
    /// defaults to false.
    /// </summary>
    private PreviewEntry CreateWidgetEntry(string business, string widgetKey, string state, bool isWebHosted = false)
    {
        // Both lambdas capture the same business and widgetKey parameters, so the preview and the
        // capture always target the same widget. Neither runs here: ShowWidgetPreviewAsync and
        // CreateWidgetCaptureContent are called only when PreviewEntry's holder invokes the
        // delegates. When isWebHosted is true, the last argument is null rather than a delegate,
        // so anything reading the capture factory must handle null.
        return new PreviewEntry(
            business,
            "WidgetKey: " + widgetKey,
            state,
            "工具箱添加 Widget 或 DIY 页面恢复布局时创建",
            () => ShowWidgetPreviewAsync(business, widgetKey),
            isWebHosted ? null : () => CreateWidgetCaptureContent(business, widgetKey));
    }
    /// <summary>
    /// Builds the page and interaction-state list, which is also new on each call.
    /// CreatePageStateEntry receives a factory that returns a control. CreateWidgetStateEntry
    /// receives a widget key instead. Several entries share a target: MarketWorkspacePage is
    /// created by four factories, and WidgetKeys.FutureSecurityList backs two state entries. Each
    /// of these is still its own entry, and each MarketWorkspacePage lambda creates a separate page
    /// instance whenever it runs.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildPageStatePreviewEntries()
    {
        // Factories are passed in three shapes that behave the same when invoked: inline lambdas,
        // method groups such as CreateDockingStatePreview, and lambdas that call a helper. The
        // message-center and update-settings factories call the DiagnosticsPreviewServices helpers
        // inside the lambda, so those helpers run again each time the factory is invoked rather
        // than once when the list is built. MainWorkspaceView is constructed with
        // initializeDefaultSlice set to false. The 640 DIP bottom-bar entry fixes Width and sets
        // HorizontalAlignment.Left, so the bar keeps that width anchored to the left edge of its
        // container instead of being centred in it.
        return new List<PreviewEntry>
        {
            CreatePageStateEntry(
                "期货全景",
                "src/GalvaRia.Product/Pages/Futures",
                "需要已连接期货行情",
                "核对商品指数、盘面速览、热力图分组与搜索；单击方块和回车进主连，排行榜与主力合约双击或回车进对应合约。检查空字段、浅深主题、窄窗口折行及切页停止刷新。",
                () =>
                {
                    // A new page is created on each invocation, so navigating its tabs cannot
                    // affect a page handed out by an earlier call or by another entry.
                    var page = new MarketWorkspacePage();
                    // The tab is selected before the page is returned, so the caller receives it
                    // already on the futures panorama tab. Nothing examines the outcome of
                    // TryNavigateToTab, and the page is returned whether or not the tab was found.
                    page.TryNavigateToTab("期货", "期货全景");
                    return page;
                }),
            CreatePageStateEntry(
                "A股全景首页",
                "src/GalvaRia.Product/Pages/Market/HushenjingPanorama",
                "真实行情和统计接口，需要登录行情",
                "核对六张指数卡片与选股联动、标准图表周期和指标、11档涨跌分布与独立涨跌停数量、真实中位区间、四种榜单和连板梯队；切换领涨领跌的分组及排序，打开板块、成分股和全部板块；核对今日/5日资金、北向/南向及实际披露日期；验证窄窗口、滚动、主题和字号、hover及键盘操作；切页停止刷新，快速切条件不被旧回包覆盖；失败、空数据、真实零值分开显示",
                () =>
                {
                    // Follows the same pattern as the futures panorama entry, with its own new
                    // MarketWorkspacePage instance so the two entries never share navigation
                    // state.
                    var page = new MarketWorkspacePage();
                    // Selects the A-share panorama tab under the 沪深京 group before the page is
                    // returned. As in the futures entry, the outcome of the navigation call is not
                    // checked.
                    page.TryNavigateToTab("沪深京", "A股全景");
                    return page;
                }),
            CreatePageStateEntry(
                "登录后主框架",
                "src/GalvaRia.Product/Shell/MainWorkspaceView.cs",
                "真实主工作区实例（导航、工作区、页面切换）",
                "登录成功进入终端主界面；DSH 实机检查盯盘占满内容区、切回对话及打开原生分屏不残留盯盘；顶部打开对话后切换左侧原生页和网页仍保留对话列，主动关闭后切页不重开；对话顶部栏与工作台导航等高，对话右上角无右侧边栏入口且无预留空列；自定义新建页继续创建打开工具箱、默认工作台只初始化当前页，切页和重启后保留",
                () => new MainWorkspaceView(initializeDefaultSlice: false)),
            CreatePageStateEntry(
                "市场行情页",
                "src/GalvaRia.Product/Pages/Market",
                "真实市场工作区实例（分类页签、行情表格与个股详情）",
                "点击市场/行情入口并切换分类页签；K线默认缩放下纯平移及放大后点击恢复，均回到默认缩放和最新位置并清除十字线；普通股票核对底部关联报价、关联股票、持股基金依次显示及切股联动，右栏无关联股票和持股基金；恢复旧布局后核对新增页签与原选中项，沪深ETF核对持仓股、来源日期及失败重试，境内指数核对成分股，快速切换证券不残留旧名单；按首项可见边缘核对四级导航左侧12 DIP对齐（有描边看外框左侧，无描边看文字左侧），期货/环球/外汇/黄金/期权/外盘首项圆角完整，期货分类无竖线，沪深京描边标签、外汇网页筛选和期权两行工具栏不额外缩进；核对顶栏14号字、分类栏统一矩形按钮，悬停/选中时尺寸稳定，窄窗口和大字号下文字完整及溢出可达；调整列表宽度及水平滚动，确认右侧边缘列按视口裁剪、斑马纹/悬停/选中框连续铺满列表，裁剪处不误触发列宽拖动；打开扩展菜单，核对统一菜单面板、左对齐选项和当前分类勾选，逐项悬停及键盘上下选择，确认尺寸稳定、点击切换分类、Escape/点击外部关闭，外汇页的原生网页不能遮挡扩展菜单；期权排名筛选确认按钮距右侧12 DIP，右上角关闭图标可见右边缘距右框12 DIP且点击关闭正常；全部A股的概念/地域/行业/指标股筛选在不限时使用次级文字色，指定条件时使用主文字色，开闭不改变条件色；更多功能打开报价表过滤弹窗，勾选创业板（含300/301）、科创板、ST及上市N天内证券后确认排除，取消保留原条件，重新打开回显已应用条件，筛选项文字12号，确定按钮使用text-oncolor且底部12 DIP；未上市、上市日期缺失或无效的证券一并排除，日期请求失败须显示失败而不是部分结果；股票及板块个股右栏无买/卖/撤/开户按钮组及其占位空行，查看无下划线；A股及海外个股上卖下买的标签、底色和有效价格均为卖绿买红，高于/低于昨收不改变买卖方向色，缺失价格保持占位色；指数日历仅宜字红、忌字绿；板块成分股现价列按涨跌方向持续显示10%浅底色，平价/缺失值不染色，等待及滚动后仍保持；沪深港通顶部按Figma北向/南向资金卡片核对标题、日期、说明图标、圆角底板和紧凑模式下拉；模式触发器及弹层选中/悬停背景左右留4 DIP，弹层圆角完整，圆角外无矩形底色残留；分别打开陆股通/港股通资金说明，正文无白色焦点框，Escape及点击外部正常关闭；北向切换陆股通余额/成分股资金，南向切换港股通余额/净买入；南向合计、沪、深三通道图例与曲线对应，悬停联动金额和时间，午休压缩且按南向实际16:00收盘；额度充足、真实零值、缺字段、过期成交额和失败空态不混用，旧金额不冒充当天，切页/隐藏取消请求；在沪深京/A股板块/板块轮动核对榜长、涨幅、前后10名和交易日模式下拉框：上方三项无描边且12号字，交易日模式与日期字号一致，最新交易日/指定交易日文字完整，左右8 DIP边距，文字距箭头4 DIP，箭头大小与文字匹配、间距紧凑，展开后当前选中项右侧显示对勾，开闭态、长选项及字号变化时文字完整且宽度稳定，弹层背景不透底，正常加载后不显示榜单说明与重试行，空态和失败仍可重试；指标包含涨幅、5日涨幅、涨跌比、涨停家数、主力净额和成交额，逐项切换确认按对应字段更新真实排行，快速切换无旧回包覆盖；切换5/10/20日榜和前后10名确认榜单更新，五种指数分类的累计上榜排名与每日前后十名独立纵向滚动，累计排名滚到第10名以后每日榜单仍显示，表头固定且日期可横向滚动；A股板块列表与板块轮动的概念指数入口均验证概念细分：光刻机、共封装光学显示真实卡片，最新及选中交易日模式下选细分切换成分股、选父板块恢复；概念指数无子分类时保留父板块卡片，有子分类时显示父板块及细分卡片，卡片涨跌比前数用DataRise、后数用DataFall，整段涨停计数用DataRise，涨停文案为X家涨停，未选中卡片有边框，上下分割线左右各留8DIP；卡片立即显示并异步补齐行情，快速切换有无细分板块及返回页面不被旧请求覆盖；板块个股工具栏不显示代码/名称搜索框和成分股表头设置按钮；板块个股默认看最新交易日且日期不可编辑，切为看选中交易日后仅可选择榜内交易日，前后按钮在边界禁用；点击日期列中的板块同步日期及个股历史行情，上方榜单保持完整；旧日期显示收盘价且不被实时推送覆盖，返回最新恢复实时报价，快速切日期/板块及切页无旧回包覆盖；实机核对环球全景六宫格无独立边框和底色、背景贯通，斑马纹/跨格单选及右侧图表联动正常；核对自选与各分类行情列表、分析图、板块简介的标准面板菜单，拖动分栏后切页/重启确认布局保存，移除后恢复默认布局仍能显示表格并跟随当前证券；实机核对模块间4 DIP留白且不叠加分隔线，与外框相交的角收直、外框四角及内部模块保留圆角；轮动筛选文本距箭头4DIP，榜长/指标/排名及交易日模式前有分割线；期权异动四类按钮圆角2DIP，筛选弹窗与排名页一致，验证三种标的范围、恢复默认、确认、取消及关闭还原；顶栏标签普通态surface-quaternary-trans、悬停surface-hover叠层、选中surface-active叠层，八主题切换后底色与叠层保持正确；核对经典黑面板层次、个股标准布局和各面板菜单（最大化/恢复、拆出、移除）；右键个股恢复默认布局；核对图表/期权链/F10、画线工具条与指标浮层；从搜索、列表双击和混合最近列表切换股票/期货/期权，确认唯一落到行情个股；非期货图表区只显示图表/F10，不显示期权链、期货分析页签和交易面板，含这些组件的旧缓存回到本类默认布局；期货/期权保留完整页签与交易；切回保留各布局周期，底栏无快速开户入口；板块、指数、股票和股指期货右栏默认280DIP，可拖动调整并在切页/重启后恢复宽度，左侧来源列表保留最小宽度；股票明细右栏支持独立停靠与插入，股票盘口统一显示一层盘口标题，成交明细显示时间/成交/现量/笔数列名；板块显示资金汇总和名称/现价/涨幅成分股表，资金汇总随宽度切换1/2/3列，资金分析与成分股为独立停靠面板且都有标准菜单，资金标签分别显示主力流入（万元）、主力流出（万元）、主力净流入（万元），无独立单位行；指数无明细/成分股页签，关键数据（含A50/沪深成交额及指数字段，A50、成交额与今开行之间均为8DIP间距）、投资日历、大盘异动为三个独立停靠面板且有标准菜单，异动日期不允许未来日期、当前月/年向前按钮置灰且单双箭头均16DIP，字段和异动正文统一12号字/20DIP行高，首次进入及悬停时所有右栏分段背景一致；股票明细含双列买卖盘口、关键数据与成交明细，一/五/十档完整展示且标题与高度同步，整区不滚动，成交区按外部容器剩余高度显示完整行且不显示内部位置条；在盘口/关键数据处滚轮不移动整栏，成交区仍能滚轮和键盘翻阅，缩放窗口后行数随可用高度变化，切资金时整区替换且不残留成交明细，切回恢复；股指期货不显示股票Tab和交易下单；A股/港股/股指期货按市场及Level1/Level2权限显示可见档数，标题和高度同步，价格数量对应正确档位；混合列表切换板块/指数/股票/股指期货，核对右栏代码联动、无旧数据残留和隐藏退订；指数工具箱禁用买卖盘且旧布局不能带回；港股/美股/英股对照 Mac Stock 核对行情数据（市净率、净利润、市盈TTM等）、按市场及权限显示买卖档位，缺失显示占位，成交现量按股及整数K展示；资讯同时显示带分类标识的个股新闻和公告，切股无旧数据残留，正文沿用现有弹窗；拆出窗口保持独立，退出释放缓存工作区",
                () => new MarketWorkspacePage()),
            CreatePageStateEntry(
                "个股资金/财务/股性",
                "src/GalvaRia.Widgets/StockAnalysis",
                "真实行情个股右栏，需已连接股票行情数据",
                "打开 A 股个股后检查资金占比标题左距 8DIP、非零净单柱最小宽 2DIP；财务数据拖动宽度切换 1/2/3 列，长字段为 12px，图表指标和报告期下拉使用菜单背景；点击图解打开客户端网页弹窗；股性按最新稿在单/双列间切换，字段为次级文字色、普通数据为主文字色、涨跌幅随方向着色，触板记录为 12px；复测切股、主题和字号变化、弹层关闭",
                () => new MarketWorkspacePage()),
            CreatePageStateEntry(
                "自选页",
                "src/GalvaRia.Product/Pages/Favorite",
                "真实自选页实例（分组、空态、表格）",
                "点击自选一级入口",
                () => new FavoritePage()),
            CreatePageStateEntry(
                "发现页",
                "src/GalvaRia.Product/Pages/Discovery",
                "真实发现页实例（Web 内容区、加载状态）",
                "点击发现一级入口",
                () => new DiscoveryNewsPage()),
            CreatePageStateEntry(
                "DIY 编辑页",
                "src/GalvaRia.Workspace/DiyPage",
                "真实 DIY 页面实例（工具条、面板、hover 与编辑能力）",
                "进入自定义页面编辑模式，悬停面板标题并打开页签/面板菜单",
                CreateDiagnosticsDiyPreviewPage),
            CreatePageStateEntry(
                "设置页",
                "src/GalvaRia.CompositeControl/Settings",
                "真实设置壳实例（设置树、搜索、表单 hover）",
                "打开系统/交易设置，悬停字段并打开候选浮层/提示",
                () => new GalvaRia.CompositeControl.Settings.Shell.SettingsShellContent()),
            CreatePageStateEntry(
                "消息中心",
                "src/GalvaRia.Product/TitleBarMenu/MainPageMessageCenterPopup.cs",
                "真实消息中心浮层 + 样本消息（未读/已读可交互）",
                "点击右上角消息入口",
                () => new GalvaRia.Product.TitleBarMenu.MainPageMessageCenterPopup(
                    DiagnosticsPreviewServices.CreateMessageCenterService())),
            CreatePageStateEntry(
                "工具箱浮层",
                "src/GalvaRia.Workspace/DiyPage/Toolbox/ToolboxOverlay.cs",
                "真实工具箱浮层实例（分组、拖拽按钮）",
                "核对全部/行情/交易/资讯与工具分类和四列缩略图；股票筛选下检查盘口、关键数据和成交明细；搜索成交、清空及无结果，叠加市场筛选并切换分类，关闭重开后恢复当前合约市场；在自定义页分别点击和拖拽添加，切换证券、调整宽高、合并页签、拆出、移除并重启恢复；关键数据可设置字段且账号偏好一致，成交明细只保留一个跨市场入口，在同一实例切换股票和期货检查字段增减、列间距、字体、滚轮及键盘翻页；股票页成交明细卡片可用，分别向主图区域与右栏拖入，右栏支持拆分和合并、移除与重启恢复；盘口无重复标题，关键数据与成交明细的标题和正文底色一致；从工具箱重置布局时检查弹窗四角无矩形露底，取消保留布局、确认同时恢复主区域与右栏；切换主题和大字号后检查裁切；指数行情页禁用股票组件",
                () => CreateToolboxPreview()),
            CreatePageStateEntry(
                "拖拽浮窗态",
                "src/GalvaRia.Workspace/DiyPage/Docking",
                "真实停靠预览层 + 真实拖拽 ghost 卡片",
                "DIY 页面拖动组件或浮窗化",
                CreateDockingStatePreview),
            CreatePageStateEntry(
                "主框架浮层态",
                "src/GalvaRia.Product/Shell",
                "真实主工作区 + 真实工具箱浮层按真实层级叠放",
                "主框架 hover、拖拽、打开工具箱或透明边框提示；实机打开账号、更多/行情和剩余标签页菜单，核对逐项 hover 尺寸、键盘选择、置顶/取消置顶、Escape 和外部点击关闭；登录后启用小窗助手，核对菜单栏使用包含AI角标的当前星汇单色模板、展开胶囊使用星汇AI品牌图，切换系统明暗外观后菜单栏图标自动切换黑白，涨跌报价刷新后图标与文字对齐保持正常",
                CreateShellOverlayStatePreview),
            CreateWidgetStateEntry(
                "交易输入交互态",
                "src/GalvaRia.CompositeControl/Trade",
                "真实下单主组件（合约搜索、价格/数量输入、账户切换）",
                "交易下单输入、账户切换、打开搜索候选浮层、价格数量 hover/focus",
                WidgetKeys.FuturesMainInvest),
            CreatePageStateEntry(
                "键盘精灵交互态",
                "src/GalvaRia.CompositeControl/KeyboardElf",
                "真实键盘精灵控件实例（hover、搜索、候选、快捷命令）",
                "键盘精灵唤起后搜索命令、悬停候选、选择候选或关闭浮层；实机在自定义页面搜索并切换证券后连续重开，切换面板搜索，核对最近搜索、正常结果及无结果状态，列表和主题背景保持完整，Escape及点击外部关闭正常；macOS 在标题栏、自定义页面及下单合约搜索中使用系统拼音和第三方输入法组词，候选窗高于搜索结果，搜索结果仍高于宿主网页，键盘上下/回车选择和组词焦点正常；关闭重开、切换应用及最小化恢复后层级和关闭行为稳定",
                () => new GalvaRia.CompositeControl.KeyboardElf.KeyboardElf()),
            CreatePageStateEntry(
                "组件曲线交互态",
                "src/GalvaRia.CompositeControl/Plotting",
                "真实曲线控件实例（hover、Tooltip、空态）",
                "曲线控件移动鼠标、命中点位、显示提示",
                CreateSeriesPlotStatePreview),
            CreatePageStateEntry(
                "升级设置交互态",
                "src/GalvaRia.CompositeControl/Update",
                "真实升级设置面板 + 样本版本状态桩",
                "打开升级设置、hover 操作按钮或展开详情；实机核对仅右上角更新提示，使用星汇AI名称与当前程序图标，F10/社区/聊天页不遮挡；移动、缩放、最小化和恢复主窗检查跟随，切应用不全局置顶；下载中及安装中禁用重复操作、失败可重试，关闭/稍后隐藏当前通知；核对 DSH 设置与后台下载偏好一致，检查失败文案、下载取消与就绪状态，后台下载不自动退出；立即重启及退出安装后首次启动需收到就绪回执，失败保留或恢复旧包",
                () => new GalvaRia.CompositeControl.Update.UpdateSettingsContent(
                    DiagnosticsPreviewServices.CreateUpdateService(),
                    DiagnosticsPreviewServices.CreateUpdateFlowCoordinator())),
            CreateWidgetStateEntry(
                "交易表格交互态",
                "src/GalvaRia.Trade.Widgets",
                "真实交易持仓查询表格实例",
                "交易表格 hover 行、右键菜单、行内编辑、快捷撤单/平仓",
                TradeWidgetKeys.QryPositionInfo),
            CreateWidgetStateEntry(
                "图表工具交互态",
                "src/GalvaRia.Widgets/Chart",
                "真实 K 线图组件实例（hover、右键、画线、指标）",
                "图表移动鼠标、右键、画线、指标管理、打开抽屉",
                WidgetKeys.CandleChart),
            CreateWidgetStateEntry(
                "合约列表交互态",
                "src/GalvaRia.Widgets/FutureSecurityList",
                "真实合约列表组件实例（行 hover、表头菜单、筛选）",
                "合约列表移动鼠标、右键、切换自选或打开字段菜单",
                WidgetKeys.FutureSecurityList),
            CreateWidgetStateEntry(
                "行情标记菜单态",
                "src/GalvaRia.CompositeControl/QuoteMark",
                "真实合约列表中的行情标记 hover 与菜单",
                "合约列表右键后打开行情标记菜单并悬停颜色项",
                WidgetKeys.FutureSecurityList),
            CreateWidgetStateEntry(
                "期权 T 型交互态",
                "src/GalvaRia.Widgets/OptionT",
                "真实期权 T 型报价组件实例",
                "期权 T 型报价 hover、打开月份菜单、调整交易所排序",
                WidgetKeys.OptionTQuote),
            CreateWidgetStateEntry(
                "行情表格交互态",
                "src/GalvaRia.Widgets/SecurityPaintGrid",
                "真实行情自绘表格组件实例",
                "行情表格移动鼠标、滚动、右键或选中合约",
                WidgetKeys.SecurityPaintGrid),
            CreateWidgetStateEntry(
                "组合图表工具态",
                "src/GalvaRia.Widgets/ComboChart",
                "真实组合图表组件实例（周期 Tab、工具栏）",
                "组合图表切换周期、hover 工具按钮或打开下拉",
                WidgetKeys.ComboChart),
            CreatePageStateEntry(
                "全局底栏交互态",
                "src/GalvaRia.Product/Shell/ShellBottomIndexBar.cs",
                "真实通栏底栏（指数、节点、日期时间）",
                "宽窗及980DIP下核对32DIP单行；悬停300ms显示分时、昨收与涨跌标尺，移入浮层后持续显示，时钟刷新和底栏宽度变化不关闭，离开条目和浮层后自动关闭，切换指数和隐藏底栏不残留旧浮层；标尺不遮挡曲线，时间刻度与绘图区对齐；设置窗口沿用行情列表设置的标准模态窗口背景，增删至0/5项、满额禁用、保存/取消/恢复默认；FinNex原版节点图标及按服务分组平铺的菜单、当前节点勾选、打开自动测速、节点选择及Escape/外部关闭；八主题检查图标及文字；切页及Dsh分栏/展开/停靠/浮窗往返后位置宽度不变；换账号核对选择隔离",
                () => new GalvaRia.Product.Shell.ShellBottomIndexBar()),
            CreatePageStateEntry(
                "全局底栏640DIP",
                "src/GalvaRia.Product/Shell/ShellBottomIndexBar.cs",
                "真实底栏约束在640DIP容器内",
                "核对先隐藏额外字段，再隐藏日期，最后从右向左隐藏完整指数；节点和时间保留；变宽恢复；指数、空白、时间右键打开指数设置，节点按钮左键和右键打开站点菜单，Escape/外部点击关闭",
                () => new GalvaRia.Product.Shell.ShellBottomIndexBar
                {
                    Width = 640,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
            CreateWidgetStateEntry(
                "底部指标交互态",
                "src/GalvaRia.Widgets/BottomIndex",
                "真实底部指标组件实例",
                "底部指标切换、hover 或打开指标设置菜单",
                WidgetKeys.BottomIndex),
            CreateWidgetStateEntry(
                "盘口头部交互态",
                "src/GalvaRia.Widgets/SecurityHeader",
                "真实盘口头部字段组件实例",
                "盘口头部移动鼠标、点击字段或打开提示",
                WidgetKeys.SecurityHeader),
            CreateWidgetStateEntry(
                "行情范围交互态",
                "src/GalvaRia.Widgets/QuoteRangeList",
                "真实行情范围列表组件实例",
                "行情范围列表 hover 行、打开设置菜单或切换范围",
                WidgetKeys.QuoteRangeList),
            CreateWidgetStateEntry(
                "期权收益交互态",
                "src/GalvaRia.Widgets/OptionProfitChart",
                "真实期权卖出收益图组件实例",
                "期权收益图移动鼠标、切换参数或查看提示",
                WidgetKeys.OptionSellProfitChart),
            CreateWidgetStateEntry(
                "页脚状态交互态",
                "src/GalvaRia.Widgets/ShellFooter",
                "真实页脚状态组件实例（连接状态、提示）",
                "底部状态栏 hover、点击连接状态或打开提示",
                WidgetKeys.FooterStatus),
            CreateWidgetStateEntry(
                "价量分布交互态",
                "src/GalvaRia.Widgets/PriceVolume",
                "真实价量分布组件实例",
                "价量分布图移动鼠标、选中价格区间或查看提示",
                WidgetKeys.PriceVolumeDistribution),
            CreateWidgetStateEntry(
                "大单监控交互态",
                "src/GalvaRia.Widgets/BigOrder",
                "真实大单监控组件实例",
                "大单监控列表 hover、筛选或打开操作菜单",
                WidgetKeys.BigOrderWindow)
        };
    }
}
