/*
 * Carries the web view, its owning control and the browser options to bridge handlers, and derives
 * the current page address and the owner window from them.
 */
using Avalonia.Controls;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaWebBridgeContext
{
    public GalvaRiaWebBridgeContext(NativeWebView webView, Control owner, GalvaRiaBrowserOptions options)
    {
        WebView = webView;
        Owner = owner;
        Options = options;
    }

    public NativeWebView WebView { get; }

    public Control Owner { get; }

    public GalvaRiaBrowserOptions Options { get; }

    public string CurrentUrl
        => GalvaRiaNativeWebViewHelper.ReadStringProperty(WebView, "Source");

    /// <summary>
    /// Null for embedded login, and also when the owner's top level is not a Window.
    /// </summary>
    public Window? OwnerWindow
        => Options.EmbeddedLogin
            ? null
            : TopLevel.GetTopLevel(Owner) as Window;
}
