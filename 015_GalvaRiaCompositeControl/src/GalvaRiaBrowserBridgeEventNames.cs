namespace GalvaRia.CompositeControl;

/// <summary>
/// 浏览器页面和客户端之间进行客户端行为通信时使用的统一事件名定义。用于业务 bridge 对接，
/// 页面侧和客户端侧都必须使用同一份命名，避免字符串常量散落在多处。
/// </summary>
public static class GalvaRiaBrowserBridgeEventNames
{
    /// <summary>
    /// 登录页从系统浏览器回调客户端时发出的事件。客户端捕获该事件后重放预缓存登录请求，
    /// 并在原浏览器页面中展示业务后端交还的 HTML 结果。
    /// </summary>
    public const string LoginCallback = "Login.Callback";

    /// <summary>
    /// 风控助手业务页面完成验证后发出的事件。业务 bridge 收到事件后关闭当前浏览器窗口。
    /// </summary>
    public const string RiskVerificationCompleted = "RiskVerification.Completed";

    /// <summary>
    /// 期货产品链窗口点击“开小周期波动表格”时发出的事件。payload 至少包含产品代码、
    /// 当前选中的小周期和可见的小周期 JSON 数组。
    /// </summary>
    public const string FuturesProductChainsOpenSmallTrend = "FuturesProductChains.OpenSmallTrend";

    /// <summary>
    /// 期货产品链窗口告知客户端关闭已经打开的小周期波动表格窗口时发出的事件。
    /// 当前阶段只保留稳定事件名，不直接操作底层窗口资源。
    /// </summary>
    public const string FuturesProductChainsCloseSmallTrend = "FuturesProductChains.CloseSmallTrend";

    /// <summary>
    /// 页面中的单选 group 选择发生变化后发出的事件。payload 至少包含 groupName、index 和
    /// field.id，客户端可据此保存页面查询条件或同步工具条状态。
    /// </summary>
    public const string OptionScanSelectionChanged = "OptionScan.SelectionChanged";

    /// <summary>
    /// 期权合约概览窗口点击链表叶子项后发出的事件。payload 至少包含用于构造竞价界面请求的
    /// key、product、month、strike 和 type。
    /// </summary>
    public const string OptionMarketOverviewOpenQuote = "OptionMarketOverview.OpenQuote";

    /// <summary>
    /// 期权合约概览页面的树形活动状态发生变化时发出的事件。payload 至少包含 date 和
    /// selectedNodeKeys，客户端据此更新标题和筛选工具条状态。
    /// </summary>
    public const string OptionMarketOverviewActivityRequested = "OptionMarketOverview.ActivityRequested";

    /// <summary>
    /// Each value is matched as plain text by both the page and the client. The constant can be
    /// renamed freely, but changing the string breaks the pairing on either side.
    /// </summary>
    public const string ForexOverviewActivityRequested = "ForexOverview.ActivityRequested";
    public const string ForexOverviewSubscribeRequested = "ForexOverview.SubscribeRequested";
    public const string ForexOverviewUnsubscribeRequested = "ForexOverview.UnsubscribeRequested";
    public const string ForexOverviewSelectionChanged = "ForexOverview.SelectionChanged";
    /// <summary>
    /// These names follow the same Area.Action form. The part before the dot equals the name of the
    /// matching GalvaRiaWebBridgeMode member.
    /// </summary>
    public const string PositionAnalysisPreferenceRequested = "PositionAnalysis.PreferenceRequested";
    public const string PositionAnalysisSelectedTabChanged = "PositionAnalysis.SelectedTabChanged";
    public const string TransferHistoryContextRequested = "TransferHistory.ContextRequested";

    /// <summary>
    /// 客户端条件单签名页面提交后发出的事件。页面尺寸和报价直接随 callCpp 参数传递，
    /// 业务 bridge 收到参数后续会根据这些字段调用 Basic_ConditionWithSign。
    /// </summary>
    public const string ConditionSignCompleted = "ConditionSign.Completed";
}
