namespace GalvaRia.Http.Proxy;

/// <summary>
/// 代理类型
/// </summary>
public enum ProxyType
{
    /// <summary>
    /// 无代理
    /// </summary>
    None,
    /// <summary>
    /// HTTP代理
    /// </summary>
    Http,
    /// <summary>
    /// SOCKS5代理
    /// </summary>
    Socks5,
    /// <summary>
    /// 系统代理
    /// </summary>
    System
}
