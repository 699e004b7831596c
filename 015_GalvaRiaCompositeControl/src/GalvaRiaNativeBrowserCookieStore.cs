namespace GalvaRia.CompositeControl;

using System.Net;
using Avalonia.Controls;

/// <summary>
/// Exposes Avalonia's native WebView cookie manager through the framework abstraction.
/// This adapter is owned by the WebView host and is not exposed to controls or pages.
/// </summary>
internal sealed class GalvaRiaNativeBrowserCookieStore(NativeWebViewCookieManager manager) : CalreVioBrowserCookieStore
{
    /// <summary>
    /// All calls pass straight to the native manager supplied by the WebView host.
    /// </summary>
    private NativeWebViewCookieManager _manager = manager;

    public void AddOrUpdateCookie(Cookie cookie)
    {
        _manager.AddOrUpdateCookie(cookie);
    }

    public void DeleteCookie(Cookie cookie)
    {
        // Deletion matches on name, domain and path only. The cookie's value and expiry play no
        // part.
        _manager.DeleteCookie(cookie.Name, cookie.Domain, cookie.Path);
    }

    public Task<IReadOnlyList<Cookie>> GetCookiesAsync()
    {
        return _manager.GetCookiesAsync();
    }
}
