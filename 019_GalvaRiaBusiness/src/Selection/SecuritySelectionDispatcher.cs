/*
 * Routes a security selection from a UI control to a host that applies it, by walking the
 * control's visual ancestors from the control itself upward. Before routing, a broadcastable
 * futures selection made outside any order panel is copied into the first visible order panel
 * found in the desktop windows. The requested scope decides the search: MainPage checks ancestor
 * main-page hosts and then the optional provider's host, CurrentPanelGroup checks only panel-group
 * hosts, and any other scope tries both kinds at each ancestor. Every path returns whether a host
 * accepted the request, and writes debug lines when quote debug logging is on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Selection;

public sealed class SecuritySelectionDispatcher : ISecuritySelectionDispatcher
{
    /// <summary>
    /// Optional; when null, the MainPage scope can only be handled by an ancestor host and has no
    /// registered fallback.
    /// </summary>
    private readonly IMainPageSecuritySelectionHostProvider? _mainPageHostProvider;

    public SecuritySelectionDispatcher(IMainPageSecuritySelectionHostProvider? mainPageHostProvider = null)
    {
        this._mainPageHostProvider = mainPageHostProvider;
    }

    /// <summary>
    /// Wraps the arguments in a request. The defaults give Auto scope and a user-interaction
    /// source.
    /// </summary>
    public bool Dispatch(
        Control sourceControl,
        Security security,
        SecuritySelectionScopeKind preferredScope = SecuritySelectionScopeKind.Auto,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.UserInteraction)
    {
        return this.Dispatch(new SecuritySelectionRequest
        {
            SourceControl = sourceControl,
            Security = security,
            PreferredScope = preferredScope,
            SelectionSource = selectionSource
        });
    }

    public bool Dispatch(SecuritySelectionRequest request)
    {
        // A null request, a missing source control, or a null or bad security returns false before
        // any panel sync or host lookup. The log line copes with a null request by describing
        // Security.BadSecurity, which prints as <invalid>.
        if (request == null || request.SourceControl == null || Security.IsNullOrBad(request.Security))
        {
            LogDispatchDebug($"Ignored invalid request, scope={request?.PreferredScope}, selectionSource={request?.SelectionSource}, source={DescribeControl(request?.SourceControl)}, security={DescribeSecurity(request?.Security ?? Security.BadSecurity)}");
            return false;
        }
        LogDispatchDebug($"Dispatch start, scope={request.PreferredScope}, selectionSource={request.SelectionSource}, source={DescribeControl(request.SourceControl)}, security={DescribeSecurity(request.Security)}, sourceListCount={request.SourceSecurities?.Count ?? 0}, sourceTitle={request.SourceTitle ?? "<null>"}");
        // Runs before routing and whatever the outcome, so the order panel is updated even when no
        // host accepts the request.
        SyncVisibleOrderPanelForActiveSelection(request);

        // Auto and any other unlisted scope value fall through to automatic dispatch.
        return request.PreferredScope switch
        {
            SecuritySelectionScopeKind.MainPage => this.TryDispatchToMainPageHost(request),
            SecuritySelectionScopeKind.CurrentPanelGroup => TryDispatchToPanelGroupHost(request),
            _ => this.TryDispatchAutomatically(request)
        };
    }

    /// <summary>
    /// At each ancestor, nearest first, a panel-group host is tried before a main-page host, so a
    /// control implementing both handles the request as a panel group. A host returning false does
    /// not stop the walk. Unlike the MainPage scope, no registered host is consulted here.
    /// </summary>
    private bool TryDispatchAutomatically(SecuritySelectionRequest request)
    {
        var sourceControl = request.SourceControl;
        var security = request.Security;
        foreach (var ancestor in EnumerateAncestorControls(sourceControl))
        {
            if (ancestor is IPanelGroupSecuritySelectionHost panelGroupHost &&
                panelGroupHost.TryApplyCurrentPanelGroupSecuritySelection(request))
            {
                LogDispatchDebug($"Auto scope handled by panel-group host {DescribeControl(ancestor)}, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                return true;
            }

            if (ancestor is IMainPageSecuritySelectionHost mainPageHost &&
                mainPageHost.TryApplyMainPageSecuritySelection(request))
            {
                LogDispatchDebug($"Auto scope handled by main-page host {DescribeControl(ancestor)}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                return true;
            }
        }

        LogDispatchDebug($"Auto scope not handled, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
        return false;
    }

    /// <summary>
    /// Returns at the first ancestor panel-group host that accepts the request. There is no
    /// fallback outside the visual tree.
    /// </summary>
    private static bool TryDispatchToPanelGroupHost(SecuritySelectionRequest request)
    {
        var sourceControl = request.SourceControl;
        var security = request.Security;
        foreach (var ancestor in EnumerateAncestorControls(sourceControl))
        {
            if (ancestor is IPanelGroupSecuritySelectionHost panelGroupHost &&
                panelGroupHost.TryApplyCurrentPanelGroupSecuritySelection(request))
            {
                LogDispatchDebug($"CurrentPanelGroup scope handled by {DescribeControl(ancestor)}, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                return true;
            }
        }

        LogDispatchDebug($"CurrentPanelGroup scope not handled, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
        return false;
    }

    /// <summary>
    /// Skips when the source cannot broadcast, when the security is not in a futures market, or
    /// when the source already sits inside an order panel. Otherwise only one panel is updated:
    /// with two visible windows that each hold a visible panel, only the panel in the window that
    /// comes first in desktop.Windows receives the security.
    /// </summary>
    private static void SyncVisibleOrderPanelForActiveSelection(SecuritySelectionRequest request)
    {
        if (!SecuritySelectionSourceHelper.CanBroadcast(request.SelectionSource) ||
            request.SourceControl == null ||
            Security.IsNullOrBad(request.Security) ||
            !IsFuturesOrderCandidate(request.Security))
        {
            return;
        }

        foreach (var ancestor in EnumerateAncestorControls(request.SourceControl))
        {
            if (ancestor is IFuturesOrderPanel)
            {
                return;
            }
        }

        // Only a classic desktop lifetime exposes a window list; under any other lifetime the sync
        // is skipped.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        foreach (var window in desktop.Windows)
        {
            if (!window.IsVisible)
            {
                continue;
            }

            foreach (var visual in window.GetVisualDescendants())
            {
                // IsEffectivelyVisible also requires every ancestor to be visible, so a panel
                // inside a hidden container is passed over.
                if (visual is IFuturesOrderPanel panel && visual.IsEffectivelyVisible)
                {
                    ((ISecuritySettable)panel).security = request.Security;
                    LogDispatchDebug($"Visible order panel synced, source={DescribeControl(request.SourceControl)}, security={DescribeSecurity(request.Security)}");
                    return;
                }
            }
        }
    }

    private static bool IsFuturesOrderCandidate(Security security)
    {
        return security.Market.IsFuturesSelf();
    }

    /// <summary>
    /// Ancestors are searched first, so a main-page host in the source's own tree wins over the
    /// registered one. The registered host is then tried once, even if it was an ancestor that
    /// already declined.
    /// </summary>
    private bool TryDispatchToMainPageHost(SecuritySelectionRequest request)
    {
        var sourceControl = request.SourceControl;
        foreach (var ancestor in EnumerateAncestorControls(sourceControl))
        {
            if (ancestor is IMainPageSecuritySelectionHost mainPageHost &&
                mainPageHost.TryApplyMainPageSecuritySelection(request))
            {
                LogDispatchDebug($"MainPage scope handled by {DescribeControl(ancestor)}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
                return true;
            }
        }

        var registeredHost = this._mainPageHostProvider?.CurrentHost;
        if (registeredHost != null &&
            registeredHost.TryApplyMainPageSecuritySelection(request))
        {
            LogDispatchDebug($"MainPage scope handled by registered host {registeredHost.GetType().Name}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
            return true;
        }

        LogDispatchDebug($"MainPage scope not handled, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
        return false;
    }

    /// <summary>
    /// Yields the source itself first, then each visual parent up to the root, skipping visuals
    /// that are not Controls. Iteration is lazy, so callers that return early stop the walk.
    /// </summary>
    private static IEnumerable<Control> EnumerateAncestorControls(Control sourceControl)
    {
        for (Visual? current = sourceControl; current != null; current = current.GetVisualParent())
        {
            if (current is Control control)
            {
                yield return control;
            }
        }
    }

    private static void LogDispatchDebug(string message)
    {
        if (!LogHelper.Quote.EnableDebugLog)
        {
            return;
        }

        LogHelper.Quote.LogDebug($"[SecuritySelectionDispatcher] {message}");
    }

    private static string DescribeControl(Control? control)
    {
        return control?.GetType().Name ?? "<null>";
    }

    /// <summary>
    /// A null or bad security prints as &lt;invalid&gt; without reading Code.
    /// </summary>
    private static string DescribeSecurity(Security security)
    {
        return Security.IsNullOrBad(security) ? "<invalid>" : security.Code.ToString();
    }
}
