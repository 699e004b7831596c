/*
 * Names the kinds of proxy; None is zero, so it is the default value.
 */
namespace GalvaRia.Http.Proxy;

public enum ProxyType
{
    None,
    Http,
    Socks5,
    System
}
