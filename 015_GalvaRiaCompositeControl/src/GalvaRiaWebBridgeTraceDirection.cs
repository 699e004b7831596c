namespace GalvaRia.CompositeControl;

/// <summary>
/// 表示 Web Sandbox bridge 链路事件的调用方向。
///
/// <para>
/// Web Sandbox 适配前端 API，并通过 <see cref="CalreVioWebBridgeTraceSink"/>
/// 官方 API 输出调试日志；浏览器上下文内的 JSON 转换由 <c>GalvaRiaWebBridgeClientSource</c>
/// 完成。方向只描述本地 Avalonia runtime 的调用方向，
/// 不对应底层 native 实现；payload 必须按相应协议后续章节定义的消息类型传递，
/// 不能把底层 native 内部类型直接串联。
/// </para>
/// </summary>
public enum GalvaRiaWebBridgeTraceDirection
{
    /// <summary>
    /// 浏览器到 Web Sandbox 的调用，覆盖 EventEmitter、emitEventToClient 和 H5 转发 callCpp。
    /// </summary>
    WebToClient,

    /// <summary>
    /// Web Sandbox 到浏览器的调用，覆盖 client emit 事件和注入 callCpp 回包。
    /// </summary>
    ClientToWeb,
}
