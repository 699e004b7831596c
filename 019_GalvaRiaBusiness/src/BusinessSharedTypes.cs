/*
 * Declares shared enums, small interfaces and constant holders across many Business namespaces, so
 * code in those areas can name common kinds, states, settings and error codes. None of it holds
 * state or runs logic. The interfaces only state contracts: running work through a UI dispatcher,
 * syncing drawn lines with a cloud store, setting a grid's board type, a trade widget's account
 * handling, and the delegate slots of an option watch grid. Most enums take implicit values from 0
 * in declaration order, so their first member is also their default value, and reordering members
 * changes the integer behind each one; a few pin explicit values instead.
 */
using System;

namespace GalvaRia.Business.AI {
    /// <summary>
    /// Kinds of data a widget can expose; StructuredQuote is 0, so default(WidgetDataExposure) and
    /// any unset field read as StructuredQuote.
    /// </summary>
    public enum WidgetDataExposure {
        StructuredQuote,
        StructuredTrade,
        StructuredOption,
        StructuredNews,
        WebViewPage,
        LayoutOnly
    }
}

namespace GalvaRia.Business.AI.CallaTro {
    /// <summary>
    /// Seven error kinds with implicit values 0 to 6 in order; TokenStale, being 0, is also the
    /// default value, so an unset field of this type reads as TokenStale rather than as no error.
    /// </summary>
    public enum CallaTroApiErrorCode {
        TokenStale,
        SessionLost,
        PendingExpired,
        ContractViolation,
        Transient,
        SessionBusy,
        ProtocolError
    }

    /// <summary>
    /// Runs a caller's asynchronous work through a dispatcher and gives back the work's result as
    /// Task&lt;T&gt;.
    /// </summary>
    public interface ICallaTroUiDispatcher {
        /// <summary>
        /// The delegate receives a CancellationToken as its argument instead of capturing one, and
        /// cancellationToken defaults to CancellationToken.None when a caller leaves it out.
        /// </summary>
        System.Threading.Tasks.Task<T> InvokeAsync<T>(
            Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> action,
            System.Threading.CancellationToken cancellationToken = default);
    }
}

namespace GalvaRia.Business.AI.Capabilities {
    /// <summary>
    /// Read is 0 and hence the default, so a capability whose kind is never set counts as Read.
    /// </summary>
    public enum CapabilityKind {
        Read,
        Write
    }

    public enum CapabilitySurface {
        HostTool,
        RuntimeTool,
        BuiltIn
    }
}

namespace GalvaRia.Business.AI.Mcp {
    /// <summary>
    /// Fixed values for the adapter: protocol version strings, the server's name and version, the
    /// session header, the resource URI prefix, an idle timeout and JSON-RPC error codes. Being
    /// const, each is copied into every use at compile time.
    /// </summary>
    internal static class McpProtocolConstants {
        /// <summary>
        /// Current and legacy protocol version strings are kept side by side.
        /// </summary>
        public const string ServerProtocolVersion = "2025-03-26";
        public const string LegacyProtocolVersion = "2024-11-05";
        public const string ServerName = "GalvaRia MCP Adapter";
        public const string ServerVersion = "0.3.0";
        /// <summary>
        /// Name of the HTTP header that carries a session id between requests.
        /// </summary>
        public const string SessionIdHeader = "Mcp-Session-Id";
        /// <summary>
        /// Prefix for resource URIs, scheme separator included, so a URI built from it starts with
        /// exactly this text.
        /// </summary>
        public const string ResourceUriScheme = "galvaria://";
        /// <summary>
        /// Idle limit as a whole number of minutes; converting to milliseconds multiplies by 60000,
        /// so 30 gives 1,800,000.
        /// </summary>
        public const int SessionIdleTimeoutMinutes = 30;
        /// <summary>
        /// -32700, -32600, -32601 and -32602 are the JSON-RPC 2.0 codes for parse error, invalid
        /// request, method not found and invalid params.
        /// </summary>
        public const int JsonRpcParseError = -32700;
        public const int JsonRpcInvalidRequest = -32600;
        public const int JsonRpcMethodNotFound = -32601;
        public const int JsonRpcInvalidParams = -32602;
        /// <summary>
        /// -32000 and -32002 both lie in the range -32000 to -32099 that JSON-RPC 2.0 leaves for
        /// server-defined errors.
        /// </summary>
        public const int JsonRpcServerError = -32000;
        public const int JsonRpcServerNotInitialized = -32002;
        /// <summary>
        /// Plain instruction text describing the pairing token, the disabled-by-default state and
        /// the environment switches for mutating tools and sensitive reads; this constant only
        /// carries the words and enforces none of them, so the text and the behaviour it describes
        /// have to be changed together.
        /// </summary>
        public const string ServerInstructions =
            "GalvaRia MCP Adapter exposes the local GalvaRia desktop state and client capabilities. It is a thin adapter over IAIResourceService and IToolInvoker, not the legacy Gateway. Prefer resources/read for state snapshots, call workflow.plan before multi-step financial workflows, and never assume market/account data is current without reading a fresh resource or tool result. The adapter is disabled by default and requires a loopback Bearer pairing token. Mutating tools are disabled unless GALVARIA_MCP_ALLOW_MUTATING=true and every call explicitly sets confirmMutatingTool=true. Sensitive account reads require GALVARIA_MCP_ALLOW_SENSITIVE_READS=true.";
    }
}

namespace GalvaRia.Business.AccountAnalysis {
    /// <summary>
    /// Explicit values are Failed 0, Success 1, Calculating 2, while CalculateStatus below numbers
    /// Success 0 and Failed 1, so an integer cast from one enum to the other swaps success and
    /// failure; only Calculating is 2 in both.
    /// </summary>
    internal enum AccountAnalysisCalculationState {
        Failed = 0,
        Success = 1,
        Calculating = 2
    }
}

namespace GalvaRia.Business.AccountAnalyze {
    /// <summary>
    /// Implicit values Success 0, Failed 1, Calculating 2, so default(CalculateStatus) is Success.
    /// </summary>
    public enum CalculateStatus {
        Success,
        Failed,
        Calculating
    }
}

namespace GalvaRia.Business.Chart.DrawingSync {
    /// <summary>
    /// Calls for syncing drawn lines with a cloud store; all of them take a cancellation token, and
    /// all except GetIdsAsync are scoped by a market and a code.
    /// </summary>
    internal interface IDrawLineCloudClient {
        /// <summary>
        /// Returns the metadata groups for one market and code.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<DrawLineCloudClient.MetadataGroup>> GetMetadataAsync(string market, string code, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Asks for count new ids, returned as a read-only list of long.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<long>> GetIdsAsync(int count, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Add and Update take the same arguments, a device id and the upload lines included, and
        /// each returns a read-only map keyed by long to a string.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<long, string>> AddAsync(string market, string code, string deviceId, System.Collections.Generic.IReadOnlyList<DrawLineCloudClient.UploadLine> lines, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<long, string>> UpdateAsync(string market, string code, string deviceId, System.Collections.Generic.IReadOnlyList<DrawLineCloudClient.UploadLine> lines, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Delete narrows by a scope value as well as by ids and reports a single bool, not a
        /// result per id.
        /// </summary>
        System.Threading.Tasks.Task<bool> DeleteAsync(string market, string code, string deviceId, GalvaRia.Interface.Chart.DrawLineCloudScope scope, System.Collections.Generic.IReadOnlyList<long> ids, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Fetches lines by their long ids for one market and code.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<DrawLineCloudClient.DownloadLine>> DownloadAsync(string market, string code, System.Collections.Generic.IReadOnlyList<long> ids, System.Threading.CancellationToken cancellationToken);
    }
}

namespace GalvaRia.Business.DiyArbitrage {
    /// <summary>
    /// Each member carries a Chinese Description text; reading DescriptionAttribute from a member
    /// gives that text, not the member name.
    /// </summary>
    public enum DiyArbitrageOperation {
        [System.ComponentModel.Description("添加自定义套利")]
        Add,
        [System.ComponentModel.Description("编辑自定义套利")]
        Modify,
        [System.ComponentModel.Description("查询自定义套利")]
        Query,
        [System.ComponentModel.Description("删除自定义套利")]
        Delete
    }

    /// <summary>
    /// Setting keys from OrderConfirm at 0 to Default at 18; Default is an ordinary member here,
    /// not the zero value, since default(DiyArbitrageSettingType) is OrderConfirm.
    /// </summary>
    public enum DiyArbitrageSettingType {
        OrderConfirm,
        DoubleClickConfirm,
        LinkCode,
        OrderWidgetShowIndependently,
        AutoOpenClose,
        DefaultTriggerOrderType,
        CleanOrderType,
        MaxFollowCount,
        KeepFollowSeconds,
        FollowTickAmount,
        InitiativeRiskAttach,
        InitiativeRiskOpen,
        InitiativeWaitSeconds,
        UnInitiativeRiskAttach,
        UnInitiativeRiskAttachType,
        WaitSecondsForClean,
        TickOffsetForClean,
        TickOffsetList,
        Default
    }

    /// <summary>
    /// Width, Height and ColumnWidthStar take the implicit values 0, 1 and 2.
    /// </summary>
    public enum DiyArbitrageWinConfigType {
        Width,
        Height,
        ColumnWidthStar
    }

    /// <summary>
    /// None is pinned to -1 and the members after it count on from there: Time 0, Offset 1,
    /// TimeOrOffset 2, TimeAndOffset 3, so default(UnInitiativeLegRiskAttachType) is Time, not
    /// None.
    /// </summary>
    public enum UnInitiativeLegRiskAttachType {
        None = -1,
        Time,
        Offset,
        TimeOrOffset,
        TimeAndOffset
    }
}

namespace GalvaRia.Business.FeatureSwitches {
    /// <summary>
    /// Feature switch keys, each with a Chinese Description; the text for LeftItemTrendInterval
    /// gives its unit as seconds. A key added at the end keeps every earlier integer, while one
    /// inserted in the middle shifts every later member's value.
    /// </summary>
    public enum FutureOperationType {
        [System.ComponentModel.Description("CME实时行情类型")]
        CMERealtimeType,
        [System.ComponentModel.Description("Level2购买按钮是否可用")]
        Level2ButtonEnable,
        [System.ComponentModel.Description("沪深L2审计")]
        HSL2DDE,
        [System.ComponentModel.Description("外盘显示标签")]
        ForeignTab,
        [System.ComponentModel.Description("CME延时")]
        CMEDelay,
        [System.ComponentModel.Description("外盘和黄金列表延迟标签")]
        IsDelayTab,
        [System.ComponentModel.Description("L2降权权限位")]
        FutureRightDown,
        [System.ComponentModel.Description("L2市场权限位及降权说明")]
        FutureRightDownInfo,
        [System.ComponentModel.Description("左侧列表分时图请求时间间隔，单位：s")]
        LeftItemTrendInterval,
        [System.ComponentModel.Description("自定义套利行情")]
        DiyArbitrageQuote,
        [System.ComponentModel.Description("套保显示开关")]
        IsShowHedge,
        [System.ComponentModel.Description("移仓助手开关")]
        RePosition,
        [System.ComponentModel.Description("自定义套利交易")]
        DiyArbitrageTrade,
        [System.ComponentModel.Description("系列期权")]
        SerialOption,
        [System.ComponentModel.Description("关闭指标广场入口")]
        CloseIndicatorSquare,
        [System.ComponentModel.Description("交易柜台等待读写锁")]
        TradeAdapterReadWriterLock,
        [System.ComponentModel.Description("Grid布局计算使用.net 6版本方法")]
        GridSetFinalSizeMaxDiscrepancy,
        [System.ComponentModel.Description("策略回测")]
        StrategyBacktesting,
        [System.ComponentModel.Description("飞马柜台放弃行权手数传0")]
        FemasOptAbandon,
        [System.ComponentModel.Description("VIX")]
        VIXTab
    }
}

namespace GalvaRia.Business.Formatting {
    /// <summary>
    /// Names are lower snake case, so any conversion to or from text by name depends on this exact
    /// spelling, and Enum.Parse is case-sensitive unless told to ignore case.
    /// </summary>
    public enum FieldValueColor {
        custom,
        code_name,
        plain,
        macro,
        rise_fall_by_preclose,
        rise_fall_by_zero,
        rise,
        fall,
        white,
        notify
    }

    /// <summary>
    /// ChangeWithPrefix is the one PascalCase name among lower snake case ones, so text matched
    /// against it by name must use that casing.
    /// </summary>
    public enum FieldValueFormat {
        text,
        number,
        percentage,
        precise,
        precise_3,
        precise_4,
        market_precise,
        volume,
        market_volume,
        plus_unit_int,
        money,
        earning_ratio,
        market_volume_no_unit,
        percentage_no_plus,
        ratio_to_percentage,
        r_text,
        brand_precise,
        brand_percentage,
        new_share,
        ChangeWithPrefix
    }
}

namespace GalvaRia.Business.Options {
    /// <summary>
    /// DelayedPostLogin is 0 and therefore the default reason.
    /// </summary>
    public enum OptionTMetadataPrewarmReason {
        DelayedPostLogin,
        UserOpenedOptionT
    }
}

namespace GalvaRia.Business.PositionProfit {
    /// <summary>
    /// Ok is 0, so an unassigned status reads as Ok; a result only shows NoAccount, NotOpened or
    /// Failed when one of them is set explicitly.
    /// </summary>
    public enum PositionProfitLoadStatus {
        Ok,
        NoAccount,
        NotOpened,
        Failed
    }
}

namespace GalvaRia.Business.SecurityGrid.Definitions {
    /// <summary>
    /// Auto is 0 and the default alignment.
    /// </summary>
    public enum ColumnAlignment {
        Auto,
        Left,
        Right,
        Center
    }

    /// <summary>
    /// Lets a grid be told its board type, with or without a list of RelatedQuotationDefinition
    /// head entries, and read back through GetBordType.
    /// </summary>
    public interface IBoardTypeSettable {
        bool isNeedCalcRequestRist { get; set; }
        board_type GetBordType();
        void SetBoardType(board_type type, System.Collections.Generic.List<RelatedQuotationDefinition> headList);
        void SetBoardType(board_type type);
        void SetDefaultFields(GalvaRia.Model.QuoteField field, GalvaRia.Model.SortOrder order);
    }

    /// <summary>
    /// Board kinds numbered implicitly from 0, default_type 0, index_type 1 and so on; inserting a
    /// member anywhere but the end shifts the integer of every later member, which changes what any
    /// stored or cast number refers to.
    /// </summary>
    public enum board_type {
        default_type,
        index_type,
        sh_through_type,
        hot_block_industry_type,
        hot_block_stock_type,
        compare_sh_stock_type,
        hk_stock_type,
        hk_stock_through_type,
        important_stock_type,
        future_block_sameCol_type,
        block_sameCol_type,
        block_sameCol_ChinaMarkettype,
        selected_securities_type,
        small_helper_selfstock_type,
        foreign_exchange_type,
        new_three_board_type,
        negative_stock_pool_type,
        multitray_stock_pool_type,
        AchievementExpectedIncreasel_stock_pool_type,
        ai_similarty_type,
        ai_similarty_belong_block_type,
        shanghai_gold_type,
        link_futures_stock_type,
        main_contract,
        futures_stock_type,
        foreign_block,
        foreign_futures_type,
        bonds_type,
        golbal_type,
        CDR_type,
        multiple_futures_goods_type,
        multiple_futures_foreign_goods_type,
        multiple_futures_finance_type,
        multiple_futures_exchange_type,
        selected_focus_block,
        selfstock_type,
        selfstock_type2,
        selfstock_type3,
        selfstock_type4,
        selfstock_type5,
        recent_type,
        index_futures,
        sh_sz_close_fund,
        sh_sz_otc_fund,
        sh_sz_reits,
        show_index,
        related_block_type,
        MarketView_SelfStock,
        MarketView_AsiaPacific,
        MarketView_ExChange,
        MarketView_Index,
        Industry_block_type,
        q_Industry_block_type,
        related_stock_type,
        index_short_list_type,
        block_short_list_type,
        compare_list_type,
        hk_index_short_list_type,
        jgc_type,
        hide_index,
        secondary_stock_type,
        unlisted_stock_type,
        szxl_index_type,
        full_screen_type,
        full_screen_type1,
        full_screen_type2,
        bonds_xiaogongmu_type,
        common_short_list_type,
        calloption_hq_type,
        capital_flow_type,
        hsag_type,
        kcb_type,
        hsbg_type,
        MarketView_ZTGG,
        MarketView_ZBGG,
        all_type,
        limitdown_stock_pool,
        rocker_stock_pool,
        limitup_stock_pool,
        boom_stock_pool,
        MultipleContract,
        ke_zhuan_zhai_type,
        hsgt_type,
        main_increase,
        hk_index_type,
        full_screen_type_hot_block,
        full_screen_type_rise_order,
        full_screen_type_limit_up,
        full_screen_type_history_highest,
        full_screen_type_lgt,
        full_screen_type_rzrq,
        full_screen_type_sbzc,
        full_screen_type_qfiizc,
        full_screen_type_boom,
        full_screen_type_future,
        full_screen_type_exchange,
        futures_index_contract_type,
        london_gold_type,
        futures_small_window_type,
        futures_stock_type_tl,
        contract_index_futures,
        commodityindex_futures,
        ETFHoldSharesStock,
        option_watch_type,
        option_rank_type,
        diy_arbitrage_type,
        vix_index,
        vix_securities_index,
        calloption_hq_default_type,
        calloption_hq_market_type,
        calloption_hq_trade_type,
        calloption_hq_custom_type,
        calloption_hq_volatility_type,
        related_contract_type,
        // Boards of the product's market pages (025) with no column scheme above.
        union_usa,
        union_uk,
        notsuspend,
        notsuspendKzzCustom,
        fund,
        HGT_Trans_Vol_Top10,
        ipo,
        xgsg,
        Internation_All,
        futureswatchlist,
        // Boards of the widgets (021) with no column scheme above.
        da_shang_futures,
        comprehensive,
        AgreementFutures,
        WatchList_CFD,
        WatchList_IDX,
        WatchList_BIN,
        WatchList_FEX,
        WatchList_GHB
    }
}

namespace GalvaRia.Business.SensitiveWords {
    /// <summary>
    /// Values are explicit and not contiguous: 349 to 356, then 508, then 548 to 550. A member
    /// added after PointerAggregation without its own value would get 551, so each new member needs
    /// the number meant for it written out.
    /// </summary>
    public enum SensitiveWordCheckAppId {
        OptionalPlateNameEditing = 349,
        PointerCodeEditing = 350,
        PointerNameEditing = 351,
        TrendNoteEditing = 352,
        DiyTemplateEditing = 353,
        MultiAccountMark = 354,
        MultiAccountGroup = 355,
        PointerGroupEditing = 356,
        DrawLineText = 508,
        PointerDescriptionEditing = 548,
        PointerParamNameEditing = 549,
        PointerAggregation = 550
    }
}

namespace GalvaRia.Business.TradeDayAndTimeManager {
    /// <summary>
    /// Equal is 0 and the default comparison.
    /// </summary>
    public enum CompareType {
        Equal,
        FirstBiggerEqual,
        FirstSmallerEqual
    }

    /// <summary>
    /// Unknown is 0, so an unset state reads as Unknown rather than Trading or Closed.
    /// </summary>
    public enum MarketSessionState {
        Unknown,
        Trading,
        Closed
    }
}

namespace GalvaRia.Business.TradeLink {
    /// <summary>
    /// A trade widget's account side: the current account, a switcher visibility flag, its trade
    /// context, events for a changed or removed account, and an asynchronous account switch.
    /// </summary>
    public interface ITradeWidget {
        GalvaRia.Model.BrokerAccount CurrentAccount { get; }
        bool SwitcherVisible { get; set; }
        TradeContext TradeContext { get; set; }
        event System.Action<GalvaRia.Model.BrokerAccount> AccountChanged;
        event System.Action<GalvaRia.Model.BrokerAccount> AccountRemoved;
        System.Threading.Tasks.Task SwitchAccountAsync(GalvaRia.Model.BrokerAccount account);
    }
}

namespace GalvaRia.Business.TradeSettings {
    /// <summary>
    /// Chinese text values for trade settings; as public const strings they are copied into any
    /// assembly that uses them, so changing one needs those assemblies rebuilt to take effect.
    /// </summary>
    public static class TradeSettingTextValues {
        public const string StepFollowPrice = "阶梯追价";
        public const string MarketFollowPrice = "市价";
        public const string NeverStopFollowing = "不终止";
        public const string PermanentValidity = "永久有效";
    }

    /// <summary>
    /// None is 0 and the default, so an unset strategy reads as None.
    /// </summary>
    public enum TradeStopStrategy {
        None,
        LimitStopOrder,
        LimitStopLoss,
        LimitStopProfit,
        PriceStopOrder,
        PriceStopLoss,
        PriceStopProfit,
        DynamicTrack
    }
}

namespace GalvaRia.Business.WatchAssist {
    /// <summary>
    /// Delegate slots for an option watch grid; each is get/set, so a handler can be replaced at
    /// any time, and one never assigned stays null.
    /// </summary>
    public interface IOptionWatchGridInterface {
        /// <summary>
        /// FilterDataHandler takes a bool and returns a Task for the caller to await.
        /// </summary>
        System.Func<bool, System.Threading.Tasks.Task> FilterDataHandler { get; set; }
        /// <summary>
        /// IsFeedFilterFunc is a synchronous predicate on one OptionWatchAssistItemModel.
        /// </summary>
        System.Func<OptionWatchAssistItemModel, bool> IsFeedFilterFunc { get; set; }
        System.Func<GalvaRia.Model.QuoteField, GalvaRia.Model.SortOrder, System.Threading.Tasks.Task> ColumnFieldSortedHandler { get; set; }
        System.Action NewDataArrivedHandler { get; set; }
        System.Func<System.Threading.Tasks.Task> ResumeRefreshHandler { get; set; }
    }

    /// <summary>
    /// Watch keys, each with a Chinese Description text; CallOption is 0 and the default, and Root
    /// comes last.
    /// </summary>
    public enum WatchAssistKey {
        [System.ComponentModel.Description("认购期权")]
        CallOption,
        [System.ComponentModel.Description("认沽期权")]
        PutOption,
        [System.ComponentModel.Description("实值期权")]
        InTheMoneyOption,
        [System.ComponentModel.Description("虚值期权")]
        OutOfMoneyOption,
        [System.ComponentModel.Description("平值期权")]
        FlatValeOption,
        [System.ComponentModel.Description("期货通自选")]
        FutureSelfSetConfig,
        [System.ComponentModel.Description("自定义板块")]
        SelfBlock,
        [System.ComponentModel.Description("指定标的合约")]
        OptionSelectSecurity,
        [System.ComponentModel.Description("大单买入")]
        BigBuy,
        [System.ComponentModel.Description("大单卖出")]
        BigSell,
        [System.ComponentModel.Description("涨停封板")]
        LockTopRise,
        [System.ComponentModel.Description("打开涨停")]
        UnlockTopRise,
        [System.ComponentModel.Description("跌停封板")]
        LockTopFall,
        [System.ComponentModel.Description("打开跌停")]
        UnlockTopFall,
        [System.ComponentModel.Description("区间放量涨")]
        RangeVolumeRise,
        [System.ComponentModel.Description("区间放量跌")]
        RangeVolumeFall,
        [System.ComponentModel.Description("区间放量平")]
        RangeVolumeBalance,
        [System.ComponentModel.Description("单笔冲涨")]
        SingleSurge,
        [System.ComponentModel.Description("单笔冲跌")]
        SingleSlump,
        [System.ComponentModel.Description("涨停大减")]
        TopRiseVolumeSlump,
        [System.ComponentModel.Description("跌停大减")]
        TopFallVolumeSlump,
        [System.ComponentModel.Description("监控范围联动")]
        WatchRangeLink,
        [System.ComponentModel.Description("其他监控范围")]
        OtherSpyRange,
        [System.ComponentModel.Description("外汇")]
        WH,
        [System.ComponentModel.Description("上海黄金")]
        SHHJ,
        [System.ComponentModel.Description("伦敦金")]
        LDJ,
        [System.ComponentModel.Description("其他监控参数")]
        OtherSpyParameter,
        [System.ComponentModel.Description("涨幅超过")]
        RiseThan,
        [System.ComponentModel.Description("跌幅超过")]
        FallThan,
        [System.ComponentModel.Description("急速拉升")]
        RiseQuickly,
        [System.ComponentModel.Description("猛烈打压")]
        FallQuickly,
        [System.ComponentModel.Description("急速上涨")]
        FastRise,
        [System.ComponentModel.Description("急速下跌")]
        FastFall,
        [System.ComponentModel.Description("成交异动")]
        TransactionChange,
        [System.ComponentModel.Description("走势异动")]
        TrendChange,
        [System.ComponentModel.Description("国内期货合约与指数")]
        HomeFutureAndIndex,
        [System.ComponentModel.Description("国内期权")]
        HomeOption,
        [System.ComponentModel.Description("期货主力")]
        FutureMain,
        [System.ComponentModel.Description("期货夜盘")]
        FutureNight,
        [System.ComponentModel.Description("中金所")]
        CFFE,
        [System.ComponentModel.Description("上交所")]
        SSE,
        [System.ComponentModel.Description("深交所")]
        SZSE,
        [System.ComponentModel.Description("上期所")]
        SHFE,
        [System.ComponentModel.Description("大商所")]
        DCEX,
        [System.ComponentModel.Description("郑商所")]
        ZCEX,
        [System.ComponentModel.Description("广期所")]
        GZFE,
        [System.ComponentModel.Description("上能源")]
        UCFS,
        [System.ComponentModel.Description("期货指数")]
        UIFI,
        [System.ComponentModel.Description("能源")]
        YY,
        [System.ComponentModel.Description("化工")]
        HG,
        [System.ComponentModel.Description("建材")]
        JC,
        [System.ComponentModel.Description("钢铁")]
        GT,
        [System.ComponentModel.Description("黑色产业")]
        HSCY,
        [System.ComponentModel.Description("有色金属")]
        YSJS,
        [System.ComponentModel.Description("煤炭")]
        MT,
        [System.ComponentModel.Description("贵金属")]
        GJS,
        [System.ComponentModel.Description("油脂油料")]
        YZYL,
        [System.ComponentModel.Description("谷物饲料")]
        GWSL,
        [System.ComponentModel.Description("农副软商")]
        NFRS,
        [System.ComponentModel.Description("金融板块")]
        JRBK,
        [System.ComponentModel.Description("外盘期货合约与指数")]
        ForeignFutureAndIndex,
        [System.ComponentModel.Description("芝加哥CME")]
        ZJGCME,
        [System.ComponentModel.Description("纽约NYMEX")]
        NYMEX,
        [System.ComponentModel.Description("纽约COMEX")]
        NYCOMEX,
        [System.ComponentModel.Description("芝加哥CBOT")]
        ZJGCBOT,
        [System.ComponentModel.Description("纽约ICE")]
        NYICE,
        [System.ComponentModel.Description("伦敦ICE")]
        LDICE,
        [System.ComponentModel.Description("伦敦有色")]
        LDYS,
        [System.ComponentModel.Description("香港HKEX")]
        XGHKEX,
        [System.ComponentModel.Description("新加坡SGX")]
        XJPSGX,
        [System.ComponentModel.Description("马来西亚BMD")]
        MLXYBMD,
        [System.ComponentModel.Description("根节点")]
        Root
    }
}
