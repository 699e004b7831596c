namespace GalvaRia.AuthCore;

/// <summary>
/// 认证请求的发送通道：由宿主按 AuthCoreHttpRequest 发出 HTTP 请求并返回响应文本。
/// </summary>
public delegate Task<string> AuthCoreHttpSender(AuthCoreHttpRequest request);
