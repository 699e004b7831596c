using GalvaRia.Model.Events.Network;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Network;

/// <summary>
/// 顶层接收并转发 WebView 的 DoH 策略。
///
/// Core 只负责触发页面同步和本机代理生命周期，不直接持有 WebView 控件，
/// 以保持与 Avalonia 顶层解耦。
/// </summary>
public interface IWebViewDohService : IDisposable
{
    /// <summary>WebView 使用的本机代理端口</summary>
    int ProxyPort { get; }

    /// <summary>当前是否处于紧急路由状态</summary>
    bool IsEmergencyActive { get; }

    /// <summary>路由变化时触发</summary>
    event Action? RouteChanged;

    /// <summary>创建本机代理</summary>
    Task InitializeAsync();

    /// <summary>
    /// 应用一条来自指定 GMS 的 H5 策略命令。
    /// </summary>
    Task<bool> ApplyCommandAsync(WebViewDohPolicyReceivedEvent policy, CancellationToken cancellationToken);

    /// <summary>获取 HDP HTTP 连接使用的临时入口。</summary>
    Task<HdpHttpEmergencyRoute?> GetHdpHttpRouteAsync(string scope, CancellationToken cancellationToken);
}
