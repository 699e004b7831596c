/*
 * Routes a widget drag that arrives as screen-coordinate requests with a gesture id through the
 * same toolbox-drag path the native toolbox uses, and holds the view's unload teardown and small
 * helper types. HandleWidgetDrag keeps one session in _webWidgetDrag. Begin creates the session,
 * Move forwards positions, and PreviewDrop asks the active page for a dock hint. Any other phase
 * tries to commit the drop and then clears the session. Each phase after Begin must carry the
 * session's gesture id and still match the page, workspace page id and, except on Move, the layout
 * hash that Begin captured. CancelWebWidgetDrag is the shared teardown, also run when the view
 * unloads.
 */
using Avalonia.Controls;
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl;
using GalvaRia.UI;
using GalvaRia.Business;
using GalvaRia.Product.AI;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Logging;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Shell.Navigation;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalvaRia.Product.Shell;

public partial class MainWorkspaceView : UserControl
    , GalvaRia.Interface.Selection.IMainPageSecuritySelectionHost
{
    /// <summary>
    /// The fourth flag of the result is set only when a drop was actually committed, and the fifth
    /// only on a PreviewDrop where the page can take the widget.
    /// </summary>
    public GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult HandleWidgetDrag(GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragRequest request)
    {
        // Screen pixels, used both for the toolbox hit test and for the page's float-dock hint.
        var point = new Avalonia.PixelPoint(request.ScreenX, request.ScreenY);
        if (request.Phase == GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragPhase.Begin)
        {
            // Only one drag may run at a time, whether it came from this bridge or from the native
            // toolbox (a non-empty _toolboxDragWidgetKey).
            if (_webWidgetDrag is not null || !string.IsNullOrEmpty(_toolboxDragWidgetKey))
                return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(false, "已有组件拖拽正在进行。", null, false, false);
            var page = ActiveDiyPage;
            // A null key is searched as an empty string, so unknown widgets, and widgets not
            // marked AI-addable, fall into the rejection below.
            var metadata = GalvaRia.Business.AI.WidgetCapabilityCatalog.Find(request.WidgetKey ?? string.Empty);
            if (page?.CurrentWorkspacePageId is not { } pageId || metadata?.IsAiAddable != true)
                return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(false, "当前页面或组件不支持拖拽。", null, false, false);
            // A request that names a page other than the active one means the page switched after
            // the caller sent it.
            if (request.WorkspacePageId is { } requestedPageId && requestedPageId != pageId)
                return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(false, "目标页面已切换。", null, false, false);
            // The page, its id and its layout hash are captured here so that later phases can
            // detect a page switch or a layout change.
            _webWidgetDrag = new WebWidgetDrag(request.GestureId, page, pageId, page.CurrentWorkspaceLayoutHash, metadata.WidgetKey, metadata.DisplayName);
            OnToolboxDragStarted(metadata.WidgetKey, point);
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(true, "组件拖拽已开始。", pageId, false, false);
        }

        // The field is copied because CancelWebWidgetDrag nulls it, while the returns below still
        // read session.PageId.
        var session = _webWidgetDrag;
        // A request from a stale gesture is refused without touching the session that is currently
        // running.
        if (session is null || session.Id != request.GestureId)
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(false, "组件拖拽会话已结束。", null, false, false);
        if (request.Phase == GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragPhase.Cancel)
        {
            CancelWebWidgetDrag();
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(true, "已取消组件拖拽。", session.PageId, false, false);
        }
        // The layout hash is not checked on Move, so a layout change made mid-drag is only caught
        // at PreviewDrop or drop. Any mismatch ends the session.
        if (!ReferenceEquals(ActiveDiyPage, session.Page)
            || session.Page.CurrentWorkspacePageId != session.PageId
            || (request.Phase != GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragPhase.Move && session.Page.CurrentWorkspaceLayoutHash != session.LayoutHash)
            || (request.WorkspacePageId is { } activeRequestedPageId && activeRequestedPageId != session.PageId))
        {
            CancelWebWidgetDrag();
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(false, "页面布局已变化，请重新拖拽。", session.PageId, false, false);
        }
        if (request.Phase == GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragPhase.Move)
        {
            OnToolboxDragDelta(point);
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(true, "组件拖拽位置已更新。", session.PageId, false, false);
        }

        // Over the toolbox the page is never asked for a hint, because of the short-circuit.
        // Elsewhere the page's hint result decides whether a drop here would be accepted.
        var waitingForNativeHost = !IsPointOverToolbox(point) && session.Page.UpdateFloatDockHint(point);
        if (request.Phase == GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragPhase.PreviewDrop)
        {
            // The toolbox drag visuals end either way. The session survives only when the page
            // would accept the drop, so a later drop phase can still commit it.
            OnToolboxDragCanceled();
            if (!waitingForNativeHost)
                CancelWebWidgetDrag();
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(
                true,
                $"将“{session.Name}”添加到当前原生页面。",
                session.PageId,
                false,
                waitingForNativeHost);
        }
        try
        {
            // The hint is recomputed at the drop point, and the commit is attempted only when the
            // page accepts that position.
            var committed = waitingForNativeHost && session.Page.TryCommitToolboxDrop(session.WidgetKey, point);
            return new GalvaRia.Interface.Capabilities.Ports.WorkspaceWidgetDragResult(true, committed ? "组件已拖入原生页面。" : "当前位置不能放置组件。", session.PageId, committed, false);
        }
        finally
        {
            // Runs even if the commit throws, so a failed drop never leaves a session or a
            // float-dock hint behind.
            CancelWebWidgetDrag();
        }
    }
    /// <summary>
    /// Does nothing when no session exists, so it can be called repeatedly. The page's float dock
    /// is cleared before the field is dropped, and the toolbox drag state is reset last.
    /// </summary>
    public void CancelWebWidgetDrag()
    {
        if (_webWidgetDrag is null)
            return;
        _webWidgetDrag.Page.CancelFloatDock();
        _webWidgetDrag = null;
        OnToolboxDragCanceled();
    }

    private static readonly Guid TitleSearchPanelId = new("5A102CF1-6B40-4E4F-9B7A-8CE1144D7C01");
    private static readonly GalvaRia.Workspace.DiyPage.DiyPageOptions AccountPageOptions = CreateAccountPageOptions();
    private static readonly object TradeDataInitTaskLock = new();
    internal static readonly RoutedEvent<RoutedEventArgs> ComponentToolboxAvailabilityChangedEvent =
        RoutedEvent.Register<MainWorkspaceView, RoutedEventArgs>("ComponentToolboxAvailabilityChanged", RoutingStrategies.Bubble);
    private bool ApplyTitleSearchSelection(string id)
    {
        // Looks up a market navigation entry by id. The applied callback fires only when the page
        // switch actually succeeded.
        var route = GalvaRia.Product.Shell.Navigation.AiNavCatalog.MarketItems.FirstOrDefault(candidate => candidate.Id == id);
        var handled = route is not null && TrySwitchToPagePath(route.NativePageKey, route.PrimaryTab, route.SecondaryTab);
        if (handled) TitleSearchSelectionApplied?.Invoke();
        return handled;
    }
    private void OnWorkspaceLoaded(object? _, VisualTreeAttachmentEventArgs __)
    {
        QueueToolboxAvailabilityRefresh();
    }

    private void OnMainTabsSelectionChanged(object? _, SelectionChangedEventArgs e)
    {
        // Selection events also bubble up from nested selectors, so only those raised by an
        // FxTabControl trigger a refresh.
        if (e.Source is GalvaRia.UI.FxTabControl)
            QueueToolboxAvailabilityRefresh();
    }

    private void OnWorkspaceUnloaded(object? _, VisualTreeAttachmentEventArgs __)
    {
        // The drag is cancelled first, so the page's float dock is cleared while the page is still
        // alive.
        CancelWebWidgetDrag();
        _titleSearchController.Dispose();
        DisposeFavoritePage();
        if (_customPage is not null)
        {
            // Handlers are detached before the pages are disposed, so disposed pages keep no
            // reference back to this view.
            _customPage.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
            _customPage.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
        }
        if (_portalPage is not null)
        {
            _portalPage.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
            _portalPage.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
        }
        DisposePageIfNeeded(_portalPage);
        foreach (var page in _modulePages.Values)
        {
            page.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
            page.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
            DisposePageIfNeeded(page);
        }
        _modulePages.Clear();
        DisposePageIfNeeded(_customPage);
        DisposePageIfNeeded(_tradeMainPage);
        if (_marketPage is not null)
        {
            _marketPage.SelectedTabChanged -= OnMarketWorkspaceTabChanged;
            _marketPage.DetailWorkspaceChanged -= OnMarketDetailWorkspaceChanged;
        }
        // Passing null stops observing the detail workspace's security selection.
        ObserveDetailWorkspaceSecuritySelection(null);
        DisposePageIfNeeded(_marketPage);
        DisposePageIfNeeded(_discoveryPage);
        CloseToolboxPopup();
        StopObservingToolboxPage();
        _toolboxPopup?.DisposeWindow();
        _toolboxPopup = null;
        UnhookOwnerWindowState();
    }

    public sealed record PortalModuleSnapshot(Guid WorkspacePageId, string Title, bool IsActive);

    private sealed record SavedWorkspaceLayout(SavedWorkspaceTab[] Tabs);
    private sealed partial record SavedWorkspaceTab(Guid WorkspacePageId, string Name, string FixedTabKey, JsonElement Kind, JsonElement Root);
    private sealed record SavedPortalDirectory(PortalModuleCatalog.Module[] Modules);

    /// <summary>
    /// Shows a fallback control until the resolver yields a document Uri and the browser service is
    /// available, then swaps in the created browser. It retries every 250 ms, at most 120 failed
    /// ticks, which is about 30 seconds of time spent attached to the tree.
    /// </summary>
    private sealed class DeferredEmptyPageContent : Border
    {
        private const int MaxResolveAttempts = 120;
        private readonly Func<Uri?> _resolveDocument;
        private readonly Func<Uri, Control> _createBrowser;
        private readonly DispatcherTimer _retryTimer;
        private int _resolveAttempts;

        public DeferredEmptyPageContent(
            Control fallback,
            Func<Uri?> resolveDocument,
            Func<Uri, Control> createBrowser)
        {
            _resolveDocument = resolveDocument;
            _createBrowser = createBrowser;
            Child = fallback;
            _retryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _retryTimer.Tick += OnRetryTick;
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            TryResolveDocument();
            // The timer starts only when the immediate attempt did not already produce a browser
            // and the retry budget is not yet spent.
            if (Child is not GalvaRiaBrowserView && _resolveAttempts < MaxResolveAttempts)
                _retryTimer.Start();
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The attempt counter is kept while detached, so re-attaching continues with the
            // remaining budget instead of starting over.
            _retryTimer.Stop();
        }

        private void OnRetryTick(object? sender, EventArgs e)
        {
            TryResolveDocument();
            // Only failed ticks are counted. For example, after the 120th failed tick the
            // pre-increment reaches 120, the check fails, and the timer stops for good.
            if (Child is not GalvaRiaBrowserView && ++_resolveAttempts < MaxResolveAttempts)
                return;
            _retryTimer.Stop();
        }

        private void TryResolveDocument()
        {
            Uri? documentUri;
            // A resolver that throws is treated the same as one that has no document yet.
            try { documentUri = _resolveDocument(); }
            catch { documentUri = null; }
            if (documentUri is null || !GalvaRiaBrowserService.IsAvailable)
                return;
            // If creating the browser fails, the fallback stays in place and the timer keeps
            // running for the next attempt.
            try
            {
                Child = _createBrowser(documentUri);
                _retryTimer.Stop();
            }
            catch
            {
            }
        }
    }

    private sealed class PlaceholderWidget : Border
    {
        /// <summary>
        /// Transparent background with centered secondary-colored text naming the page.
        /// </summary>
        public PlaceholderWidget(string title)
        {
            this.BindBackgroundBrush("Brush.Transparent");
            var text = new FxTextBlock
            {
                Text = $"{title}页面待实现",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.BindForegroundBrush("Brush.TextSecondary");
            Child = text;
        }
    }

    /// <summary>
    /// JSON shape of a combo chart widget's configuration, with property names fixed by the
    /// attributes. The nullable flag lets a missing value be told apart from an explicit false.
    /// </summary>
    private sealed class ComboChartWidgetConfig
    {
        [JsonPropertyName("preferenceScopeId")]
        public string PreferenceScopeId { get; set; } = string.Empty;

        [JsonPropertyName("doubleClickNavigateToContractEnabled")]
        public bool? DoubleClickNavigateToContractEnabled { get; set; }

        [JsonPropertyName("initialPeriodKey")]
        public string InitialPeriodKey { get; set; } = string.Empty;

        [JsonPropertyName("uiState")]
        public GalvaRia.Interface.Persistence.WidgetUiStateSnapshot? UiState { get; set; }
    }

    private readonly record struct ResetLayoutConfirmText(string Title, string Description);

    private sealed class ResetLayoutConfirmContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _reset;

        public ResetLayoutConfirmContent(Action reset, string descriptionText)
        {
            _reset = reset;
            var description = new FxTextBlock
            {
                Text = descriptionText,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            description.SetFontSizeKey(FontKeys.Smaller);
            description.SetForegroundKey("Brush.TextSecondary");
            Content = description;
        }

        /// <summary>
        /// Always reports confirmation, even if the reset throws. Such a failure is only logged.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            try
            {
                _reset();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[MainWorkspaceView] Reset current layout failed: " + ex);
            }
            return Task.FromResult(true);
        }
    }
}
