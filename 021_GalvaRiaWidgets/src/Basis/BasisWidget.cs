/*
 * Shows basis data for one security by hosting a browser view whose URL is built from the security
 * code, or "all" when no valid security is set, plus a theme name. Setting security navigates the
 * view. Theme changes, reattachment to the visual tree and becoming visible again each rebuild the
 * URL and navigate again. _currentUrl holds the last requested URL, and Dispose removes the three
 * handlers that the constructor adds.
 */
using System;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Selection;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Basis;

/// <summary>
/// 基差组件。
/// </summary>
public sealed class BasisWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    private const string DefaultBasisCode = "all";
    private readonly GalvaRiaBrowserView _browserView;
    private bool _hasBeenVisibleOnce;
    /// <summary>
    /// Starts as BadSecurity, so the URL falls back to "all" until a valid security is assigned.
    /// </summary>
    private Security _security = Security.BadSecurity;
    public Security security
    {
        get => _security;
        set
        {
            // Assigning a value equal to the current one under Security's == operator returns
            // early, so selecting the same security again causes no navigation.
            if (_security == value)
            {
                return;
            }

            _security = value;
            NavigateToSecurity(value);
        }
    }
    /// <summary>
    /// Last URL sent to the browser, compared case-insensitively to choose between Reload and
    /// Navigate.
    /// </summary>
    private string _currentUrl = string.Empty;

    public BasisWidget()
    {
        var initialUrl = BuildBasisUrl(Security.BadSecurity);
        _currentUrl = initialUrl;
        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            initialUrl,
            "基差",
            "BasisWidget",
            "Basis",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            DiscoverySkinMode: GalvaRiaDiscoverySkinMode.Auto,
            BridgeMode: GalvaRiaWebBridgeMode.Basis));
        _browserView.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        _browserView.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
        _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        Content = _browserView;

        // Dispose removes these subscriptions; without that, ThemeManager.Current's event would
        // keep referencing this widget.
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        AvaloniaIsVisibleChanged += OnAvaloniaIsVisibleChanged;
    }

    /// <summary>
    /// Both feed methods are empty, so all loading goes through browser navigation.
    /// </summary>
    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    public override void Dispose()
    {
        _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        AvaloniaIsVisibleChanged -= OnAvaloniaIsVisibleChanged;
        base.Dispose();
    }

    private void NavigateToSecurity(Security value)
    {
        var targetUrl = BuildBasisUrl(value);
        // Compared before _currentUrl is overwritten; for example, two securities that both fall
        // back to "all" give equal URLs and take the Reload branch.
        var isSameUrl = string.Equals(_currentUrl, targetUrl, StringComparison.OrdinalIgnoreCase);
        _currentUrl = targetUrl;

        // 如果 URL 跟上一个一样（比如都是 "all"），说明 Vue 组件没有重新挂载，主动重载一次。
        if (isSameUrl)
        {
            _browserView.Reload();
            return;
        }

        _browserView.Navigate(targetUrl);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
        => NavigateToCurrentState("theme-changed");

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
        => NavigateToCurrentState("browser-reattached");

    private void OnAvaloniaIsVisibleChanged(bool isVisible)
    {
        if (!isVisible)
        {
            return;
        }

        // The first visible event is skipped because the constructor already loaded the initial
        // URL; only later reappearances navigate again.
        if (!_hasBeenVisibleOnce)
        {
            _hasBeenVisibleOnce = true;
            return;
        }

        NavigateToCurrentState("visible-restored");
    }

    private string BuildBasisUrl(Security value)
    {
        // Null or bad securities map to "all"; other codes are percent-encoded, so a code such as
        // "a/b" becomes "a%2Fb".
        var basisCode = Security.IsNullOrBad(value) ? DefaultBasisCode : Uri.EscapeDataString(value.Code.ToString());
        return HttpEndpoints.Resolve(UrlType.BaseBasisUrl, basisCode, ResolveBasisTheme());
    }

    private static string ResolveBasisTheme()
    {
        // Light themes map to "white", and every other theme maps to "grey".
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? "white"
            : "grey";
    }

    private void NavigateToCurrentState(string reason)
    {
        // Returns only when there is neither a usable security nor a recorded URL.
        if (Security.IsNullOrBad(_security) && string.IsNullOrWhiteSpace(_currentUrl))
        {
            return;
        }

        var targetUrl = BuildBasisUrl(_security);
        var isSameUrl = string.Equals(_currentUrl, targetUrl, StringComparison.OrdinalIgnoreCase);
        var currentBrowserUrl = _browserView.CurrentUrl;
        var browserAlreadyMatches = string.Equals(currentBrowserUrl, targetUrl, StringComparison.OrdinalIgnoreCase);
        // Unlike NavigateToSecurity, there is no Reload branch here: Navigate is called even when
        // the URL is unchanged.
        _currentUrl = targetUrl;

        // 主题切换后，给 Vue 一个新的 URL Query，确保它拿到新的主题参数。
        _browserView.Navigate(targetUrl);
    }
}
