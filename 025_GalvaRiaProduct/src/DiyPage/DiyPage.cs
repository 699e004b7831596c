/*
 * Exposes the page's multi-tab layout to an AI editor. It produces read-only JSON views of tabs,
 * displayed widgets, widget state and a PNG screenshot. It routes configuration commands to
 * widgets, and it validates, previews, applies, edits and undoes layouts. It also lists, saves,
 * deletes and applies named templates. Every result is serialized through JsonHelper with
 * AiLayoutJsonOptions, and a successful change is followed by SaveLayout. Undo works through
 * _aiUndoStack: TryApplyAiLayoutTemplate pushes a snapshot before it mutates anything, and
 * TryUndoAiLayout pops and restores one. The static template methods use a fresh
 * CreateAiTemplateService instance rather than the page's _templateService.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GalvaRia.Business;
using GalvaRia.Interface;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage
{
    public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
    {
        /// <summary>
        /// Prefix on every log line written by these AI entry points, so their warnings and info
        /// entries can be filtered together.
        /// </summary>
        private const string AiLayoutLogPrefix = "[DiyPage.AI]";
        private readonly FxTabControl _tabControl;
        private FxBorder? _addTabButtonHost;
        private const int MaxPageTabCount = 15;
        /// <summary>
        /// Tab order here is the index reported as each tab's index in GetAiLayoutSnapshot.
        /// </summary>
        private readonly List<DiyPageTabData> _tabs = new();
        private int _tabCount = 0;
        private readonly Grid _maximizeOverlay;
        private readonly Dictionary<DiyLayoutNode, DiyPagePanelRuntimeState> _panelControls = [];
        private readonly BidirectionalMap<Control, Guid> _activeWidgetPanelMap = new();
        private readonly Dictionary<Guid, (IDiyPanelTitleProvider Provider, Action<string> Handler)> _panelTitleProviders = [];
        private readonly Dictionary<Guid, PanelHeightRequestBinding> _panelHeightRequestBindings = [];
        private readonly Dictionary<Guid, PanelHeightAdjustmentBinding> _panelHeightAdjustmentBindings = [];
        private readonly Dictionary<Guid, DiyLayoutSurface.RatioSnapshot> _panelHeightExpansionSnapshots = [];
        private readonly DiyDockInteractionCoordinator _dockInteraction;
        private readonly string? _storageKey;
        private readonly DiyLayoutNode _initialLayout;
        private readonly DiyPageOptions _options;
        /// <summary>
        /// Selects pageKey "custom" (true) or "contract" (false) in every snapshot. When false,
        /// template application always replaces the current tab and never adds a new one.
        /// </summary>
        private readonly bool _isDiyPage;
        private readonly DiyPagePolicy _pagePolicy;
        private readonly DiyPanelMenuBuilder _panelMenuBuilder;
        private readonly DiyLayoutCommandService _layoutCommands;
        private readonly DiyLayoutPersistenceService _layoutPersistence;
        private readonly DiyPageTemplateService _templateService;
        private readonly PanelHeaderController _panelHeaderController;
        private Border? _singleViewSlot;
        private DiyLayoutNode? _maximizedNode;
        private DiyPageTabData? _maximizedTab;
        private readonly PanelLinkageController _panelLinkageController;
        private readonly IPanelSecuritySearchController _panelSecuritySearchController;
        private readonly Guid _pageIdentity;
        private readonly HashSet<DiyLayoutNode> _interactiveResizeNodes = [];
        /// <summary>
        /// Each entry is a full list of persisted tabs. TryUndoAiLayout pops only the newest entry
        /// and restores it with ApplyAiPersistedTabs, so each call undoes one step.
        /// </summary>
        private readonly Stack<IReadOnlyList<DiyLayoutPersistenceTab>> _aiUndoStack = [];
        private DiyFloatingWindow? _dockDragFloatingTarget;

        private const double AddTabOverlayWidth = 40;
        private const double AddTabOverlayHeight = 32;
        private const double AddTabOverlayGap = 4;
        private const double TemplateThumbnailMaxWidth = 254;
        private const double TemplateThumbnailMaxHeight = 160;
        /// <summary>
        /// Minimum size of a template thumbnail, also reused as the minimum width and height, in
        /// layout units, of a layout area that CaptureAiLayoutScreenshot will render.
        /// </summary>
        private const double TemplateThumbnailMinimumSize = 16;
        private const string TemplateSelectorTabTitle = "选择模板";
        private const string NewPageTabNamePrefix = "新建页面";
        private const int MaxPageTabNameLength = 10;
        private bool _suppressTabSelectionChanged;

        /// <summary>导出当前多页签布局状态（只读，不落日志）。</summary>
        public string GetAiLayoutSnapshot()
        {
            // Builds tab data from _tabs in list order, with each tab's root tree converted by
            // ExportAiNode. Nothing is logged or changed.
            return JsonHelper.SerializeObjectByModel(new
            {
                pageKey = _isDiyPage ? "custom" : "contract",
                activeTabIndex = GetSelectedTabIndex(),
                tabs = _tabs.Select((tab, index) => new
                {
                    index,
                    name = tab.Name,
                    root = ExportAiNode(tab.Root)
                }).ToArray()
            }, AiLayoutJsonOptions);
        }

        /// <summary>导出当前激活标签页下「已经承载出来」的控件与绑定态。</summary>
        public string GetAiDisplayedWidgetsSnapshot()
        {
            // With no selected tab, it returns the same page header plus an empty displayedWidgets
            // array instead of failing.
            var currentTab = GetSelectedTabData();
            if (currentTab == null)
            {
                return JsonHelper.SerializeObjectByModel(new
                {
                    pageKey = _isDiyPage ? "custom" : "contract",
                    activeTabIndex = GetSelectedTabIndex(),
                    displayedWidgets = Array.Empty<object>()
                }, AiLayoutJsonOptions);
            }

            // Widgets are numbered in the order EnumerateContainers yields containers. Bounds of
            // the render area and InspectDisplayedLayoutDiagnostics are included so the layout can
            // be checked against what is on screen.
            return JsonHelper.SerializeObjectByModel(new
            {
                pageKey = _isDiyPage ? "custom" : "contract",
                activeTabIndex = GetSelectedTabIndex(),
                tabName = currentTab.Name,
                renderArea = ExportBounds(currentTab.RenderArea.Bounds),
                diagnostics = InspectDisplayedLayoutDiagnostics(currentTab),
                widgets = currentTab.Root.EnumerateContainers()
                    .Select((node, index) => ExportDisplayedWidgetNode(currentTab, node, index))
                    .ToArray()
            }, AiLayoutJsonOptions);
        }

        /// <summary>截取当前多布局区域快照，返回可供 AI 视觉理解的 PNG 图像。</summary>
        public string CaptureAiLayoutScreenshot()
        {
            // Every outcome, including failure, is JSON with a success flag, so a caller never has
            // to handle an exception.
            var currentTab = GetSelectedTabData();
            if (currentTab == null)
            {
                return JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    error = "当前页面没有激活标签"
                }, AiLayoutJsonOptions);
            }

            Control renderArea = currentTab.RenderArea;
            var layoutWidth = renderArea.Bounds.Width;
            var layoutHeight = renderArea.Bounds.Height;
            // A collapsed or unmeasured area (either side under 16) is rejected before a bitmap is
            // created. Its bounds are returned so the caller can see why.
            if (layoutWidth < TemplateThumbnailMinimumSize || layoutHeight < TemplateThumbnailMinimumSize)
            {
                return JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    error = "当前布局区域尺寸过小，无法截图",
                    bounds = ExportBounds(renderArea.Bounds)
                }, AiLayoutJsonOptions);
            }

            // 最长边压到 1280px，控制截图体积与视觉识读成本。
            const double MaxImageSide = 1280;
            // The scale is capped at 1, so small layouts are never enlarged. Example: 2560×1000
            // gives scale 0.5 and a 1280×500 image; 800×600 gives scale 1 and 800×600.
            var scale = Math.Min(1.0, MaxImageSide / Math.Max(layoutWidth, layoutHeight));
            // Math.Max(1, …) keeps each pixel dimension at least 1 after rounding, because a
            // zero-sized bitmap cannot be created.
            var imageWidth = Math.Max(1, (int)Math.Round(layoutWidth * scale));
            var imageHeight = Math.Max(1, (int)Math.Round(layoutHeight * scale));
            try
            {
                // DPI of 96×scale makes the renderer draw the full logical layout into the reduced
                // pixel size. With scale 0.5 the DPI is 48, so 2560 units fill 1280 pixels.
                var bitmap = new RenderTargetBitmap(
                    new PixelSize(imageWidth, imageHeight),
                    new Vector(96 * scale, 96 * scale));
                bitmap.Render(renderArea);
                using var stream = new System.IO.MemoryStream();
                // Avalonia's Bitmap.Save writes PNG, which matches the mimeType reported below.
                // The bytes are then base64-encoded into the JSON.
                bitmap.Save(stream);
                return JsonHelper.SerializeObjectByModel(new
                {
                    success = true,
                    mimeType = "image/png",
                    width = imageWidth,
                    height = imageHeight,
                    bounds = ExportBounds(renderArea.Bounds),
                    base64Png = Convert.ToBase64String(stream.ToArray())
                }, AiLayoutJsonOptions);
            }
            catch (Exception ex)
            {
                // A render or save failure is reported with the exception message instead of being
                // thrown to the AI caller.
                return JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    error = ex.Message,
                    bounds = ExportBounds(renderArea.Bounds)
                }, AiLayoutJsonOptions);
            }
        }

        /// <summary>导出当前激活标签页全部承载控件的运行态。</summary>
        public string GetActiveWidgetsStateJson()
        {
            var tab = GetSelectedTabData();
            if (tab == null)
            {
                // Plain empty JSON array when no tab is selected.
                return "[]";
            }

            // Containers whose CachedWidget is null or does not implement IAICapableWidget are
            // skipped, so only widgets already created appear. Each state string is parsed into a
            // JsonElement so it is embedded as an object and not a quoted string.
            var snapshots = tab.Root.EnumerateContainers()
                .Select(node => node.CachedWidget as IAICapableWidget)
                .Where(widget => widget != null)
                .Select<IAICapableWidget?, object>(widget =>
                {
                    try
                    {
                        return JsonHelper.ParseDocument(widget!.GetAIStateJson()).RootElement;
                    }
                    catch
                    {
                        // Covers both an exception from GetAIStateJson and unparsable JSON. The
                        // widget still appears, identified only by its type key.
                        return new { widgetTypeKey = widget!.WidgetTypeKey };
                    }
                })
                .ToArray();

            return JsonHelper.SerializeObjectByModel(snapshots, AiLayoutJsonOptions);
        }

        /// <summary>路由 AI 编辑器的配置指令到当前激活标签下支持该配置项的可配置控件实例。</summary>
        public bool TryRouteWidgetConfig(string? widgetTypeKey, string configKey, string? configValue, out string message, string? instanceHint = null)
        {
            var tab = GetSelectedTabData();
            if (tab == null)
            {
                message = "当前页面没有激活标签";
                return false;
            }

            // Candidate widgets in container order. This order decides which widget wins when no
            // type key is given.
            var workspaceWidgets = tab.Root.EnumerateContainers()
                .Select(node => node.CachedWidget as IAICapableWidget)
                .Where(widget => widget != null)
                .Select(widget => widget!)
                .ToList();

            // With no type key, each widget is offered the setting in turn and the first one that
            // accepts it wins. Messages from widgets that refused are overwritten and never
            // returned.
            if (string.IsNullOrWhiteSpace(widgetTypeKey))
            {
                foreach (var widget in workspaceWidgets)
                {
                    if (widget.TryApplyAIConfig(configKey, configValue, out message))
                    {
                        return true;
                    }
                }

                message = $"当前页面没有支持配置项 \"{configKey}\" 的可配置控件";
                return false;
            }

            // Zero matches end here with a message. Otherwise, the chosen widget's own result and
            // message are returned unchanged.
            var targetWidget = ResolveTargetWidget(workspaceWidgets, widgetTypeKey, instanceHint);
            if (targetWidget == null)
            {
                message = $"当前页面未找到类型为 {widgetTypeKey} 的可配置组件（该组件可能未显示或不支持 AI 配置）";
                return false;
            }

            return targetWidget.TryApplyAIConfig(configKey, configValue, out message);
        }

        /// <summary>
        /// 从候选组件列表中解析目标组件。
        /// 有 instanceHint 时优先精确匹配 InstanceHint；否则退回首个类型匹配（向后兼容）。
        /// </summary>
        internal static IAICapableWidget? ResolveTargetWidget(
            IReadOnlyList<IAICapableWidget> widgets,
            string widgetTypeKey,
            string? instanceHint)
        {
            // Type keys match case-insensitively. Example: "ComboChart" matches a widget whose key
            // is "combochart".
            var typeMatched = widgets
                .Where(widget => string.Equals(widget.WidgetTypeKey, widgetTypeKey, StringComparison.OrdinalIgnoreCase))
                .ToList();

            IAICapableWidget? instancePinned = null;
            if (!string.IsNullOrWhiteSpace(instanceHint))
            {
                // The instance hint only narrows among the type matches, also case-insensitively.
                // Example: two charts with hints "A" and "B" and hint "b" selects B.
                instancePinned = typeMatched.FirstOrDefault(widget =>
                    string.Equals(widget.InstanceHint, instanceHint, StringComparison.OrdinalIgnoreCase));
            }

            // A hint that matches nothing does not fail. It falls back to the first type match, so
            // hint "C" in the example above returns the first chart.
            return instancePinned ?? typeMatched.FirstOrDefault();
        }

        /// <summary>预检 AI 提交的布局模板；只解析草稿，不写盘，不修改现有多布局。</summary>
        public string ValidateAiLayoutTemplate(string? templateJson)
        {
            // The title out value is not needed here. valid requires both no errors and a parsed
            // root.
            var result = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out _);
            return JsonHelper.SerializeObjectByModel(new
            {
                valid = result.Errors.Count == 0 && root != null,
                errors = result.Errors,
                warnings = result.Warnings,
                widgetCount = root == null ? 0 : root.EnumerateContainers().Sum(node => node.Tabs.Count),
                summary = root == null ? string.Empty : BuildAiLayoutSummary(root)
            }, AiLayoutJsonOptions);
        }

        /// <summary>只做预览，不落盘。</summary>
        public string PreviewAiLayoutTemplate(string? templateJson, bool replace)
        {
            // Uses the same validation as apply, so a preview that reports valid will pass that
            // check when applied.
            var result = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out var title);
            var valid = result.Errors.Count == 0 && root != null;
            return JsonHelper.SerializeObjectByModel(new
            {
                valid,
                errors = result.Errors,
                warnings = result.Warnings,
                mode = replace || !_isDiyPage ? "replace-current-tab" : "add-new-tab",
                title = title ?? "AI布局",
                currentTabCount = _tabs.Count,
                widgetCount = root == null ? 0 : root.EnumerateContainers().Sum(node => node.Tabs.Count),
                root = root == null ? null : ExportAiNode(root),
                widgets = root == null
                    ? Array.Empty<object>()
                    : root.EnumerateContainers()
                        .SelectMany(node => node.Tabs)
                        .Select(tab => new { widgetKey = tab.WidgetKey, title = tab.Title })
                        .ToArray(),
                summary = root == null ? string.Empty : BuildAiLayoutSummary(root)
            }, AiLayoutJsonOptions);
        }

        /// <summary>真正应用模板。replace=true 时替换当前标签页；否则新开一个布局页。</summary>
        public bool TryApplyAiLayoutTemplate(string? templateJson, bool replace, out string message, out string resultJson)
        {
            // A rejected template leaves the page unchanged and pushes no undo snapshot, so a
            // later undo is not spent on a no-op.
            var result = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out var title);
            if (result.Errors.Count > 0 || root == null)
            {
                message = "布局模板校验失败";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, errors = result.Errors, warnings = result.Warnings }, AiLayoutJsonOptions);
                LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} ApplyTemplate rejected: replace={replace}, title={title ?? "<null>"}, errors={string.Join(" | ", result.Errors)}");
                return false;
            }

            // The snapshot is pushed before any tab is touched, so TryUndoAiLayout restores the
            // layout as it was before this call.
            PushAiUndoSnapshot();
            // Group defaults and page policy are applied to the detached root before it is
            // attached to any tab.
            root.ApplyDefaultGroupSettingsToUngroupedContainers();
            ApplyPagePolicy(root);
            var matchedTemplate = TryResolveAiTemplateDefinition(title);

            // Non-DIY pages take this branch even when replace is false, because they only ever
            // replace.
            if (replace || !_isDiyPage)
            {
                var selected = GetSelectedTabData();
                // No selected tab: a new tab is added from the root. The selection is then read
                // back, and the tab is finalized only if one is found.
                if (selected == null)
                {
                    AddTab(root);
                    var createdTab = GetSelectedTabData();
                    if (createdTab != null)
                    {
                        FinalizeAiAppliedTab(createdTab, title, matchedTemplate);
                    }
                }
                else if (selected.IsTemplateSelector)
                {
                    // A template selector tab is filled in its own way rather than by swapping its
                    // root.
                    ApplyAiTemplateToSelectorTab(selected, root, title, matchedTemplate);
                }
                else
                {
                    // The root is wrapped in a successful mutation result so the topology
                    // coordinator can install it as the tab's new root, with page policy applied.
                    DiyTabTopologyCoordinator.ApplyReplacementRoot(selected, new DiyLayoutMutationResult(true, root, null), ApplyPagePolicy);
                    FinalizeAiAppliedTab(selected, title, matchedTemplate);
                }
            }
            else
            {
                AddTab(root);
                var createdTab = GetSelectedTabData();
                if (createdTab != null)
                {
                    FinalizeAiAppliedTab(createdTab, title, matchedTemplate);
                }
            }

            // A single save covers all three branches.
            SaveLayout();

            message = replace ? "已应用布局模板并替换当前布局" : "已应用布局模板到新布局页";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                warnings = result.Warnings,
                snapshot = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            }, AiLayoutJsonOptions);
            // The logged widget count uses the same container-tab sum as validation and preview.
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} ApplyTemplate succeeded: replace={replace}, title={title ?? "<null>"}, widgetCount={root.EnumerateContainers().Sum(node => node.Tabs.Count)}, tabCount={_tabs.Count}");
            return true;
        }

        /// <summary>AI 多控件局部编辑入口。</summary>
        public bool TryEditAiLayout(string? operation, string? sourcePanelId, int? sourceIndex, string? targetPanelId, int? targetIndex,
            string? widgetKey, string? position, double? ratio, int? tabIndex, out string message, out string resultJson,
            string? groupName = null)
        {
            // Each edit operation needs an active tab. Without one it fails before dispatching.
            var tab = GetSelectedTabData();
            if (tab == null)
            {
                message = "当前页面没有激活标签";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // Trimmed and lower-cased so case and surrounding spaces do not matter. Each case
            // below lists aliases for one operation.
            var normalized = (operation ?? string.Empty).Trim().ToLowerInvariant();
            bool success;
            switch (normalized)
            {
                case "dock-widget":
                case "dock":
                    success = TryAiDockWidget(tab, targetPanelId, targetIndex, widgetKey, position, out message);
                    break;
                case "move":
                case "move-panel":
                    success = TryAiMovePanel(tab, sourcePanelId, sourceIndex, targetPanelId, targetIndex, position, out message);
                    break;
                case "tabs":
                case "stack-as-tabs":
                case "stack":
                    // The stacking aliases reuse the panel move with position forced to "center".
                    // Any position the caller passed is ignored.
                    success = TryAiMovePanel(tab, sourcePanelId, sourceIndex, targetPanelId, targetIndex, "center", out message);
                    break;
                case "set-split-ratio":
                case "resize":
                case "set-ratio":
                    success = TryAiSetSplitRatio(tab, targetPanelId, targetIndex, ratio, out message);
                    break;
                case "active-tab":
                case "set-active-tab":
                    success = TryAiSetActiveTab(tab, targetPanelId, targetIndex, tabIndex, out message);
                    break;
                case "group":
                case "set-group":
                    success = TryAiSetGroup(tab, targetPanelId, targetIndex, groupName, out message);
                    break;
                case "close-panel":
                case "close":
                case "remove":
                case "remove-panel":
                    success = TryAiRemovePanel(tab, targetPanelId, targetIndex, out message);
                    break;
                default:
                    // An unknown operation is reported as a failure with the raw operation text.
                    success = FailAiLayoutEdit($"不支持的布局编辑操作: {operation}", out message);
                    break;
            }

            // Only a successful edit is saved. A failed edit is logged as a warning with the
            // reason.
            if (success)
            {
                SaveLayout();
                LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} EditLayout succeeded: operation={normalized}, sourcePanelId={sourcePanelId}, targetPanelId={targetPanelId}, widgetKey={widgetKey}, position={position}, ratio={ratio}, tabIndex={tabIndex}, groupName={groupName}");
            }
            else
            {
                LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} EditLayout failed: operation={normalized}, sourcePanelId={sourcePanelId}, targetPanelId={targetPanelId}, widgetKey={widgetKey}, position={position}, groupName={groupName}, reason={message}");
            }

            // Both outcomes return a fresh layout snapshot and displayed-widget view, so the
            // caller sees the current state even after a failure.
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success,
                message,
                snapshot = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement,
                displayedWidgets = JsonHelper.ParseDocument(GetAiDisplayedWidgetsSnapshot()).RootElement
            }, AiLayoutJsonOptions);
            return success;
        }

        /// <summary>AI 面板级写入：在指定位置停靠一张图表并绑定目标合约。</summary>
        public bool TryInsertAiChart(string position, string period, Security security, out string message)
        {
            // The security is checked before the layout is touched, so an invalid one needs no
            // rollback.
            if (Security.IsNullOrBad(security))
            {
                message = "目标合约无效";
                return false;
            }

            var tab = GetSelectedTabData();
            if (tab == null)
            {
                message = "当前页面没有激活标签";
                return false;
            }

            // Docks a ComboChart at the requested position. Null panel id and index leave the
            // target choice to TryAiDockWidget, and its out node is the new panel.
            if (!TryAiDockWidget(tab, null, null, WidgetKeys.ComboChart, position, out var newNode, out message))
            {
                return false;
            }

            if (newNode == null)
            {
                // TryUndoAiLayout pops the newest _aiUndoStack entry to remove the half-finished
                // insert.
                TryUndoAiLayout(out _, out _);
                message = "插入图表后无法定位新面板，已回滚布局";
                return false;
            }

            var activeEntry = GetActiveTab(newNode);
            if (activeEntry == null)
            {
                TryUndoAiLayout(out _, out _);
                message = "插入图表后新面板缺少组件标签，已回滚布局";
                return false;
            }

            // The flag is false only when StorageKey is exactly "futures_contract" (ordinal,
            // case-sensitive). For every other key, including a null one, it is true.
            var enableCacheCategory = !string.Equals(_options.StorageKey, "futures_contract", StringComparison.Ordinal);
            activeEntry.WidgetConfigJson = NormalizeComboChartConfig(activeEntry.WidgetConfigJson, enableCacheCategory, period);

            // Reset, dispose and refresh, in that order, so the widget is rebuilt from the
            // rewritten chart config rather than reusing the instance created at dock time.
            ResetPanelTransientState(newNode);
            DisposeCachedWidget(newNode);
            RefreshPanel(newNode, true, true);

            // Uses the rebuilt widget, or creates one. If the widget is not a selection receiver
            // or rejects the security, the insert is rolled back, so a chart is never left bound
            // to the wrong contract.
            if ((newNode.CachedWidget ?? ResolveOrCreateWidget(newNode)) is not ISecuritySelectionReceiver selectionReceiver ||
                !selectionReceiver.TryApplySecuritySelection(security, SecuritySelectionSource.AiControl))
            {
                TryUndoAiLayout(out _, out _);
                message = "插入图表后目标合约绑定失败，已回滚布局";
                return false;
            }

            // The save comes only after binding succeeds. Failures above roll back without saving.
            SaveLayout();
            message = $"已插入 {security.Code} 的 {period} 图表";
            return true;
        }

        /// <summary>撤销最近一次 AI 布局变更。</summary>
        public bool TryUndoAiLayout(out string message, out string resultJson)
        {
            // An empty stack changes nothing and returns a failure.
            if (_aiUndoStack.Count == 0)
            {
                message = "没有可撤销的 AI 布局快照";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // Each call restores exactly one snapshot and saves it. Repeated calls walk further
            // back until the stack is empty.
            var snapshot = _aiUndoStack.Pop();
            ApplyAiPersistedTabs(snapshot);
            SaveLayout();

            message = "已撤销上一次 AI 布局变更";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                snapshot = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} UndoLayout succeeded: restoredTabCount={snapshot.Count}");
            return true;
        }

        /// <summary>列出全部非空白布局模板及其 AI 视图。</summary>
        public static string ListAiLayoutTemplates()
        {
            // Reads every category but drops blank templates. Each template's layout is converted
            // by BuildAiLayoutTemplateJson and parsed, so it is embedded as an object.
            var templates = CreateAiTemplateService().GetTemplates(DiyPageTemplateCategory.All)
                .Where(item => !item.IsBlank)
                .Select(item => new
                {
                    name = item.Name,
                    source = item.Source.ToString().ToLowerInvariant(),
                    template = JsonHelper.ParseDocument(BuildAiLayoutTemplateJson(item.Name, item.Root)).RootElement
                })
                .ToArray();

            return JsonHelper.SerializeObjectByModel(new { templates }, AiLayoutJsonOptions);
        }

        /// <summary>校验并保存 AI 提交的布局模板为用户模板。</summary>
        public static bool TrySaveAiLayoutTemplate(string? templateName, string? templateJson, out string message, out string resultJson)
        {
            // A null or whitespace name is rejected. Elsewhere the name is used trimmed, both for
            // saving and in messages.
            if (string.IsNullOrWhiteSpace(templateName))
            {
                message = "模板名称不能为空";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // Validation and template-service failures are caught and returned as a message, with
            // the full exception logged as an error.
            try
            {
                // Validation uses the static core routine, because there is no page instance here.
                var result = ValidateAiLayoutTemplateCore(templateJson, out var root, out _);
                if (result.Errors.Count > 0 || root == null)
                {
                    message = "保存布局模板失败：模板校验未通过";
                    resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message, errors = result.Errors, warnings = result.Warnings }, AiLayoutJsonOptions);
                    LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} SaveTemplate rejected: templateName={templateName.Trim()}, errors={string.Join(" | ", result.Errors)}");
                    return false;
                }

                var templateService = CreateAiTemplateService();
                templateService.SaveUserTemplate(templateName.Trim(), root, null);
                message = $"已保存布局模板 {templateName.Trim()}";
                // totalCount counts only user templates, read after the save.
                var totalCount = templateService.GetTemplates(DiyPageTemplateCategory.Mine).Count;
                resultJson = JsonHelper.SerializeObjectByModel(new { success = true, message, totalCount }, AiLayoutJsonOptions);
                LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} SaveTemplate succeeded: templateName={templateName.Trim()}, totalCount={totalCount}");
                return true;
            }
            catch (Exception ex)
            {
                message = $"保存布局模板失败: {ex.Message}";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                LogHelper.Quote.LogError($"{AiLayoutLogPrefix} SaveTemplate failed: templateName={templateName.Trim()}, error={ex}");
                return false;
            }
        }

        /// <summary>删除指定名称的用户布局模板。</summary>
        public static bool TryDeleteAiLayoutTemplate(string? templateName, out string message, out string resultJson)
        {
            if (string.IsNullOrWhiteSpace(templateName))
            {
                message = "模板名称不能为空";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            try
            {
                var templateService = CreateAiTemplateService();
                // A false result from DeleteUserTemplate is reported as "not found" rather than as
                // an exception.
                if (!templateService.DeleteUserTemplate(templateName.Trim()))
                {
                    message = $"未找到可删除的用户模板 {templateName.Trim()}";
                    resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                    LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} DeleteTemplate rejected: templateName={templateName.Trim()}");
                    return false;
                }

                // totalCount is the number of remaining user templates after the delete.
                var totalCount = templateService.GetTemplates(DiyPageTemplateCategory.Mine).Count;
                message = $"已删除模板 {templateName.Trim()}";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = true, message, totalCount }, AiLayoutJsonOptions);
                LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} DeleteTemplate succeeded: templateName={templateName.Trim()}, totalCount={totalCount}");
                return true;
            }
            catch (Exception ex)
            {
                message = $"删除布局模板失败: {ex.Message}";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                LogHelper.Quote.LogError($"{AiLayoutLogPrefix} DeleteTemplate failed: templateName={templateName.Trim()}, error={ex}");
                return false;
            }
        }

        /// <summary>按名称查找模板并应用到当前页面。</summary>
        public bool TryApplyNamedAiLayoutTemplate(string? templateName, bool replace, out string message, out string resultJson)
        {
            if (string.IsNullOrWhiteSpace(templateName))
            {
                message = "模板名称不能为空";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // The lookup covers all categories, so built-in templates can be applied as well as
            // user ones.
            if (!CreateAiTemplateService().TryGetTemplate(templateName.Trim(), DiyPageTemplateCategory.All, out var template) || template == null)
            {
                message = $"未找到模板 {templateName.Trim()}";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // The stored template is converted back to JSON and sent through
            // TryApplyAiLayoutTemplate. It is therefore validated, gets an undo snapshot and is
            // saved the same way as an AI-submitted one.
            var templateJson = BuildAiLayoutTemplateJson(template.Name, template.Root);
            return TryApplyAiLayoutTemplate(templateJson, replace, out message, out resultJson);
        }

        /// <summary>将当前标签页布局另存为模板。</summary>
        public bool TrySaveCurrentAiLayoutTemplateAs(string? templateName, out string message, out string resultJson)
        {
            // On failure, the helper has already filled message and resultJson.
            if (!TryGetCurrentAiWorkspaceTabForEditing(out var tab, out message, out resultJson))
            {
                return false;
            }

            var normalizedName = (templateName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                message = "模板名称不能为空";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // The name must not clash with an existing template or with a tab name, as checked
            // against this tab by IsDuplicateTabName.
            if (_templateService.HasTemplateName(normalizedName) || IsDuplicateTabName(normalizedName, tab))
            {
                message = $"模板名称 {normalizedName} 已存在";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // The reply reports the tab's BoundTemplateName after the save rather than echoing the
            // requested name.
            SavePageTemplate(tab, normalizedName);
            message = $"已另存为模板 {normalizedName}";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                templateName = tab.BoundTemplateName,
                snapshot = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} SaveTemplateAs succeeded: templateName={normalizedName}, tab={tab.Name}");
            return true;
        }
    }
}
