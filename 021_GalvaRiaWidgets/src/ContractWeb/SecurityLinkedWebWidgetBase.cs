/*
 * Base class for widgets that show a web page for the selected security inside an embedded browser
 * view, with an empty-state panel laid over it when no valid security is set. Setting the security
 * builds the page URL through the subclass, then navigates, or reloads if the URL is unchanged,
 * and finally lets the subclass react. The last requested URL is kept so the page can be navigated
 * to again when the browser view is reattached, or when the widget becomes visible again after its
 * first showing. After each navigation, reload, restore or browser navigation state change, an
 * optional subclass script is run in the page.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.ContractWeb;

internal abstract class SecurityLinkedWebWidgetBase : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    private readonly GalvaRiaBrowserView _browserView;
    private readonly GalvaRiaEmptyStatePanel _noSecurityPanel;
    private Security _security;
    /// <summary>
    /// Last URL this widget requested; new targets are compared against it to choose reload over
    /// navigate, and it is used to restore the page.
    /// </summary>
    private string _currentUrl;
    /// <summary>
    /// Set on the first visible change, which does not restore; only later visible changes restore
    /// the page.
    /// </summary>
    private bool _hasBeenVisibleOnce;
    private const string AboutBlankUrl = "about:blank";

    protected abstract string PanelTitle { get; }

    protected abstract string BuildNavigateUrl(Security security);

    protected GalvaRiaBrowserView BrowserView => this._browserView;

    protected virtual GalvaRiaBrowserBridgeCallbacks? BridgeCallbacks => null;

    public Security security
    {
        get => this._security;
        set
        {
            // Values equal by == are ignored, so setting the same security again does not reload
            // the page.
            if (this._security == value)
            {
                return;
            }

            this._security = value;
            NavigateToSecurity(value);
        }
    }

    protected SecurityLinkedWebWidgetBase()
    {
        this._noSecurityPanel = new GalvaRiaEmptyStatePanel("请选择合约")
        {
            IsVisible = true,
        };
        this._security = Security.BadSecurity;
        this._currentUrl = AboutBlankUrl;
        // PanelTitle, BrowserScenario, BridgeMode and BridgeCallbacks are read here, before any
        // subclass constructor body has run.
        this._browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            Url: AboutBlankUrl,
            Title: PanelTitle,
            Source: GetType().Name,
            Scenario: BrowserScenario,
            SurfaceStyle: GetSurfaceStyle(),
            BridgeMode: BridgeMode,
            BridgeCallbacks: BridgeCallbacks));
        this._browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        this._browserView.VerticalAlignment = VerticalAlignment.Stretch;
        this._browserView.NavigationStateChanged += OnBrowserNavigationStateChanged;
        this._browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        this.AvaloniaIsVisibleChanged += OnAvaloniaIsVisibleChanged;

        // Both children share one cell; the empty-state panel is added last so it sits over the
        // browser when it is visible.
        Grid rootGrid = new();
        rootGrid.Children.Add(this._browserView);
        rootGrid.Children.Add(this._noSecurityPanel);
        this.Content = rootGrid;
    }

    protected virtual string BrowserScenario => PanelTitle;

    protected virtual GalvaRiaWebBridgeMode BridgeMode => GalvaRiaWebBridgeMode.Auto;

    protected virtual string BuildNavigationPatchScript() => string.Empty;

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    public override void Dispose()
    {
        this._browserView.NavigationStateChanged -= OnBrowserNavigationStateChanged;
        this._browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        this.AvaloniaIsVisibleChanged -= OnAvaloniaIsVisibleChanged;
        base.Dispose();
    }

    private void NavigateToSecurity(Security? security)
    {
        // The security may be null here and is passed on to BuildNavigateUrl, so overrides must
        // handle null.
        this._noSecurityPanel.IsVisible = Security.IsNullOrBad(security);
        var targetUrl = BuildNavigateUrl(security);
        // URLs are compared case-insensitively; a different security that maps to the same URL
        // triggers a reload instead of a new navigation.
        var isReload = string.Equals(this._currentUrl, targetUrl, StringComparison.OrdinalIgnoreCase);
        this._currentUrl = targetUrl;

        if (isReload)
        {
            this._browserView.Reload();
            // Both branches re-run the patch script after the request and then notify subclasses.
            ApplyNavigationPatch();
            OnSecurityNavigated(security);
            return;
        }

        this._browserView.Navigate(targetUrl);
        ApplyNavigationPatch();
        OnSecurityNavigated(security);
    }

    /// <summary>
    /// Shows the given page instead of the security's page and keeps it as the current page, so a
    /// later restore reloads it.
    /// </summary>
    protected void NavigateToPage(string url)
    {
        this._currentUrl = url;
        this._browserView.Navigate(url);
        ApplyNavigationPatch();
    }

    /// <summary>
    /// Runs after the page for a newly set security has been requested.
    /// </summary>
    protected virtual void OnSecurityNavigated(Security? security)
    {
    }

    private void OnBrowserNavigationStateChanged(object? sender, EventArgs e)
    {
        ApplyNavigationPatch();
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        RestoreCurrentPage("browser-reattached");
    }

    private void OnAvaloniaIsVisibleChanged(bool isVisible)
    {
        if (!isVisible)
        {
            return;
        }

        // The first time the widget turns visible is only recorded; every later showing navigates
        // to the current page again.
        if (!this._hasBeenVisibleOnce)
        {
            this._hasBeenVisibleOnce = true;
            return;
        }

        RestoreCurrentPage("visible-restored");
    }

    private void RestoreCurrentPage(string reason)
    {
        // Nothing is restored until a real page has been requested.
        if (string.IsNullOrWhiteSpace(this._currentUrl) || string.Equals(this._currentUrl, AboutBlankUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = string.Equals(this._browserView.CurrentUrl, this._currentUrl, StringComparison.OrdinalIgnoreCase);
        this._browserView.Navigate(this._currentUrl);
        ApplyNavigationPatch();
    }

    /// <summary>
    /// 在页面加载/还原后向页面注入 JS 补丁；由各子类在 BuildNavigationPatchScript 中返回构建脚本。
    /// </summary>
    private void ApplyNavigationPatch()
    {
        var script = BuildNavigationPatchScript();
        // A blank script means no patch; the base returns an empty string, so nothing runs unless
        // a subclass overrides it.
        if (string.IsNullOrWhiteSpace(script))
        {
            return;
        }

        // Not awaited; the script runs without blocking the caller.
        _ = this._browserView.ExecuteScriptAsync(script);
    }

    protected static string ToPageTheme()
    {
        // Light themes map to "white" and all other themes to "grey".
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "grey";
    }

    protected static GalvaRiaBrowserSurfaceStyle GetSurfaceStyle()
    {
        // Light themes get the white surface and all others black; used for the initial view and
        // by subclasses when the theme changes.
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? GalvaRiaBrowserSurfaceStyle.White
            : GalvaRiaBrowserSurfaceStyle.Black;
    }
}
