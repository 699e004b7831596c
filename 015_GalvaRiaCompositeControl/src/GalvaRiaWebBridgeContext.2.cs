/*
 * Holds what a bridge handler needs during a call: the native web view, the control that owns it
 * and the browser options. CurrentUrl reads the view's "Source" property through a helper, and
 * OwnerWindow is null unless the owner's top level is a Window.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalvaRia.UI.Controls;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaWebBridgeContext
{
    public GalvaRiaWebBridgeContext(
        NativeWebView webView,
        Control owner,
        GalvaRiaBrowserOptions options)
    {
        WebView = webView;
        Owner = owner;
        Options = options;
    }

    public NativeWebView WebView { get; }

    public Control Owner { get; }

    public GalvaRiaBrowserOptions Options { get; }

    public string? CurrentUrl => GalvaRiaNativeWebViewHelper.ReadStringProperty(WebView, "Source");

    public Window? OwnerWindow => TopLevel.GetTopLevel(Owner) as Window;
}
