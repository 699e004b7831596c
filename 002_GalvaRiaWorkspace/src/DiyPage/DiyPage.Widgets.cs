/*
 * Builds a configurable panel page and manages the widgets hosted in its layout nodes. The
 * constructor wires the linkage, search, header, persistence and template services. It then builds
 * either a tabbed shell or a single view slot, and restores the saved layout or seeds initial
 * tabs. Widgets are created lazily per node and cached on it, and chart descriptors are normalized
 * before creation and config restore. The rest handles toolbox and splitter drag-and-drop docking,
 * resize notifications to widgets, and tearing panels off into floating windows that can reattach
 * later.
 */
using System.Collections;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// Collections are created first and then the services. CreatePanelLinkageController reads both
    /// _options and _configuration, so those two fields must be assigned before it is called. The
    /// page keeps the result of options.Copy() rather than the caller's instance.
    /// </summary>
    public DiyPage(DiyPageOptions options, WorkspaceConfiguration configuration, DiyLayoutNode? initialLayout = null)
    {
        _tabs = new List<DiyPageTabData>();
        _panelControls = new Dictionary<DiyLayoutNode, DiyPagePanelRuntimeState>();
        _activeWidgetPanelMap = new BidirectionalMap<Control, Guid>();
        _panelTitleProviders = new Dictionary<Guid, (IDiyPanelTitleProvider, Action<string>)>();
        _panelHeightRequestBindings = new Dictionary<Guid, PanelHeightRequestBinding>();
        _panelHeightAdjustmentBindings = new Dictionary<Guid, PanelHeightAdjustmentBinding>();
        _panelHeightExpansionSnapshots = new Dictionary<Guid, DiyLayoutSurface.RatioSnapshot>();
        _dockInteraction = new DiyDockInteractionCoordinator();
        _pageIdentity = Guid.NewGuid();
        _interactiveResizeNodes = new HashSet<DiyLayoutNode>();
        _aiUndoStack = new Stack<AiLayoutUndoSnapshot>();
        _fixedTabContents = new Dictionary<DiyPageTabData, Control>();
        _fixedTabComponentDisplayProps = new Dictionary<string, string>();

        // A null configuration or null options throws ArgumentNullException before any service or
        // control is built.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        ThemeMetricAutoBinder.EnableFor(this);

        _options = (options ?? throw new ArgumentNullException(nameof(options))).Copy();
        _panelLinkageController = CreatePanelLinkageController();
        _panelLinkageController.SecuritySelectionChanged += OnPanelLinkageSecuritySelectionChanged;
        _panelSecuritySearchController = CreatePanelSecuritySearchController(_panelLinkageController);
        _storageKey = _options.StorageKey;
        _initialLayout = initialLayout;
        _isDiyPage = _options.IsCustomPage;
        _pagePolicy = new DiyPagePolicy();
        _panelMenuBuilder = new DiyPanelMenuBuilder();
        _layoutCommands = new DiyLayoutCommandService();
        _layoutPersistence = new DiyLayoutPersistenceService(_storageKey, _configuration);
        _templateService = new DiyPageTemplateService(_configuration);
        _templateService.UserTemplateRenamed += HandleUserTemplateRenamed;
        _templateService.UserTemplateDeleted += HandleUserTemplateDeleted;
        // For custom pages without a caller-supplied predicate, the installed predicate calls
        // ResolveOrCreateWidget, so evaluating it can instantiate and cache the node's widget.
        if (_options.IsCustomPage && _options.ShouldShowSecuritySearchButton == null)
        {
            _options.ShouldShowSecuritySearchButton = node => ShouldDisplayRuntimeQuoteInHeader(node, ResolveOrCreateWidget(node));
        }
        // The header controller gets ResolveOrCreateWidget as a delegate and so shares the same
        // per-node widget cache as the layout.
        _panelHeaderController = new PanelHeaderController(
            _options,
            _panelSecuritySearchController,
            ResolveOrCreateWidget,
            _panelLinkageController.ResolveCapabilities);

        // Page tabs are laid out in a horizontal StackPanel with zero spacing.
        _tabControl = new FxTabControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 }),
        };
        _tabControl.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfacePrimary"));

        _maximizeOverlay = new FxGrid { ZIndex = 100, IsVisible = false };
        _maximizeOverlay.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));

        // Runs the configuration's surface callback on the page itself; nothing happens when the
        // callback is unset.
        ConfigureSurface(this);

        // Custom pages stack the tab control, the add-tab button host and the maximize overlay in
        // one grid. Here the overlay's ZIndex drops from 100 to 2, while the single-view branch
        // keeps 100.
        if (_isDiyPage)
        {
            _tabControl.SelectionChanged += HandleTabControlSelectionChanged;
            _tabControl.SelectionChanged += HandleDefaultSeedTabSelectionChanged;
            _tabControl.SizeChanged += (_, _) => RefreshPageTabStripLayout();
            var shell = new FxGrid();
            shell.Children.Add(_tabControl);
            _addTabButtonHost = CreateAddTabButtonHost();
            shell.Children.Add(_addTabButtonHost);
            _maximizeOverlay.ZIndex = 2;
            shell.Children.Add(_maximizeOverlay);
            Content = shell;
        }
        else
        {
            _singleViewSlot = new FxBorder();
            var shell = new FxGrid();
            shell.Children.Add(_singleViewSlot);
            shell.Children.Add(_maximizeOverlay);
            Content = shell;
        }

        // When LoadLayout returns false, the page is seeded. Custom pages with a workbench policy
        // get their fixed tabs, other custom pages get a template selector tab, and non-custom
        // pages get one tab from the initial layout, which may be null. A successful load with a
        // workbench policy still runs EnsureFixedTabs.
        if (!LoadLayout())
        {
            if (_isDiyPage)
            {
                if (HasWorkbenchPolicy)
                {
                    EnsureFixedTabs();
                }
                else
                {
                    AddTemplateSelectorTab();
                }
            }
            else
            {
                AddTab(_initialLayout, null);
            }
        }
        else if (HasWorkbenchPolicy)
        {
            EnsureFixedTabs();
        }

        // On attach, a pending release of fixed-tab content is cancelled. Default security seeding
        // is posted at Background priority, so it runs after the current dispatcher work. Both
        // handlers do nothing once the page is disposed.
        AttachedToVisualTree += (_, _) =>
        {
            if (_disposed)
            {
                return;
            }

            _fixedTabContentReleaseGate?.Cancel();
            Dispatcher.UIThread.Post(EnsureDefaultSecuritySeedsForCurrentTab, DispatcherPriority.Background);
        };
        // On detach, the layout is saved before content host tabs are scheduled for release and
        // pending default seeds are cancelled.
        DetachedFromVisualTree += (_, _) =>
        {
            if (_disposed)
            {
                return;
            }

            SaveLayout();
            ScheduleContentHostTabRelease();
            _panelLinkageController.CancelPendingDefaultSecuritySeeds();
        };
    }

    /// <summary>
    /// Four inputs build the seed policy. The first is a per-panel, per-group lookup of the current
    /// initial security. The second is the configuration's default linkage security, passed only
    /// when fallback is allowed, otherwise null. The third is an async loader of cached
    /// main-contract securities. The fourth is a check that the seed context is still current.
    /// </summary>
    private PanelLinkageController CreatePanelLinkageController()
    {
        var defaultSeedPolicy = new DefaultSecuritySeedPolicy(
            (panelId, groupId) => TryGetCurrentGroupInitialSecurity(panelId, groupId, out Security? security) ? security : null,
            _options.AllowDefaultSecurityFallback ? _configuration.GetDefaultLinkageSecurity : null,
            async cancellationToken =>
            {
                // With fallback disabled, the loader returns an empty array without calling the
                // main-contract cache.
                if (!_options.AllowDefaultSecurityFallback)
                {
                    return Array.Empty<Security>();
                }

                var securities = await MainContractClass
                    .Getinstance()
                    .GetCacheMainContractSecutiry()
                    .ConfigureAwait(false);
                // The token is not passed to the cache call. Cancellation is only observed once
                // the securities have arrived, and it surfaces as OperationCanceledException
                // instead of a result.
                cancellationToken.ThrowIfCancellationRequested();
                return securities;
            },
            IsCurrentDefaultSeedContext);
        return new PanelLinkageController(
            new LinkageCapabilityResolver(),
            new LinkageBindingAdapter(),
            new LinkageStateCache(),
            defaultSeedPolicy);
    }

    /// <summary>
    /// The search controller comes from a factory resolved through the service locator and applies
    /// selections through the linkage controller passed in.
    /// </summary>
    private static IPanelSecuritySearchController CreatePanelSecuritySearchController(PanelLinkageController panelLinkageController) =>
        ServiceLocator.GetService<IPanelSecuritySearchControllerFactory>().Create(new KeyboardElfApplyService(panelLinkageController));

    internal void ConfigureSurface(Control control) => _configuration.ConfigureSurface?.Invoke(control);

    /// <summary>
    /// Returns Transparent when the configuration's UseTransparentBrush callback returns true for
    /// the key. Otherwise it looks up the resource, giving null when the key is missing or the
    /// resource is not a brush.
    /// </summary>
    private IBrush? GetThemeBrush(string resourceKey) =>
        _configuration.UseTransparentBrush?.Invoke(resourceKey) == true
            ? Avalonia.Media.Brushes.Transparent
            : this.FindResource(resourceKey) as IBrush;

    /// <summary>
    /// Unknown group names map to "Brush.Gray6". If the resulting key is not in the theme brush
    /// table, Transparent is returned.
    /// </summary>
    private static IBrush? GetGroupBrush(string groupName) =>
        GalvaRia.UI.Themes.Brushes.Contains(GroupBrushKeys.GetValueOrDefault(groupName, "Brush.Gray6"))
            ? GalvaRia.UI.Themes.Brushes[GroupBrushKeys.GetValueOrDefault(groupName, "Brush.Gray6")]
            : Avalonia.Media.Brushes.Transparent;

    /// <summary>
    /// Widgets are cached on node.CachedWidget, and an existing cache entry is always returned
    /// unchanged. Html and WebComponent tabs get a composition control built from the tab's display
    /// props. Otherwise a keyed widget is created and its saved config restored. With an empty key
    /// and no such tab, nothing is created and the cached value is returned as is.
    /// </summary>
    private Control ResolveOrCreateWidget(DiyLayoutNode node)
    {
        string key = node.WidgetKey;
        DiyPanelTabEntry? activeTab = GetActiveTab(node);
        // With no active tab, the null-conditional makes the pattern test false, so only the
        // widget-key branch can apply.
        if (node.CachedWidget is null && activeTab?.ContentKind is DiyPanelContentKind.Html or DiyPanelContentKind.WebComponent)
        {
            node.CachedWidget = CreateCompositionContentControl(activeTab, ResolveTabDisplayProps(activeTab));
        }
        else if (!string.IsNullOrEmpty(key) && node.CachedWidget is null)
        {
            // Normalization runs once, and its result feeds both creation and restore. It can
            // rewrite activeTab.WidgetKey, so running it before CreateWidgetControl makes the
            // creation use the rewritten key.
            string? normalizedConfig = activeTab is not null ? NormalizeWidgetDescriptorForHost(activeTab) : null;
            node.CachedWidget = CreateWidgetControl(key, node, normalizedConfig);
            RestoreWidgetConfig(node, node.CachedWidget, normalizedConfig);
        }
        return node.CachedWidget!;
    }

    /// <summary>
    /// When the node has an active tab, that tab's WidgetKey replaces the widgetKey argument, and
    /// the config is normalized here if the caller did not pass one. The options'
    /// ResolveWidgetControl hook wins. ModuleHost is used when the hook is unset or returns null.
    /// </summary>
    internal Control? CreateWidgetControl(string widgetKey, DiyLayoutNode node, string? normalizedWidgetConfigJson = null)
    {
        DiyPanelTabEntry? activeTab = GetActiveTab(node);
        string? widgetConfigJson = normalizedWidgetConfigJson;
        string resolvedWidgetKey = widgetKey;
        if (activeTab is not null)
        {
            widgetConfigJson ??= NormalizeWidgetDescriptorForHost(activeTab);
            resolvedWidgetKey = activeTab.WidgetKey;
        }

        return _options.ResolveWidgetControl?.Invoke(resolvedWidgetKey, node)
               ?? ModuleHost.CreateWidget(resolvedWidgetKey, widgetConfigJson);
    }

    /// <summary>
    /// The active index is clamped into range. For example, with 3 tabs an index of 5 resolves to
    /// tab 2 and an index of -1 resolves to tab 0. A node without tabs yields null.
    /// </summary>
    private static DiyPanelTabEntry? GetActiveTab(DiyLayoutNode node) =>
        node.Tabs.Count == 0
            ? null
            : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];

    /// <summary>
    /// Persistence is on unless the options supply a predicate that returns false.
    /// </summary>
    private bool ShouldPersistWidgetConfig(DiyPanelTabEntry? activeTab) => _options.ShouldPersistWidgetConfig?.Invoke(activeTab) ?? true;

    /// <summary>
    /// Applies only to widgets implementing IWidgetPersistentConfigurable whose active tab allows
    /// persistence. Each later config change captures the widget's JSON into the tab that was
    /// active at subscription time and saves the whole layout.
    /// </summary>
    private void RestoreWidgetConfig(DiyLayoutNode node, Control widget, string? normalizedConfigJson = null)
    {
        DiyPanelTabEntry? activeTab = GetActiveTab(node);
        if (activeTab is not null && ShouldPersistWidgetConfig(activeTab) &&
            widget is IWidgetPersistentConfigurable configurable)
        {
            // The handler is attached before RestoreWidgetConfigJson runs. If restoring raises
            // WidgetConfigChanged, that triggers a capture and save.
            configurable.WidgetConfigChanged += (_, _) =>
            {
                activeTab.WidgetConfigJson = configurable.CaptureWidgetConfigJson();
                SaveLayout();
            };
            string normalizedConfig = normalizedConfigJson ?? NormalizeWidgetDescriptorForHost(activeTab);
            // The normalized JSON is written back to the tab before the widget restores from it,
            // so the next save stores the normalized form.
            activeTab.WidgetConfigJson = normalizedConfig;
            configurable.RestoreWidgetConfigJson(normalizedConfig);
        }
    }

    /// <summary>
    /// Descriptors for the two quote-right chart keys are migrated to ComboChart by rewriting the
    /// tab's key. Double-click navigation is forced on, with initial period "TREND" or "1d". A
    /// ComboChart tab takes its double-click flag from the options and keeps its stored period. Any
    /// other widget gets its JSON back untouched. Key matching ignores case.
    /// </summary>
    private string NormalizeWidgetDescriptorForHost(DiyPanelTabEntry activeTab)
    {
        if (string.Equals(activeTab.WidgetKey, WidgetKeys.QuoteRightTrendChart, StringComparison.OrdinalIgnoreCase))
        {
            activeTab.WidgetKey = WidgetKeys.ComboChart;
            return NormalizeComboChartConfig(activeTab.WidgetConfigJson, true, "TREND");
        }

        // After the key is rewritten, a second call on the same tab takes the ComboChart branch.
        // The option flag then decides navigation, and the period comes only from whatever JSON
        // the tab holds.
        if (string.Equals(activeTab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase))
        {
            activeTab.WidgetKey = WidgetKeys.ComboChart;
            return NormalizeComboChartConfig(activeTab.WidgetConfigJson, true, "1d");
        }

        if (!string.Equals(activeTab.WidgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase))
        {
            return activeTab.WidgetConfigJson;
        }

        bool enableDoubleClickNavigate = _options.EnableDoubleClickNavigateToContract;
        return NormalizeComboChartConfig(activeTab.WidgetConfigJson, enableDoubleClickNavigate, string.Empty);
    }

    /// <summary>
    /// Blank input, a null deserialization result or any deserialization exception all fall back to
    /// a default config. The double-click flag is always overwritten. The period changes only when
    /// initialPeriodKey is non-blank, so passing string.Empty keeps the stored period.
    /// </summary>
    private static string NormalizeComboChartConfig(string? widgetConfigJson, bool enableDoubleClickNavigate, string initialPeriodKey)
    {
        ComboChartWidgetConfig config = new();
        if (!string.IsNullOrWhiteSpace(widgetConfigJson))
        {
            try
            {
                config = JsonHelper.DeserializeObjectByString<ComboChartWidgetConfig>(widgetConfigJson) ?? new ComboChartWidgetConfig();
            }
            catch
            {
                config = new ComboChartWidgetConfig();
            }
        }

        config.DoubleClickNavigateToContractEnabled = enableDoubleClickNavigate;
        if (!string.IsNullOrWhiteSpace(initialPeriodKey))
        {
            config.InitialPeriodKey = initialPeriodKey;
        }

        return JsonHelper.SerializeObjectByModel(config);
    }

    /// <summary>
    /// Copies the widget's current config into the active tab without saving. Callers decide when
    /// the layout is persisted.
    /// </summary>
    private void CaptureWidgetConfig(DiyLayoutNode node)
    {
        DiyPanelTabEntry? activeTab = GetActiveTab(node);
        if (activeTab is not null && ShouldPersistWidgetConfig(activeTab) &&
            node.CachedWidget is IWidgetPersistentConfigurable configurable)
        {
            activeTab.WidgetConfigJson = configurable.CaptureWidgetConfigJson();
        }
    }

    private void ApplyPagePolicy(DiyLayoutNode node)
    {
        _pagePolicy.Apply(node, _options);
    }

    /// <summary>
    /// Non-custom pages always use index 0. Custom pages clamp the control's index, so
    /// SelectedIndex -1 gives 0. With no tabs, Math.Max keeps the upper bound at 0.
    /// </summary>
    private int GetSelectedTabIndex() =>
        _isDiyPage
            ? Math.Clamp(_tabControl.SelectedIndex, 0, Math.Max(0, _tabs.Count - 1))
            : 0;

    /// <summary>
    /// The explicit count check is needed because the clamped index is 0 even when the list is
    /// empty.
    /// </summary>
    private DiyPageTabData? GetSelectedTabData() => _tabs.Count == 0 ? null : _tabs[GetSelectedTabIndex()];

    /// <summary>
    /// A runtime scope of -1 means none is set. The fallback is the selected tab's scope, then a
    /// deterministic int derived from this page's identity Guid, which is new for every page
    /// instance.
    /// </summary>
    private int GetLayoutScopeHashCode(DiyLayoutNode node) =>
        node.RuntimeLayoutScopeHashCode == -1
            ? GetSelectedTabData()?.LayoutScopeHashCode ?? LinkageIdentityHelper.ToDeterministicInt(_pageIdentity)
            : node.RuntimeLayoutScopeHashCode;

    /// <summary>
    /// Content host tabs expose no splitters. Entries are produced lazily as the caller enumerates.
    /// </summary>
    private IEnumerable<DiyPageSplitterEntry> GetSplitterEntries(DiyPageTabData tabData)
    {
        if (tabData.IsContentHostTab)
        {
            yield break;
        }

        foreach (DiyLayoutSurface.LayoutSplitterState splitter in tabData.LayoutSurface.Splitters)
        {
            yield return new DiyPageSplitterEntry(splitter, tabData);
        }
    }

    /// <summary>
    /// Panel dock previews are hidden first, so only the splitter hint remains visible while
    /// hovering a splitter.
    /// </summary>
    private void HandleSurfaceSplitterDragEnter(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        HideAllDockPreviews();
        _dockInteraction.HandleSurfaceSplitterDragEnter(tabData, splitter, e);
    }

    private void HandleSurfaceSplitterDragLeave(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        _dockInteraction.HandleSurfaceSplitterDragLeave(e);
    }

    /// <summary>
    /// Only drags carrying a widget key are docked and marked handled; other payloads pass through
    /// unhandled.
    /// </summary>
    private void HandleSurfaceSplitterDrop(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        HideAllDockPreviews();
        if (WidgetContainer.TryGetDraggedWidgetKey(e, out string? widgetKey))
        {
            CommitToolboxSplitterDock(tabData, splitter.SplitNode, widgetKey!);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clears the coordinator's hints and hides and clears every panel overlay except the preview
    /// node's, which is left as it is.
    /// </summary>
    private void ShowDockPreview(DiyLayoutNode previewNode)
    {
        _dockInteraction.ClearVisualHints();

        foreach ((DiyLayoutNode node, DiyPagePanelRuntimeState state) in _panelControls)
        {
            if (!ReferenceEquals(node, previewNode))
            {
                state.Overlay.IsVisible = false;
                state.Overlay.Clear();
            }
        }
    }

    private void HideDockPreview(DiyLayoutNode previewNode)
    {
        if (_panelControls.TryGetValue(previewNode, out DiyPagePanelRuntimeState? state))
        {
            state.Overlay.IsVisible = false;
            state.Overlay.Clear();
        }
    }

    private void HideAllDockPreviews()
    {
        foreach (DiyPagePanelRuntimeState state in _panelControls.Values)
        {
            state.Overlay.IsVisible = false;
            state.Overlay.Clear();
        }
    }

    /// <summary>
    /// Turning receptors off also clears any floating-window merge highlight.
    /// </summary>
    public void SetToolboxDragReceptorsActive(bool active)
    {
        if (!active)
        {
            ClearFloatingMergeHighlight();
        }

        // 工具箱拖拽：只对当前激活页签的 panel 启用 receptor。
        DiyPageTabData? activeTab = GetSelectedTabData();

        foreach ((DiyLayoutNode _, DiyPagePanelRuntimeState state) in _panelControls)
        {
            // When no tab is selected, the null check lets every panel's receptor be toggled.
            if (activeTab is null || ReferenceEquals(state.Tab, activeTab))
            {
                state.Overlay.SetReceptor(active);
            }
        }
    }

    /// <summary>
    /// Checks are tried in a fixed order: the widget is allowed, a floating window at the screen
    /// point takes a merge, then a pending splitter target, then a pending panel target. Every exit
    /// path calls CancelFloatDock. True is returned only when the widget was merged or docked.
    /// </summary>
    public bool TryCommitToolboxDrop(string widgetKey, PixelPoint screenPt)
    {
        if (!CanAddWidget(widgetKey))
        {
            CancelFloatDock();
            return false;
        }

        DiyFloatingWindow? floatingTarget = ResolveFloatingMergeTarget(screenPt);
        if (floatingTarget is not null)
        {
            MergeWidgetIntoFloating(floatingTarget, widgetKey);
            CancelFloatDock();
            ClearFloatingMergeHighlight();
            return true;
        }

        ClearFloatingMergeHighlight();

        // The dock hint is updated with the drop point before the pending splitter and panel
        // targets are consumed.
        UpdateFloatDockHint(screenPt);
        if (GetSelectedTabData() is null)
        {
            CancelFloatDock();
            return false;
        }

        if (_dockInteraction.TryConsumeSplitterTarget(out DiyPageSplitterEntry? pendingSplitter))
        {
            CommitToolboxSplitterDock(pendingSplitter.Tab, pendingSplitter.State.SplitNode, widgetKey);
            CancelFloatDock();
            return true;
        }

        if (_dockInteraction.TryConsumePanelTarget(out DiyDockPanelTarget? pendingTarget))
        {
            DockWidget(pendingTarget.Tab, pendingTarget.Node, pendingTarget.Position, widgetKey);
            CancelFloatDock();
            return true;
        }

        CancelFloatDock();
        return false;
    }

    /// <summary>
    /// Any resize session still active is ended before new sessions begin for the nodes under the
    /// dragged splitter.
    /// </summary>
    private void BeginSplitterResizePreview(DiyPageTabData _, IReadOnlyList<DiyLayoutNode> nodes)
    {
        EndAllInteractiveResize();
        foreach (DiyLayoutNode node in nodes)
        {
            BeginInteractiveResize(node);
        }
    }

    private void EndSplitterResizePreview(DiyPageTabData _, IReadOnlyList<DiyLayoutNode> nodes)
    {
        foreach (DiyLayoutNode node in nodes)
        {
            EndInteractiveResize(node);
        }
    }

    /// <summary>
    /// A snapshot is iterated because EndInteractiveResize removes nodes from the set, and changing
    /// a HashSet during enumeration throws.
    /// </summary>
    private void EndAllInteractiveResize()
    {
        foreach (DiyLayoutNode node in _interactiveResizeNodes.ToArray())
        {
            EndInteractiveResize(node);
        }
    }

    /// <summary>
    /// HashSet.Add returning false means the node is already resizing, so BeginInteractiveResize
    /// reaches a widget at most once until the matching end. A widget not yet cached is created
    /// here.
    /// </summary>
    private void BeginInteractiveResize(DiyLayoutNode node)
    {
        if (!_interactiveResizeNodes.Add(node))
        {
            return;
        }

        if ((node.CachedWidget ?? ResolveOrCreateWidget(node)) is IInteractiveResizeAware resizeAware)
        {
            resizeAware.BeginInteractiveResize();
        }
    }

    /// <summary>
    /// Ends are sent only for nodes that were begun; Remove returning false skips the rest.
    /// </summary>
    private void EndInteractiveResize(DiyLayoutNode node)
    {
        if (!_interactiveResizeNodes.Remove(node))
        {
            return;
        }

        if ((node.CachedWidget ?? ResolveOrCreateWidget(node)) is IInteractiveResizeAware resizeAware)
        {
            resizeAware.EndInteractiveResize();
        }
    }

    /// <summary>
    /// The panel is split by its two diagonals. ratio is the top-left to bottom-right line and
    /// inverseRatio the bottom-left to top-right line. For example, with width 200 and height 100,
    /// point (100,20) is above both lines at 50, so it gives Top. Point (20,50) lies between 10 and
    /// 90, so it gives Left. Points on a diagonal also fall to Left or Right. Non-positive sizes
    /// give None, and Center is never returned.
    /// </summary>
    private static DockPosition ResolveDockZone(double x, double y, double width, double height)
    {
        if (height <= 0 || width <= 0)
        {
            return DockPosition.None;
        }

        double ratio = height * x / width;
        double inverseRatio = height * (1 - x / width);

        if (y < ratio && y < inverseRatio)
        {
            return DockPosition.Top;
        }

        if (y > ratio && y > inverseRatio)
        {
            return DockPosition.Bottom;
        }

        return x < width / 2 ? DockPosition.Left : DockPosition.Right;
    }

    private void DockWidget(DiyPageTabData tabData, DiyLayoutNode targetNode, DockPosition position, string widgetKey)
    {
        // 软失败也要先 HideAllDockPreviews 收起预览
        HideAllDockPreviews();
        if (!CanAddWidget(widgetKey))
        {
            return;
        }

        // Center docking onto a pinned node is refused.
        if (position == DockPosition.Center && targetNode.IsPinned)
        {
            return;
        }

        string displayName = DiyWidgetCatalog.GetDisplayName(widgetKey);
        DiyLayoutMutationResult result = _layoutCommands.Apply(
            new DockWidgetCommand(targetNode, position, widgetKey, displayName));
        if (result.Succeeded)
        {
            // RefreshPanel is only tried for Center docks, thanks to the short-circuit. When it
            // cannot refresh in place, or for edge docks, the coordinator applies the changed root
            // to the tab.
            bool refreshedInPlace = position == DockPosition.Center
                                    && RefreshPanel(targetNode, true, true);
            if (!refreshedInPlace)
            {
                DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, result, ApplyPagePolicy);
            }
        }

        // Only edge docks fade the inserted panel in; a Center dock plays the landing without a
        // fade.
        if (result.Succeeded && result.InsertedNode is not null)
        {
            ScheduleLandingAnimation(result.InsertedNode, position != DockPosition.Center);
        }
    }

    /// <summary>
    /// The animation is posted at Loaded priority so it runs once the rebuilt panel's runtime state
    /// exists. A node with no state by then gets no animation.
    /// </summary>
    private void ScheduleLandingAnimation(DiyLayoutNode node, bool fadeInPanel)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_panelControls.TryGetValue(node, out DiyPagePanelRuntimeState? state))
            {
                DiyPanelLandingAnimator.Play(state.Grid, state.Border, fadeInPanel);
            }
        }, DispatcherPriority.Loaded);
    }

    private void TearOff(DiyPageTabData tabData, DiyLayoutNode node)
    {
        // Only panels whose tabs are all Component content can be torn off.
        if (node.Tabs.Any(tab => tab.ContentKind != DiyPanelContentKind.Component))
        {
            return;
        }

        // Title, key and screen position read the panel's live state, so they are collected before
        // ReleasePanelRuntimeState.
        string title = ResolveRuntimePanelTitle(node);
        string widgetKey = node.WidgetKey;
        PixelPoint pos = GetTearOffPosition(node);

        ReleasePanelRuntimeState(node);

        Control content;
        if (!string.IsNullOrEmpty(widgetKey))
        {
            node.CachedWidget ??= CreateWidgetControl(widgetKey, node);
            var widget = node.CachedWidget;
            content = widget ?? new FxTextBlock { Text = "(控件缺失)" };
            // An Avalonia control can have only one visual parent, so the widget is removed from
            // its Panel parent before the floating window hosts it.
            if (content.Parent is Panel panel)
            {
                panel.Children.Remove(content);
            }
        }
        else
        {
            content = new FxTextBlock { Text = "(空)" };
        }

        // The node is removed from the tab's layout, and the replacement root is applied before
        // the window opens.
        DiyLayoutMutationResult layoutResult = _layoutCommands.Apply(new RemovePanelCommand(node));
        DiyTabTopologyCoordinator.ApplyReplacementRoot(tabData, layoutResult, ApplyPagePolicy);

        DiyFloatingWindow window = DiyFloatingWindowFactory.Create(
            node,
            content,
            this,
            title,
            widgetKey ?? "",
            title);
        // On reattach, cached widgets of the node and its containers are cleared so they are
        // rebuilt. The node is inserted at the bottom of the source tab's root.
        window.ReattachRequested += (_, reattachNode) =>
        {
            reattachNode.CachedWidget = null;
            foreach (DiyLayoutNode descendant in reattachNode.EnumerateContainers())
            {
                descendant.CachedWidget = null;
            }

            // The source tab is remembered by reference, so reattaching goes back to it while it is
            // still open, and otherwise to the selected tab.
            DiyPageTabData? sourceTab = _tabs.Contains(tabData) ? tabData : GetSelectedTabData();
            if (sourceTab == null)
            {
                return;
            }

            DiyLayoutMutationResult result = _layoutCommands.Apply(
                new InsertNodeCommand(sourceTab.Root, DockPosition.Bottom, reattachNode));
            DiyTabTopologyCoordinator.TryApplyRootMutation(sourceTab, result, ApplyPagePolicy);
        };
        // When the window closes, a fresh widget is created for the closed key if it is non-empty.
        // The node's panel is then refreshed.
        window.WindowClosed += (_, closedWidgetKey) =>
        {
            if (!string.IsNullOrEmpty(closedWidgetKey))
            {
                node.CachedWidget = CreateWidgetControl(closedWidgetKey, node);
            }

            RefreshPanel(node);
        };
        window.Position = pos;
        ShowFloatingWindowOwned(window, tabData.WorkspacePageId);
    }

    /// <summary>
    /// tab 化 entry 的统一 tear-off 入口：
    /// Tabs.Count > 1 且当前 entry 有效 → 脱离该 entry（TearOffTab，只脱该 entry 状态），
    /// 否则 → 脱离整 panel（TearOff，完整 widget 状态）。
    /// </summary>
    private void TearOffCurrentPanelEntry(DiyPageTabData tabData, DiyLayoutNode node)
    {
        // The index is range-checked rather than clamped, so an out-of-range active index tears
        // off the whole panel.
        if (node.Tabs.Count > 1 && node.ActiveTabIndex >= 0 && node.ActiveTabIndex < node.Tabs.Count)
        {
            TearOffTab(tabData, DiyDockDragPayload.Tab(node, node.ActiveTabIndex));
            return;
        }

        TearOff(tabData, node);
    }

    /// <summary>
    /// The window is owned by the resolved owner when one exists, and shown unowned otherwise.
    /// </summary>
    private void ShowFloatingWindowOwned(DiyFloatingWindow floatingWindow, Guid? workspacePageId)
    {
        floatingWindow.OwnerWorkspacePageId = workspacePageId;
        Window? ownerWindow = ResolveFloatingOwnerWindow(floatingWindow);
        if (ownerWindow is not null)
        {
            floatingWindow.Show(ownerWindow);
            return;
        }

        floatingWindow.Show();
    }

    /// <summary>
    /// Returns null outside a classic desktop lifetime. A visible main window is preferred, then
    /// the first visible window. The excluded window is never returned, so a floating window cannot
    /// become its own owner.
    /// </summary>
    private static Window? ResolveFloatingOwnerWindow(Window? excludedWindow = null)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        if (lifetime.MainWindow is { IsVisible: true } mainWindow && !ReferenceEquals(mainWindow, excludedWindow))
        {
            return mainWindow;
        }

        return lifetime.Windows.FirstOrDefault(window => window.IsVisible && !ReferenceEquals(window, excludedWindow));
    }

    /// <summary>
    /// The panel's top-left corner on screen is used while its border belongs to a top level.
    /// Otherwise the factory's default position relative to the owner window applies.
    /// </summary>
    private PixelPoint GetTearOffPosition(DiyLayoutNode node)
    {
        if (_panelControls.TryGetValue(node, out DiyPagePanelRuntimeState? pc)
            && TopLevel.GetTopLevel(pc.Border) is not null)
        {
            return pc.Border.PointToScreen(new Point(0, 0));
        }

        return DiyFloatingWindowFactory.GetTearOffPosition(ResolveFloatingOwnerWindow());
    }
}
