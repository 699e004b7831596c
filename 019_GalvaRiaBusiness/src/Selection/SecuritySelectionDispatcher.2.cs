/*
 * Routes a security selection from a control to a host that applies it, by walking up the
 * control's visual ancestors. A request is first checked for a source control and a valid
 * security. It may then push a futures security into a visible order panel elsewhere, and only
 * after that is it routed by its preferred scope. MainPage looks for a main-page host among the
 * ancestors and falls back to the registered current host, PanelGroup and CurrentPanelGroup look
 * only for panel-group hosts, and every other scope tries both kinds on each ancestor. The first
 * host that accepts ends the search and the call returns true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Collections.Generic;

namespace GalvaRia.Business.Selection
{
    public sealed class SecuritySelectionDispatcher : ISecuritySelectionDispatcher
    {
        private readonly IMainPageSecuritySelectionHostProvider _mainPageHostProvider;

        /// <summary>
        /// The provider is optional; with null, MainPage requests rely on ancestor hosts only and
        /// have no registered-host fallback.
        /// </summary>
        public SecuritySelectionDispatcher(IMainPageSecuritySelectionHostProvider mainPageHostProvider = null)
        {
            _mainPageHostProvider = mainPageHostProvider;
        }

        /// <summary>
        /// Wraps its arguments in a request; SourceSecurities and SourceTitle are not set by this
        /// overload.
        /// </summary>
        public bool Dispatch(Control sourceControl, Security security, SecuritySelectionScopeKind preferredScope = SecuritySelectionScopeKind.Automatic, SecuritySelectionSource selectionSource = SecuritySelectionSource.Unspecified)
        {
            return Dispatch(new SecuritySelectionRequest
            {
                SourceControl = sourceControl,
                Security = security,
                PreferredScope = preferredScope,
                SelectionSource = selectionSource
            });
        }

        public bool Dispatch(SecuritySelectionRequest request)
        {
            // A request with no source control or an unusable security is logged and rejected
            // before any panel sync or routing, so no host sees it.
            if (request == null || request.SourceControl == null || Security.IsNullOrBad(request.Security))
            {
                LogDispatchDebug($"Ignored invalid request, scope={request?.PreferredScope}, selectionSource={request?.SelectionSource}, source={DescribeControl(request?.SourceControl)}, security={DescribeSecurity(request?.Security ?? Security.BadSecurity)}");
                return false;
            }

            LogDispatchDebug($"Dispatch start, scope={request.PreferredScope}, selectionSource={request.SelectionSource}, source={DescribeControl(request.SourceControl)}, security={DescribeSecurity(request.Security)}, sourceListCount={request.SourceSecurities?.Count ?? 0}, sourceTitle={request.SourceTitle ?? "<null>"}");
            // Runs for every valid request, whatever its scope, and before routing, so the order
            // panel is updated even when no host accepts the selection.
            SyncVisibleOrderPanelForActiveSelection(request);

            switch (request.PreferredScope)
            {
                case SecuritySelectionScopeKind.MainPage:
                    return TryDispatchToMainPageHost(request);
                case SecuritySelectionScopeKind.PanelGroup:
                case SecuritySelectionScopeKind.CurrentPanelGroup:
                    return TryDispatchToPanelGroupHost(request);
                // Any scope other than those named above, including Automatic, falls through to
                // the ancestor search.
                default:
                    return TryDispatchAutomatically(request);
            }
        }

        /// <summary>
        /// Checks each ancestor, starting with the source control itself, first for a panel-group
        /// host and then for a main-page host, so the nearest host of either kind wins. When one
        /// control implements both, the panel-group host is tried first. A host that returns false
        /// does not stop the walk.
        /// </summary>
        private bool TryDispatchAutomatically(SecuritySelectionRequest request)
        {
            var sourceControl = request.SourceControl;
            var security = request.Security;

            foreach (var control in EnumerateAncestorControls(sourceControl))
            {
                if (control is IPanelGroupSecuritySelectionHost panelGroupHost && panelGroupHost.TryApplyCurrentPanelGroupSecuritySelection(request))
                {
                    LogDispatchDebug($"Auto scope handled by panel-group host {DescribeControl(control)}, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                    return true;
                }

                if (control is IMainPageSecuritySelectionHost mainPageHost && mainPageHost.TryApplyMainPageSecuritySelection(request))
                {
                    LogDispatchDebug($"Auto scope handled by main-page host {DescribeControl(control)}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                    return true;
                }
            }

            LogDispatchDebug($"Auto scope not handled, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
            return false;
        }

        /// <summary>
        /// Same walk as the automatic case but ignores main-page hosts, and this scope has no
        /// registered fallback.
        /// </summary>
        private static bool TryDispatchToPanelGroupHost(SecuritySelectionRequest request)
        {
            var sourceControl = request.SourceControl;
            var security = request.Security;

            foreach (var control in EnumerateAncestorControls(sourceControl))
            {
                if (control is IPanelGroupSecuritySelectionHost panelGroupHost && panelGroupHost.TryApplyCurrentPanelGroupSecuritySelection(request))
                {
                    LogDispatchDebug($"CurrentPanelGroup scope handled by {DescribeControl(control)}, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
                    return true;
                }
            }

            LogDispatchDebug($"CurrentPanelGroup scope not handled, selectionSource={request.SelectionSource}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(security)}");
            return false;
        }

        /// <summary>
        /// Copies a futures security into the first effectively visible IFuturesOrderPanel found in
        /// any visible desktop window. It does nothing when the selection source may not broadcast,
        /// when the market is not futures, or when the source control already sits inside an order
        /// panel, so a selection made inside an order panel is not copied to any panel.
        /// </summary>
        private static void SyncVisibleOrderPanelForActiveSelection(SecuritySelectionRequest request)
        {
            if (!SecuritySelectionSourceHelper.CanBroadcast(request.SelectionSource) || request.SourceControl == null || Security.IsNullOrBad(request.Security) || !IsFuturesOrderCandidate(request.Security))
                return;

            foreach (var control in EnumerateAncestorControls(request.SourceControl))
            {
                if (control is IFuturesOrderPanel)
                    return;
            }

            // Outside a classic desktop lifetime there is no window list to search, so nothing is
            // synced.
            var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (desktop == null)
                return;

            foreach (var window in desktop.Windows)
            {
                if (!window.IsVisible)
                    continue;

                // Windows are searched in the order the lifetime lists them, and the search stops
                // at the first match, so at most one panel is updated per request.
                foreach (var visual in window.GetVisualDescendants())
                {
                    if (visual is IFuturesOrderPanel orderPanel && visual.IsEffectivelyVisible)
                    {
                        ((ISecuritySettable)orderPanel).security = request.Security;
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
        /// Ancestors are tried first, so a main-page host that encloses the source wins over the
        /// registered one. The registered host is asked only when no ancestor accepts, and it may
        /// be a host that was already asked during the walk.
        /// </summary>
        private bool TryDispatchToMainPageHost(SecuritySelectionRequest request)
        {
            var sourceControl = request.SourceControl;

            foreach (var control in EnumerateAncestorControls(sourceControl))
            {
                if (control is IMainPageSecuritySelectionHost mainPageHost && mainPageHost.TryApplyMainPageSecuritySelection(request))
                {
                    LogDispatchDebug($"MainPage scope handled by {DescribeControl(control)}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
                    return true;
                }
            }

            var currentMainPageHost = _mainPageHostProvider?.CurrentHost;
            if (currentMainPageHost != null && currentMainPageHost.TryApplyMainPageSecuritySelection(request))
            {
                LogDispatchDebug($"MainPage scope handled by registered host {currentMainPageHost.GetType().Name}, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
                return true;
            }

            LogDispatchDebug($"MainPage scope not handled, source={DescribeControl(sourceControl)}, security={DescribeSecurity(request.Security)}");
            return false;
        }

        /// <summary>
        /// Yields the source control and then each visual parent that is a Control, up to the root.
        /// Visual parents that are not Controls are skipped without ending the walk. The
        /// enumeration is lazy, so callers that return early stop climbing.
        /// </summary>
        private static IEnumerable<Control> EnumerateAncestorControls(Control sourceControl)
        {
            for (Visual current = sourceControl; current != null; current = current.GetVisualParent())
            {
                if (current is Control control)
                    yield return control;
            }
        }

        /// <summary>
        /// Callers build their interpolated messages before this check, so the flag suppresses only
        /// the writing, not the formatting.
        /// </summary>
        private static void LogDispatchDebug(string message)
        {
            if (!LogHelper.Quote.EnableDebugLog)
                return;

            LogHelper.Quote.LogDebug($"[SecuritySelectionDispatcher] {message}");
        }

        private static string DescribeControl(Control control)
        {
            return control?.GetType().Name ?? "<null>";
        }

        /// <summary>
        /// Securities rejected by IsNullOrBad print as &lt;invalid&gt;, so Code is read only from
        /// securities that pass that check.
        /// </summary>
        private static string DescribeSecurity(Security security)
        {
            if (Security.IsNullOrBad(security))
                return "<invalid>";
            return security.Code.ToString();
        }
    }
}
