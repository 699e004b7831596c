namespace GalvaRia.Interface.SecurityPaintGrid;

public enum SecurityListResultState
{
    /// <summary>
    /// 订阅已发出但尚无有效响应。慢节点先显示 loading，不再提前声明“无数据”。
    /// </summary>
    Pending,
    /// <summary>
    /// Empty is a real answer with no rows, unlike Pending, which has no answer yet.
    /// </summary>
    Empty,
    HasData,
    Failed,
    /// <summary>
    /// 请求已被取消或被更新的订阅替换（如切换页面）。
    /// 不会触发"加载失败"提示，也不会启动重试。
    /// </summary>
    Cancelled,
    AwaitingRouteReset,
    UnsupportedRoute,
}
