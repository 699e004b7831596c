namespace GalvaRia.CompositeControl;

/// <summary>
/// 表示 Web Sandbox bridge 链路事件记录时的稳定处理状态。
/// </summary>
public enum GalvaRiaWebBridgeTraceStatus
{
    /// <summary>
    /// 请求已进入 bridge，但尚无终态回执。
    /// </summary>
    Pending,

    /// <summary>
    /// bridge 端业务处理成功并且返回了非空数据。
    /// </summary>
    Success,

    /// <summary>
    /// bridge 端业务处理成功但返回空数据，表示查询历史没有匹配记录或本次没有可回传的数据。
    /// </summary>
    Empty,

    /// <summary>
    /// bridge 端没有支持该回调方法或事件名。
    /// </summary>
    Unsupported,

    /// <summary>
    /// bridge 端拒绝执行请求，常见于对象未注入或当前页面无权调用。
    /// </summary>
    Denied,

    /// <summary>
    /// 业务层超时，需要和浏览器侧结构化失败节点关联排查。
    /// </summary>
    Timeout,

    /// <summary>
    /// bridge 端业务处理抛出异常。
    /// </summary>
    Error,

    /// <summary>
    /// Client 已通过 WebMessage 将事件推回网页，HTML5 WebSocket 业务层没有观察到最终消费回执。
    /// </summary>
    ClientPush,

    /// <summary>
    /// Client 推送通道不可用或推送过程中失败。
    /// </summary>
    TransportUnavailable,

    /// <summary>
    /// 验证链路中发现请求耗时明显过长，优先验证报表链路。
    /// </summary>
    Slow
}
