using Avalonia.Controls;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 浏览器 Bridge 可注入的命名对象。
/// <para>
/// 网页侧通过 <c>callCpp(objectName, functionName, argString)</c> 调用封装层暴露的对象方法，
/// 封装层在该接口内完成权限判断、业务派发和结果序列化。抽象保持窗口无关，
/// 具体网站只需要实现自己的对象名、白名单和处理逻辑。
/// </para>
/// </summary>
internal interface CalreVioWebBridgeObject
{
    /// <summary>
    /// 网页侧可见的顶级对象名，必须使用稳定业务名而非内部类名。
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 判断当前页面 URL 是否允许调用。对象方法表达能力，页面白名单控制能力使用范围，
    /// 两者必须同时通过才会进入 <see cref="HandleAsync(GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext)"/>。
    /// </summary>
    bool IsAllowed(Uri uri);

    /// <summary>
    /// 构建页面文档开始时执行的脚本，用于暴露 <c>window.&lt;Name&gt;</c> 的具体方法。
    /// 返回空字符串表示当前对象不需要文档开始脚本。
    /// </summary>
    string BuildDocumentStartScript();

    /// <summary>
    /// 构建页面导航完成后执行的脚本，用于原生事件到页面运行时的通知。
    /// 返回空字符串表示当前对象不需要导航完成脚本。
    /// </summary>
    Task<string> BuildNavigationCompletedScriptAsync(GalvaRiaWebBridgeContext context);

    /// <summary>
    /// 在对象的测试校验阶段按业务需要追加 WebView2 环境和权限处理，
    /// 用于业务专属的环境初始化，生产代码可以保留空实现。
    /// </summary>
    void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args);

    /// <summary>
    /// 处理一次解码后的桥接请求。
    /// <remarks>
    /// 实现返回可序列化对象，桥接层负责生成 callCpp 响应；返回 <c>null</c> 时由具体方法明确定义成功空结果语义。
    /// </remarks>
    /// </summary>
    Task<object?> HandleAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context);
}

/// <summary>
/// 用于采集 Web Sandbox bridge 链路节点的最小旁路记录接口。
///
/// <para>
/// bridge 层只通过该接口输出链路节点，不直接依赖日志实现或具体控制台协议。
/// Web Sandbox 组合层实现这个接口，并通过 <see cref="GalvaRiaBrowserView"/> 统一注入到当前窗口持有的页面对象中。
/// 这里记录的是 Web Sandbox 适配后的 callCpp 和 emitEventToClient 语义，不是 native 内部类型本身。
/// </para>
/// </summary>
public interface CalreVioWebBridgeTraceSink
{
    /// <summary>
    /// 记录一个已经翻译到 Web Sandbox bridge 语义的链路节点事件。
    /// </summary>
    void OnTrace(GalvaRiaWebBridgeTraceEntry entry);
}
