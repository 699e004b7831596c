/*
 * Exposes the page's tab and layout state to an AI assistant and binds the fixed workbench page.
 * Read-only calls turn the selected tab, its layout tree, its displayed widgets or a scaled
 * screenshot into JSON built with AiLayoutJsonOptions. Widget-targeted calls gather
 * IAICapableWidget instances from the selected tab's containers, building missing widgets on
 * demand. Mutating calls (applying a template, editing the layout, inserting a chart) save the
 * layout when they succeed. TryUndoAiLayout pops _aiUndoStack to restore earlier tabs. Workbench
 * binding suspends composition layout saves while it works and rolls back on failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.CompositeControl;
using GalvaRia.Business;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;

using GalvaRia.Util;


namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    private const string AiLayoutLogPrefix = "[DiyPage.AI]";
    /// <summary>
    /// Raised by TryEnsureWorkbenchPage for the duration of its work, then restored to its earlier
    /// value in the finally block, not simply cleared.
    /// </summary>
    private bool _deferCompositionLayoutSave;
    private HashSet<string> _knownCompositionBindings;
    private readonly FxTabControl _tabControl;
    private FxBorder _addTabButtonHost;
    /// <summary>
    /// Upper bound on the number of page tabs.
    /// </summary>
    private const int MaxPageTabCount = 15;
    private readonly List<DiyPageTabData> _tabs;
    private int _tabCount;
    private readonly Grid _maximizeOverlay;
    private readonly Dictionary<DiyLayoutNode, DiyPagePanelRuntimeState> _panelControls;
    private readonly BidirectionalMap<Control, Guid> _activeWidgetPanelMap;
    /// <summary>
    /// Keyed by panel id; keeps each title provider together with the handler delegate registered
    /// for it.
    /// </summary>
    private readonly Dictionary<Guid, (IDiyPanelTitleProvider Provider, Action<string> Handler)> _panelTitleProviders;
    private readonly Dictionary<Guid, PanelHeightRequestBinding> _panelHeightRequestBindings;
    private readonly Dictionary<Guid, PanelHeightAdjustmentBinding> _panelHeightAdjustmentBindings;
    /// <summary>
    /// Per-panel ratio snapshots taken from the layout surface, keyed by panel id.
    /// </summary>
    private readonly Dictionary<Guid, DiyLayoutSurface.RatioSnapshot> _panelHeightExpansionSnapshots;
    private readonly DiyDockInteractionCoordinator _dockInteraction;
    private readonly string _storageKey;
    private readonly DiyLayoutNode _initialLayout;
    private readonly DiyPageOptions _options;
    private readonly WorkspaceConfiguration _configuration;
    private readonly bool _isDiyPage;
    private readonly DiyPagePolicy _pagePolicy;
    private readonly DiyPanelMenuBuilder _panelMenuBuilder;
    private readonly DiyLayoutCommandService _layoutCommands;
    private readonly DiyLayoutPersistenceService _layoutPersistence;
    private readonly DiyPageTemplateService _templateService;
    private readonly PanelHeaderController _panelHeaderController;
    private Border _singleViewSlot;
    private DiyLayoutNode _maximizedNode;
    private DiyPageTabData _maximizedTab;
    private readonly PanelLinkageController _panelLinkageController;
    private readonly IPanelSecuritySearchController _panelSecuritySearchController;
    private readonly Guid _pageIdentity;
    private readonly HashSet<DiyLayoutNode> _interactiveResizeNodes;
    /// <summary>
    /// Last-in, first-out history of AI layout changes. PushAiUndoSnapshot adds to it and
    /// TryUndoAiLayout pops from it, so repeated undos step back one change at a time.
    /// </summary>
    private readonly Stack<AiLayoutUndoSnapshot> _aiUndoStack;
    private DiyFloatingWindow _dockDragFloatingTarget;
    private bool _disposed;
    /// <summary>
    /// Size and spacing of the add-tab button overlay, in Avalonia device-independent units.
    /// </summary>
    private const double AddTabOverlayWidth = 40d;
    private const double AddTabOverlayHeight = 32d;
    private const double AddTabOverlayGap = 4d;
    /// <summary>
    /// Bounds for template thumbnails. TemplateThumbnailMinimumSize is also the smallest width or
    /// height CaptureAiLayoutScreenshot will render.
    /// </summary>
    private const double TemplateThumbnailMaxWidth = 254d;
    private const double TemplateThumbnailMaxHeight = 160d;
    private const double TemplateThumbnailMinimumSize = 16d;
    private const string TemplateSelectorTabTitle = "选择模板";
    private const string EmptyPageTabTitle = "新建页面";
    private const string NewPageTabNamePrefix = "新建页面";
    private const int MaxPageTabNameLength = 10;
    private bool _suppressTabSelectionChanged;
    /// <summary>
    /// Holds a tab reorder that is still in progress: the page being moved, its target index, the
    /// control whose coordinates are used, and the cached tab centers.
    /// </summary>
    private Guid? _pendingReorderPageId;
    private int _pendingReorderTargetIndex;
    private Control _reorderCoordinateHost;
    private double[] _reorderTabCenters;
    private const double ReorderBoundaryTolerance = 4d;
    private int _lastNotifiedComponentCount;
    /// <summary>
    /// Controls built for fixed tabs, kept per tab and released through
    /// _fixedTabContentReleaseGate.
    /// </summary>
    private readonly Dictionary<DiyPageTabData, Control> _fixedTabContents;
    private DeferredUiAction _fixedTabContentReleaseGate;
    private readonly Dictionary<string, string> _fixedTabComponentDisplayProps;

    /// <summary>
    /// Returns false with a user-facing message, and a null binding, whenever the policy, the mode,
    /// tab creation or the template lookup fails. Later failures (tab selection, saving) are thrown
    /// on purpose so that the single catch block can undo any layout replacement and the consumed
    /// flag.
    /// </summary>
    public bool TryEnsureWorkbenchPage(WorkbenchInitializationMode initializationMode, out WorkspaceWorkbenchBinding binding, out string message)
    {
        binding = null;
        if (!HasWorkbenchPolicy || WorkbenchPolicy is not { } policy)
        {
            message = "当前页面未接入工作页策略";
            return false;
        }

        // Only Default and Custom are accepted; any other enum value is rejected before the fixed
        // tabs are created.
        if (initializationMode is not (WorkbenchInitializationMode.Default or WorkbenchInitializationMode.Custom))
        {
            message = "工作台初始化模式不受支持";
            return false;
        }

        // Creates the fixed tabs if needed and returns the workbench tab, or null when that fails.
        var workbenchTab = EnsureFixedTabs();
        if (workbenchTab == null)
        {
            message = "工作台页面创建失败";
            return false;
        }

        // Captures everything RollbackCompositionMutation needs: root, name, template binding,
        // selected index and the consumed flag, so a failed save can put the tab back exactly as
        // it was.
        var previousRoot = workbenchTab.Root;
        var previousName = workbenchTab.Name;
        var previousTemplateName = workbenchTab.BoundTemplateName;
        var previousTemplateSource = workbenchTab.BoundTemplateSource;
        var previousSelectedIndex = _tabControl.SelectedIndex;
        var previousConsumed = workbenchTab.WorkbenchInitializationConsumed;
        var previousDeferSave = _deferCompositionLayoutSave;
        var layoutReplaced = false;
        // Suspends composition layout saves while the layout and selection change. TrySaveLayout
        // further down writes the final state once.
        _deferCompositionLayoutSave = true;
        try
        {
            // The system template is applied at most once per tab. It needs blank-fill mode, a tab
            // not yet marked consumed, and a root that is still blank. Custom never touches the
            // layout.
            if (initializationMode == WorkbenchInitializationMode.Default
                && !previousConsumed
                && IsBlankWorkspaceLayout(workbenchTab.Root))
            {
                // The trailing false is passed through to the template service unchanged. A
                // missing system template returns before anything has been mutated, so nothing
                // needs rolling back.
                if (!_templateService.TryGetTemplate(policy.WorkbenchTemplateName, DiyPageTemplateCategory.System, out var template, false))
                {
                    message = "工作台系统模板不存在";
                    return false;
                }

                layoutReplaced = true;
                ReplaceWorkbenchLayout(workbenchTab, template);
            }

            // Thrown rather than returned so the catch block restores the selection and any
            // replaced layout.
            if (!TrySelectTab(workbenchTab, out message))
            {
                throw new InvalidOperationException(message);
            }

            var newBinding = new WorkspaceWorkbenchBinding(workbenchTab.WorkspacePageId, workbenchTab.Name, GetFixedTabs());
            // Set before saving so the persisted state already records that initialization
            // happened. The catch block resets it if the save fails.
            workbenchTab.WorkbenchInitializationConsumed = true;
            if (!TrySaveLayout(out var saveError))
            {
                throw new InvalidOperationException(saveError);
            }

            binding = newBinding;
            message = "已绑定工作台页面";
            return true;
        }
        catch (Exception ex)
        {
            workbenchTab.WorkbenchInitializationConsumed = previousConsumed;
            // A full composition rollback is done only when the layout was actually replaced;
            // otherwise restoring the selected tab is enough.
            if (layoutReplaced)
            {
                RollbackCompositionMutation(false, _tabs.Count, workbenchTab, previousRoot, previousName, previousTemplateName, previousTemplateSource, previousSelectedIndex);
            }
            else
            {
                _tabControl.SelectedIndex = previousSelectedIndex;
            }

            LogHelper.Quote.LogError("[DiyPage] Bind workbench failed: " + ex);
            message = "工作台绑定保存失败，请重试：" + ex.Message;
            return false;
        }
        finally
        {
            // Restores the earlier value instead of false, so a caller that had already deferred
            // saves keeps that setting.
            _deferCompositionLayoutSave = previousDeferSave;
        }
    }

    /// <summary>
    /// Content-host tabs are excluded, and indices refer to this filtered list. If the selected tab
    /// is a content host or missing, IndexOf yields -1 or the tab is null, and SelectedTabIndex
    /// falls back to 0.
    /// </summary>
    public string GetAiLayoutSnapshot()
    {
        var selected = GetSelectedTabData();
        var layoutTabs = _tabs.Where(tab => !tab.IsContentHostTab).ToArray();
        var selectedIndex = selected == null ? 0 : Array.IndexOf(layoutTabs, selected);
        // For each tab's Root, a tree where any tab item has a non-default ContentKind is exported
        // with ExportCompositionHashNode. A tree where every item keeps the default ContentKind
        // uses the plain ExportAiNode form.
        return JsonHelper.SerializeObjectByModel(new
        {
            PageKind = _isDiyPage ? "custom" : "contract",
            SelectedTabIndex = selectedIndex < 0 ? 0 : selectedIndex,
            Tabs = layoutTabs.Select((tab, index) => new
            {
                Index = index,
                tab.Name,
                tab.WorkspacePageId,
                tab.IsTemplateSelector,
                LayoutHash = ComputeWorkbenchLayoutHash(tab.Root),
                Root = tab.Root.EnumerateContainers()
                    .SelectMany(node => node.Tabs)
                    .Any(item => item.ContentKind != default)
                    ? (object)ExportCompositionHashNode(tab.Root)
                    : ExportAiNode(tab.Root)
            }).ToArray()
        }, AiLayoutJsonOptions);
    }

    /// <summary>
    /// A missing or content-host selection still returns the same shape with an empty Widgets
    /// array, so callers can parse either case alike. Context repeats the top-level identity
    /// fields.
    /// </summary>
    public string GetAiDisplayedWidgetsSnapshot()
    {
        var current = GetSelectedTabData();
        if (current == null || current.IsContentHostTab)
        {
            return JsonHelper.SerializeObjectByModel(new
            {
                PageKind = _isDiyPage ? "custom" : "contract",
                TabIndex = GetSelectedTabIndex(),
                Context = new
                {
                    PageKind = _isDiyPage ? "custom" : "contract",
                    TabIndex = GetSelectedTabIndex()
                },
                Widgets = Array.Empty<object>()
            }, AiLayoutJsonOptions);
        }

        return JsonHelper.SerializeObjectByModel(new
        {
            PageKind = _isDiyPage ? "custom" : "contract",
            TabIndex = GetSelectedTabIndex(),
            TabName = current.Name,
            Bounds = ExportBounds(current.RenderArea.Bounds),
            Context = new
            {
                PageKind = _isDiyPage ? "custom" : "contract",
                TabIndex = GetSelectedTabIndex(),
                TabName = current.Name,
                Bounds = ExportBounds(current.RenderArea.Bounds)
            },
            Diagnostics = InspectDisplayedLayoutDiagnostics(current),
            Widgets = current.Root.EnumerateContainers()
                .Select<DiyLayoutNode, object>((node, index) => ExportDisplayedWidgetNode(current, node, index))
                .ToArray()
        }, AiLayoutJsonOptions);
    }

    /// <summary>
    /// Renders the selected tab's RenderArea, so the image covers only the layout surface, not the
    /// whole window.
    /// </summary>
    public string CaptureAiLayoutScreenshot()
    {
        var current = GetSelectedTabData();
        if (current == null)
        {
            return JsonHelper.SerializeObjectByModel(new { Success = false, Message = "当前页面没有激活标签" }, AiLayoutJsonOptions);
        }

        var renderArea = current.RenderArea;
        var width = renderArea.Bounds.Width;
        var height = renderArea.Bounds.Height;
        // Refuses to render when either side is below 16 units. For example, a 300x10 area is
        // rejected and its bounds are reported back.
        if (width < TemplateThumbnailMinimumSize || height < TemplateThumbnailMinimumSize)
        {
            return JsonHelper.SerializeObjectByModel(new
            {
                Success = false,
                Message = "当前布局区域尺寸过小，无法截图",
                Bounds = ExportBounds(renderArea.Bounds)
            }, AiLayoutJsonOptions);
        }

        // Caps the longer side at 1280 pixels without ever enlarging. For example, 2560x1440 gives
        // scale 0.5, which yields 1280x720 pixels at 48 DPI. An area of 800x600 keeps scale 1 at
        // 96 DPI.
        var scale = Math.Min(1d, 1280d / Math.Max(width, height));
        var pixelWidth = Math.Max(1, (int)Math.Round(width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
        try
        {
            // Lowering the DPI by the same factor makes the full logical area fit inside the
            // reduced pixel size.
            using var bitmap = new RenderTargetBitmap(new PixelSize(pixelWidth, pixelHeight), new Vector(96d * scale, 96d * scale));
            bitmap.Render(renderArea);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            var data = Convert.ToBase64String(stream.ToArray());
            return JsonHelper.SerializeObjectByModel(new
            {
                Success = true,
                MimeType = "image/png",
                Width = pixelWidth,
                Height = pixelHeight,
                Bounds = ExportBounds(renderArea.Bounds),
                Data = data
            }, AiLayoutJsonOptions);
        }
        catch (Exception ex)
        {
            return JsonHelper.SerializeObjectByModel(new
            {
                Success = false,
                Message = ex.Message,
                Bounds = ExportBounds(renderArea.Bounds)
            }, AiLayoutJsonOptions);
        }
    }

    /// <summary>
    /// Returns each widget's own AI state JSON as an embedded element. Returns "[]" when no tab is
    /// selected.
    /// </summary>
    public string GetActiveWidgetsStateJson()
    {
        var current = GetSelectedTabData();
        if (current == null)
        {
            return "[]";
        }

        return JsonHelper.SerializeObjectByModel(
            CollectCurrentAiWidgets(current, true)
                .Select<IAICapableWidget, object>(widget =>
                {
                    try
                    {
                        return JsonHelper.ParseDocument(widget.GetAIStateJson()).RootElement;
                    }
                    catch
                    {
                        return new { WidgetTypeKey = widget.WidgetTypeKey };
                    }
                })
                .ToArray(),
            AiLayoutJsonOptions);
    }

    /// <summary>
    /// Scans only SecurityHeader widgets on the selected non-host tab. It returns the first header
    /// whose "security" and "market" values match the code and market case-insensitively and whose
    /// "name" is non-blank and differs from the code.
    /// </summary>
    public bool TryGetCurrentSecurityDisplayName(Security security, out string name)
    {
        name = string.Empty;
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        var current = GetSelectedTabData();
        if (current == null || current.IsContentHostTab)
        {
            return false;
        }

        var code = security.Code.ToString();
        var market = security.Market.ToString();
        foreach (var widget in CollectCurrentAiWidgets(current, false))
        {
            if (!string.Equals(widget.WidgetTypeKey, "SecurityHeader", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // GetProperty throws when "security" or "market" is absent. That exception, like a
                // parse error, is swallowed by the empty catch, and the loop moves on to the next
                // header.
                using var document = JsonDocument.Parse(widget.GetAIStateJson());
                var root = document.RootElement;
                if (!string.Equals(root.GetProperty("security").GetString(), code, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(root.GetProperty("market").GetString(), market, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var displayName = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                if (!string.IsNullOrWhiteSpace(displayName) && !string.Equals(displayName, code, StringComparison.OrdinalIgnoreCase))
                {
                    // The trimmed name is returned. A header whose name only repeats the code is
                    // skipped, so callers do not get the code back as a display name.
                    name = displayName.Trim();
                    return true;
                }
            }
            catch (Exception)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// With a blank widgetTypeKey, the config is offered to every AI-capable widget in container
    /// order, and the first one that accepts it wins. With a type key, only the widget chosen by
    /// ResolveTargetWidget is tried, and its own message is returned.
    /// </summary>
    public bool TryRouteWidgetConfig(string widgetTypeKey, string configKey, string configValue, out string message, string instanceHint = null)
    {
        var current = GetSelectedTabData();
        if (current == null)
        {
            message = "当前页面没有激活标签";
            return false;
        }

        var widgets = CollectCurrentAiWidgets(current, true);
        if (string.IsNullOrWhiteSpace(widgetTypeKey))
        {
            foreach (var widget in widgets)
            {
                if (widget.TryApplyAIConfig(configKey, configValue, out message))
                {
                    return true;
                }
            }

            // Replaces whatever message the last rejecting widget wrote with one generic
            // explanation.
            message = "当前页面没有支持配置项 \"" + configKey + "\" 的可配置控件";
            return false;
        }

        var target = ResolveTargetWidget(widgets, widgetTypeKey, instanceHint);
        if (target == null)
        {
            message = "当前页面未找到类型为 " + widgetTypeKey + " 的可配置组件（该组件可能未显示或不支持 AI 配置）";
            return false;
        }

        return target.TryApplyAIConfig(configKey, configValue, out message);
    }

    /// <summary>
    /// Walks every container of the tab's layout tree. With refreshMissing, a container with no
    /// cached widget is rebuilt through RefreshPanel and then read again. This happens only when
    /// its runtime state belongs to this same tab, so panels of other tabs are not touched.
    /// </summary>
    private List<IAICapableWidget> CollectCurrentAiWidgets(DiyPageTabData current, bool refreshMissing = true)
    {
        var result = new List<IAICapableWidget>();
        foreach (var node in current.Root.EnumerateContainers())
        {
            var widget = node.CachedWidget;
            if (refreshMissing
                && widget == null
                && _panelControls.TryGetValue(node, out var state)
                && ReferenceEquals(state.Tab, current))
            {
                RefreshPanel(node, false, true);
                widget = node.CachedWidget;
            }

            if (widget is IAICapableWidget aiWidget)
            {
                result.Add(aiWidget);
            }
        }

        return result;
    }

    /// <summary>
    /// Type keys and hints are compared case-insensitively. A widget matching the hint is
    /// preferred, otherwise the first widget of that type is used, and null is returned when none
    /// matches. For example, two matching widgets where only the second carries the hint returns
    /// the second.
    /// </summary>
    internal static IAICapableWidget ResolveTargetWidget(IReadOnlyList<IAICapableWidget> widgets, string widgetTypeKey, string instanceHint)
    {
        var matches = widgets
            .Where(widget => string.Equals(widget.WidgetTypeKey, widgetTypeKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        IAICapableWidget hinted = null;
        if (!string.IsNullOrWhiteSpace(instanceHint))
        {
            hinted = matches.FirstOrDefault(widget => string.Equals(widget.InstanceHint, instanceHint, StringComparison.OrdinalIgnoreCase));
        }

        return hinted ?? matches.FirstOrDefault();
    }

    /// <summary>
    /// Valid requires both no validation errors and a parsed root. WidgetCount adds up the tab
    /// items across all containers, not the containers themselves.
    /// </summary>
    public string ValidateAiLayoutTemplate(string templateJson)
    {
        var validation = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out _);
        return JsonHelper.SerializeObjectByModel(new
        {
            Valid = validation.Errors.Count == 0 && root != null,
            validation.Errors,
            validation.Warnings,
            WidgetCount = root != null ? root.EnumerateContainers().Sum(node => node.Tabs.Count) : 0,
            Summary = root != null ? BuildAiLayoutSummary(root) : string.Empty
        }, AiLayoutJsonOptions);
    }

    public string PreviewAiLayoutTemplate(string templateJson, bool replace)
    {
        var validation = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out var title);
        object[] widgets = root != null
            ? root.EnumerateContainers()
                .SelectMany(node => node.Tabs)
                .Select(tab => new { tab.WidgetKey, tab.Title })
                .ToArray()
            : null;
        return JsonHelper.SerializeObjectByModel(new
        {
            Valid = validation.Errors.Count == 0 && root != null,
            validation.Errors,
            validation.Warnings,
            Mode = replace || !_isDiyPage ? "replace-current-tab" : "add-new-tab",
            Title = title ?? "AI布局",
            CurrentTabCount = _tabs.Count,
            WidgetCount = root == null ? 0 : root.EnumerateContainers().Sum(node => node.Tabs.Count),
            Layout = root == null ? null : ExportAiNode(root),
            Widgets = widgets ?? Array.Empty<object>(),
            Summary = root != null ? BuildAiLayoutSummary(root) : string.Empty
        }, AiLayoutJsonOptions);
    }

    public bool TryApplyAiLayoutTemplate(string templateJson, bool replace, out string message, out string resultJson)
    {
        var validation = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out var title);
        // Rejection happens before PushAiUndoSnapshot, so an invalid template leaves the undo
        // history and the layout untouched.
        if (validation.Errors.Count > 0 || root == null)
        {
            message = "布局模板校验失败";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                Success = false,
                validation.Errors,
                validation.Warnings
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} ApplyTemplate rejected: replace={replace}, title={title ?? "<null>"}, errors={string.Join(" | ", validation.Errors)}");
            return false;
        }

        // The snapshot is taken before any mutation, so TryUndoAiLayout restores the pre-template
        // tabs.
        PushAiUndoSnapshot();
        // Default group settings and page policy are applied to the new tree before it is attached
        // to any tab.
        root.ApplyDefaultGroupSettingsToUngroupedContainers();
        ApplyPagePolicy(root);
        var templateDefinition = TryResolveAiTemplateDefinition(title);
        if (replace || !_isDiyPage)
        {
            var current = GetSelectedTabData();
            // With no selected tab there is nothing to replace, so the template becomes a new tab
            // instead.
            if (current == null)
            {
                AddTab(root, null);
                var added = GetSelectedTabData();
                if (added != null)
                {
                    FinalizeAiAppliedTab(added, title, templateDefinition);
                }
            }
            else if (current.IsTemplateSelector)
            {
                // A template-selector tab is converted through its own path rather than having its
                // root replaced.
                ApplyAiTemplateToSelectorTab(current, root, title, templateDefinition);
            }
            else
            {
                // Swaps the tab's root through the topology coordinator, with ApplyPagePolicy
                // passed in to run on the replacement.
                DiyTabTopologyCoordinator.ApplyReplacementRoot(current, new DiyLayoutMutationResult(true, root, default(DiyLayoutNode)), ApplyPagePolicy);
                FinalizeAiAppliedTab(current, title, templateDefinition);
            }
        }
        else
        {
            AddTab(root, null);
            var added = GetSelectedTabData();
            if (added != null)
            {
                FinalizeAiAppliedTab(added, title, templateDefinition);
            }
        }

        SaveLayout();
        message = replace ? "已应用布局模板并替换当前布局" : "已应用布局模板到新布局页";
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            Success = true,
            Message = message,
            validation.Warnings,
            Layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} ApplyTemplate succeeded: replace={replace}, title={title ?? "<null>"}, widgetCount={root.EnumerateContainers().Sum(node => node.Tabs.Count)}, tabCount={_tabs.Count}");
        return true;
    }

    public bool TryEditAiLayout(string operation, string sourcePanelId, int? sourceIndex, string targetPanelId, int? targetIndex, string widgetKey, string position, double? ratio, int? tabIndex, out string message, out string resultJson, string groupName = null)
    {
        var current = GetSelectedTabData();
        if (current == null)
        {
            message = "当前页面没有激活标签";
            resultJson = JsonHelper.SerializeObjectByModel(new { Success = false, Message = message }, AiLayoutJsonOptions);
            return false;
        }

        // The operation name is trimmed and lower-cased, and several aliases map to each action. A
        // null operation becomes empty and falls to the unsupported branch.
        var normalizedOperation = (operation ?? string.Empty).Trim().ToLowerInvariant();
        bool succeeded;
        switch (normalizedOperation)
        {
            case "dock-widget":
            case "dock":
                succeeded = TryAiDockWidget(current, targetPanelId, targetIndex, widgetKey, position, out message);
                break;
            case "move":
            case "move-panel":
                succeeded = TryAiMovePanel(current, sourcePanelId, sourceIndex, targetPanelId, targetIndex, position, out message);
                break;
            case "tabs":
            case "stack-as-tabs":
            case "stack":
                // Stacking as tabs is a panel move with position forced to "center", so any
                // position argument is ignored here.
                succeeded = TryAiMovePanel(current, sourcePanelId, sourceIndex, targetPanelId, targetIndex, "center", out message);
                break;
            case "set-split-ratio":
            case "resize":
            case "set-ratio":
                succeeded = TryAiSetSplitRatio(current, targetPanelId, targetIndex, ratio, out message);
                break;
            case "active-tab":
            case "set-active-tab":
                succeeded = TryAiSetActiveTab(current, targetPanelId, targetIndex, tabIndex, out message);
                break;
            case "group":
            case "set-group":
                succeeded = TryAiSetGroup(current, targetPanelId, targetIndex, groupName, out message);
                break;
            case "close-panel":
            case "close":
            case "remove":
            case "remove-panel":
                succeeded = TryAiRemovePanel(current, targetPanelId, targetIndex, out message);
                break;
            default:
                succeeded = FailAiLayoutEdit("不支持的布局编辑操作: " + operation, out message);
                break;
        }

        if (succeeded)
        {
            // The layout is saved only on success. The result JSON is built in both cases and
            // carries the current layout and displayed widgets.
            SaveLayout();
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} EditLayout succeeded: operation={normalizedOperation}, sourcePanelId={sourcePanelId}, targetPanelId={targetPanelId}, widgetKey={widgetKey}, position={position}, ratio={ratio}, tabIndex={tabIndex}, groupName={groupName}");
        }
        else
        {
            LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} EditLayout failed: operation={normalizedOperation}, sourcePanelId={sourcePanelId}, targetPanelId={targetPanelId}, widgetKey={widgetKey}, position={position}, groupName={groupName}, reason={message}");
        }

        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            Success = succeeded,
            Message = message,
            Layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement,
            DisplayedWidgets = JsonHelper.ParseDocument(GetAiDisplayedWidgetsSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        return succeeded;
    }

    /// <summary>
    /// Docks a new combo chart, configures its period, binds it to the security, and then saves.
    /// </summary>
    public bool TryInsertAiChart(string position, string period, Security security, out string message)
    {
        if (Security.IsNullOrBad(security))
        {
            message = "目标合约无效";
            return false;
        }

        var current = GetSelectedTabData();
        if (current == null)
        {
            message = "当前页面没有激活标签";
            return false;
        }

        if (!TryAiDockWidget(current, null, null, WidgetKeys.ComboChart, position, out var dockedNode, out message))
        {
            return false;
        }

        if (dockedNode == null)
        {
            // Each failure after docking calls TryUndoAiLayout, which pops the most recent AI undo
            // snapshot, and then reports that the layout was rolled back.
            TryUndoAiLayout(out _, out _);
            message = "插入图表后无法定位新面板，已回滚布局";
            return false;
        }

        var activeTab = GetActiveTab(dockedNode);
        if (activeTab == null)
        {
            TryUndoAiLayout(out _, out _);
            message = "插入图表后新面板缺少组件标签，已回滚布局";
            return false;
        }

        var enableDoubleClickNavigate = _options.EnableDoubleClickNavigateToContract;
        // The config is rewritten before the widget is rebuilt. Disposing the cached widget and
        // refreshing then forces a new instance that reads the updated config.
        activeTab.WidgetConfigJson = NormalizeComboChartConfig(activeTab.WidgetConfigJson, enableDoubleClickNavigate, period);
        ResetPanelTransientState(dockedNode);
        DisposeCachedWidget(dockedNode);
        RefreshPanel(dockedNode, true, true);
        // Falls back to ResolveOrCreateWidget when the refresh left no cached widget. The result
        // counts only if it can receive a security selection and accepts this one.
        var receiver = (dockedNode.CachedWidget ?? ResolveOrCreateWidget(dockedNode)) as ISecuritySelectionReceiver;
        if (receiver == null || !receiver.TryApplySecuritySelection(security, SecuritySelectionSource.AiAssistant))
        {
            TryUndoAiLayout(out _, out _);
            message = "插入图表后目标合约绑定失败，已回滚布局";
            return false;
        }

        SaveLayout();
        message = $"已插入 {security.Code} 的 {period} 图表";
        return true;
    }

    /// <summary>
    /// Pops the newest snapshot only, so each call undoes one AI change. Returns false with a JSON
    /// message when the stack is empty.
    /// </summary>
    public bool TryUndoAiLayout(out string message, out string resultJson)
    {
        if (_aiUndoStack.Count == 0)
        {
            message = "没有可撤销的 AI 布局快照";
            resultJson = JsonHelper.SerializeObjectByModel(new { Success = false, Message = message }, AiLayoutJsonOptions);
            return false;
        }

        var snapshot = _aiUndoStack.Pop();
        // The saved leading pane width is restored, when the snapshot carries one, before the
        // persisted tabs are reapplied.
        snapshot.RestoreRootLeadingPaneWidth?.Invoke();
        ApplyAiPersistedTabs(snapshot.Tabs);
        SaveLayout();
        message = "已撤销上一次 AI 布局变更";
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            Success = true,
            Message = message,
            Layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} UndoLayout succeeded: restoredTabCount={snapshot.Tabs.Count}");
        return true;
    }
}
