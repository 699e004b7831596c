namespace GalvaRia.CompositeControl;

/// <summary>
/// 决定 Web Sandbox 的 callCpp 和 emitEventToClient bridge 可访问的本地 Web Bridge 对象。
/// 不同业务窗口和认证相关 URL 使用不同 mode，避免把旧原生桥上下文误带到 Web 子窗口。
/// <list type="bullet">
/// <item><description><see cref="Auto"/> 根据初始订阅 URL 推断本地对象范围。</description></item>
/// <item><description><see cref="None"/> 不注入任何本地 bridge 对象。</description></item>
/// <item><description><see cref="Feedback"/> 注入意见反馈桥接对象。</description></item>
/// <item><description><see cref="Community"/> 注入兼容旧社区窗口的桥接对象。</description></item>
/// <item><description><see cref="Basis"/> 注入合约交流窗口桥接对象。</description></item>
/// <item><description><see cref="Login"/> 注入登录回调桥接对象。</description></item>
/// <item><description><see cref="RiskVerification"/> 注入风控助手桥接对象，服务模拟交易需要身份验证的外部页面。</description></item>
/// <item><description><see cref="Discovery"/> 注入发现页桥接对象，复用 WebView2 通用页面宿主展示功能导览。</description></item>
/// <item><description><see cref="FuturesProductChains"/> 注入期货产品链桥接对象，处理产品链页面的小周期波动表格请求。</description></item>
/// <item><description><see cref="Generic"/> 注入通用超文本页面桥接对象，不再保留旧原生 callCpp 桥的兼容入口。</description></item>
/// <item><description><see cref="OptionAnalysis"/> 注入期权分析桥接对象，让页面的历史数据读取走 callCpp。</description></item>
/// <item><description><see cref="OptionScan"/> 注入期权扫描桥接对象，保存扫描条件并处理工具条事件。</description></item>
/// <item><description><see cref="OptionMarketOverview"/> 注入期权合约概览桥接对象，支持链表点击和行情窗口跳转。</description></item>
/// <item><description><see cref="ForexOverview"/> 注入外汇概览桥接对象，支持页面订阅事件和窗口活动通知。</description></item>
/// <item><description><see cref="SectorHeatmap"/> 注入板块热力桥接对象，支持页面请求 Excel 导出。</description></item>
/// <item><description><see cref="PositionAnalysis"/> 注入持仓分析桥接对象，支持上下文读取和偏好保存。</description></item>
/// <item><description><see cref="TransferHistory"/> 注入转账历史桥接对象，支持页面初始化上下文读取。</description></item>
/// <item><description><see cref="ConditionSign"/> 注入客户端条件单签名桥接对象，处理签名页提交、关闭和尺寸 ack。</description></item>
/// <item><description><see cref="IndicatorSquare"/> 注入指标广场/指标世界桥接对象，处理自定义指标和智能选股的本软件窗口动作。</description></item>
/// <item><description><see cref="CloudWarn"/> 注入跨平台 Web Sandbox 实现的在线预警桥接对象，支持保持流程、其他指标、编辑指标等入口。</description></item>
/// </list>
/// </summary>
public enum GalvaRiaWebBridgeMode
{
    /// <summary>
    /// Auto is 0, so a window that never sets a mode gets inference from its URL rather than no
    /// bridge. Opting out requires an explicit None.
    /// </summary>
    Auto = 0,
    None = 1,
    Feedback = 2,
    Community = 3,
    Basis = 4,
    Login = 5,
    RiskVerification = 6,
    Discovery = 7,
    FuturesProductChains = 8,
    Generic = 9,
    OptionAnalysis = 10,
    OptionScan = 11,
    /// <summary>
    /// The numbers are explicit and do not follow the order of the summary list. Give a new mode
    /// the next free number, and never reuse or renumber an existing one.
    /// </summary>
    PositionAnalysis = 12,
    TransferHistory = 13,
    OptionMarketOverview = 14,
    ForexOverview = 15,
    SectorHeatmap = 16,
    ConditionSign = 17,
    IndicatorSquare = 18,
    /// <summary>
    /// CloudWarn is the mode for the online warning window, the only user of the method names in
    /// GalvaRiaCloudWarnClientProtocol.
    /// </summary>
    CloudWarn = 19
}
