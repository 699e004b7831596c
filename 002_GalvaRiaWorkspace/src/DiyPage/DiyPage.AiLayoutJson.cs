/*
 * Lets an AI assistant work on a DIY page's layout. It can find and remove panels, export the
 * layout tree and the displayed panels as JSON-ready anonymous objects, check panel sizes, and
 * turn AI-written template JSON into a DiyLayoutNode tree. The validation path starts at
 * ValidateAiLayoutTemplateForCurrentPage. It calls the static core, which unwraps an optional
 * envelope, builds nodes recursively through BuildAiNode (with BuildDockAiNode and DockChild for
 * docks), and then collects warnings. Problems go into one shared AiLayoutValidationResult instead
 * of being thrown, so a non-null root can still come with errors. The export and diagnostics
 * methods read live control bounds from _panelControls, so their numbers are only meaningful after
 * the render area has been laid out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using GalvaRia.Business.AI;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvaRia.Workspace.DiyPage
{
    public partial class DiyPage
    {
        /// <summary>
        /// Resolves the target panel, refuses pinned panels, pushes an undo snapshot, closes the
        /// panel entry and then lets TryAcceptAiMutation decide the outcome. If that acceptance
        /// fails, its message is returned as is.
        /// </summary>
        private bool TryAiRemovePanel(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, out string message)
        {
            if (!TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var node, out message))
            {
                return false;
            }

            if (node.IsPinned)
            {
                message = "锁定面板不支持 AI 移除";
                return false;
            }

            // The display name is read before the close so that the success message names the
            // panel as it was. A panel with no active tab gets a generic label.
            var tab = GetActiveTab(node);
            var name = tab == null ? "面板" : DiyWidgetCatalog.GetDisplayName(tab.WidgetKey);
            // The snapshot is pushed before any change, so it holds the layout as it was before
            // the removal.
            PushAiUndoSnapshot();
            CloseCurrentPanelEntry(tabData, node);
            if (!TryAcceptAiMutation(tabData, "移除面板", out message))
            {
                return false;
            }

            message = $"已移除 {name}";
            return true;
        }
        /// <summary>
        /// Sets the message and returns false, so a caller can fail with a single return statement.
        /// </summary>
        private static bool FailAiLayoutEdit(string reason, out string message)
        {
            message = reason;
            return false;
        }
        /// <summary>
        /// Tries three things in order. First it matches a panelId that parses as a GUID. Next it
        /// uses an index into the container enumeration order. Last, it takes the first container,
        /// but only when neither an id nor an index was given. Example: id "abc" (not a GUID) with
        /// no index fails, because the fallback requires a blank id. A valid but unknown GUID with
        /// index 1 returns containers[1]. Index 5 with three containers and no id fails. Callers
        /// should trust only the return value, because node is assigned even on failure.
        /// </summary>
        private static bool TryResolveAiPanel(
            DiyPageTabData tabData,
            string? panelId,
            int? index,
            out DiyLayoutNode node,
            out string message)
        {
            // The list is built once, so the index lookup and Count use the same order that
            // TryAddResizeSuggestion reports through IndexOf.
            var containers = tabData.Root.EnumerateContainers().ToList();
            if (!string.IsNullOrWhiteSpace(panelId) && Guid.TryParse(panelId, out var parsedPanelId))
            {
                node = containers.FirstOrDefault(item => item.PanelId == parsedPanelId);
                if (node != null)
                {
                    message = string.Empty;
                    return true;
                }
            }

            if (index.HasValue && index.Value >= 0 && index.Value < containers.Count)
            {
                node = containers[index.Value];
                message = string.Empty;
                return true;
            }

            node = containers.FirstOrDefault();
            if (node != null && string.IsNullOrWhiteSpace(panelId) && !index.HasValue)
            {
                message = string.Empty;
                return true;
            }

            message = "没有找到目标面板";
            return false;
        }

        /// <summary>
        /// Trims and lowercases the value, then maps English and Chinese synonyms to a
        /// DockPosition. For example, " Left " becomes "left" and gives Left. Null, empty and
        /// unrecognised text all return defaultPosition.
        /// </summary>
        private static DockPosition ParseAiDockPosition(string? value, DockPosition defaultPosition)
        {
            var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
            return normalized switch
            {
                "left" or "左边" or "左" => DockPosition.Left,
                "right" or "右边" or "右" => DockPosition.Right,
                "top" or "上方" or "上" => DockPosition.Top,
                "bottom" or "下方" or "下" => DockPosition.Bottom,
                "center" or "tab" or "tabs" or "stack" or "叠放" or "中间" => DockPosition.Center,
                _ => defaultPosition
            };
        }

        /// <summary>
        /// Gives a short display label for each position, with Center shown as tab stacking. Any
        /// other enum value gets a generic target label.
        /// </summary>
        private static string DescribeDockPosition(DockPosition position)
        {
            return position switch
            {
                DockPosition.Left => "左侧",
                DockPosition.Right => "右侧",
                DockPosition.Top => "上方",
                DockPosition.Bottom => "下方",
                DockPosition.Center => "Tab",
                _ => "目标位置"
            };
        }

        /// <summary>
        /// Returns the existing _templateService field; no new service is built.
        /// </summary>
        private DiyPageTemplateService CreateAiTemplateService()
        {
            return _templateService;
        }

        /// <summary>
        /// Runs its checks in this order: the page is a DIY page, a tab is selected, that tab is
        /// not the template selector, and it is not a fixed tab. Each failure fills message and an
        /// {ok:false, message} JSON string. Success leaves both empty. On the selector and
        /// fixed-tab failures, tabData is already set, so callers must check the return value, not
        /// tabData.
        /// </summary>
        private bool TryGetCurrentAiWorkspaceTabForEditing(
            out DiyPageTabData? tabData,
            out string message,
            out string resultJson)
        {
            tabData = null;
            if (!_isDiyPage)
            {
                message = "当前页面不是自定义页，不支持此操作";
                resultJson = JsonHelper.SerializeObjectByModel(new { ok = false, message }, AiLayoutJsonOptions);
                return false;
            }

            tabData = GetSelectedTabData();
            if (tabData == null)
            {
                message = "当前页面没有激活标签";
                resultJson = JsonHelper.SerializeObjectByModel(new { ok = false, message }, AiLayoutJsonOptions);
                return false;
            }

            if (tabData.IsTemplateSelector)
            {
                message = "当前停留在模板选择页，不能直接执行此操作";
                resultJson = JsonHelper.SerializeObjectByModel(new { ok = false, message }, AiLayoutJsonOptions);
                return false;
            }

            if (tabData.IsFixedTab)
            {
                message = "固定页签不支持该操作";
                resultJson = JsonHelper.SerializeObjectByModel(new { ok = false, message }, AiLayoutJsonOptions);
                return false;
            }

            message = string.Empty;
            resultJson = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns null for a blank title. Otherwise it asks the template service for a match
        /// across all categories, with the final flag false, and returns the template only when the
        /// lookup succeeds.
        /// </summary>
        private DiyPageTemplateDefinition? TryResolveAiTemplateDefinition(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return null;
            }

            return CreateAiTemplateService().TryGetTemplate(
                title,
                DiyPageTemplateCategory.All,
                out var matchedTemplate,
                false)
                ? matchedTemplate
                : null;
        }

        /// <summary>
        /// Turns a template-selector tab into a workspace tab holding the given root. Runtime
        /// resources are released while the tab still has its old content. The rendered children
        /// are then cleared and IsTopologyInitialized is reset, so RefreshTabTopology runs on the
        /// new root. Template binding and the name are settled before that refresh.
        /// </summary>
        private void ApplyAiTemplateToSelectorTab(
            DiyPageTabData tabData,
            DiyLayoutNode root,
            string title,
            DiyPageTemplateDefinition? matchedTemplate)
        {
            ReleaseTabRuntime(tabData);
            tabData.Kind = DiyPageTabKind.Workspace;
            tabData.Root = root;
            tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
            tabData.RenderArea.Children.Clear();
            tabData.IsTopologyInitialized = false;
            FinalizeAiAppliedTab(tabData, title, matchedTemplate);
            RefreshTabTopology(tabData);
            RaiseResetCapabilityChanged();
        }

        /// <summary>
        /// A matched template binds the tab to it. Otherwise ApplyTemplateBinding is called with
        /// nulls to clear any binding. A blank title leaves the current tab name unchanged. Any
        /// other title goes through GetUniqueTabName with this tab passed in.
        /// </summary>
        private void FinalizeAiAppliedTab(
            DiyPageTabData tabData,
            string title,
            DiyPageTemplateDefinition? matchedTemplate)
        {
            if (matchedTemplate != null)
            {
                BindTabToTemplate(tabData, matchedTemplate);
            }
            else
            {
                ApplyTemplateBinding(tabData, null, null);
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                SetTabName(tabData, GetUniqueTabName(title, tabData));
            }
        }
        /// <summary>
        /// Produces {name, template}. ValidateAiLayoutTemplateCore reads this shape back: it takes
        /// "name" as the title fallback and unwraps "template".
        /// </summary>
        private static string BuildAiLayoutTemplateJson(string templateName, DiyLayoutNode root)
        {
            return JsonHelper.SerializeObjectByModel(new
            {
                name = templateName,
                template = ExportAiNode(root)
            }, AiLayoutJsonOptions);
        }

        /// <summary>
        /// A node becomes a "split" only when it is a Split with both children present. Every other
        /// node, including a split missing a child, is exported as a "tabs" node built from its
        /// Tabs. Any direction other than Horizontal is written as "vertical".
        /// </summary>
        private static object ExportAiNode(DiyLayoutNode node)
        {
            if (node.Type == DiyLayoutNode.NodeType.Split &&
                node.FirstChild != null &&
                node.SecondChild != null)
            {
                return new
                {
                    type = "split",
                    direction = node.Direction == DiyLayoutNode.SplitDirection.Horizontal ? "horizontal" : "vertical",
                    ratio = node.SplitRatio,
                    first = ExportAiNode(node.FirstChild),
                    second = ExportAiNode(node.SecondChild)
                };
            }

            return new
            {
                type = "tabs",
                activeTabIndex = node.ActiveTabIndex,
                tabs = node.Tabs.Select(tab => new
                {
                    widgetKey = tab.WidgetKey,
                    title = tab.Title,
                    groupName = tab.GroupName,
                    groupType = tab.GroupType.ToString(),
                    linkSecurity = tab.IsLinkSecurity,
                    linkTime = tab.IsLinkTime,
                    widgetConfigJson = tab.WidgetConfigJson
                }).ToArray()
            };
        }

        /// <summary>
        /// Builds the AI view of one displayed panel. The active tab is found by clamping
        /// ActiveTabIndex into range, so index 5 with three tabs picks tab 2. With no tabs it is
        /// null, and the title and group fields fall back to the node's own values. The raw
        /// activeTabIndex is still exported unclamped.
        /// </summary>
        private object ExportDisplayedWidgetNode(
            DiyPageTabData tabData,
            DiyLayoutNode node,
            int index)
        {
            var activeTab = node.Tabs.Count == 0
                ? null
                : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
            // A panel with no control state keeps bounds and contentBounds null and counts as area
            // 0.
            _panelControls.TryGetValue(node, out var panelState);

            // The page area is floored at 1 so the percentage never divides by zero before layout.
            // Example: a 400×300 panel on a 1600×900 page gives 120000 / 1440000 × 100 = 8.33.
            var pageArea = Math.Max(
                1d,
                tabData.RenderArea.Bounds.Width * tabData.RenderArea.Bounds.Height);
            var panelArea = panelState == null
                ? 0d
                : panelState.Border.Bounds.Width * panelState.Border.Bounds.Height;

            // Widget state is added only for AI-capable widgets. A parse failure is ignored and
            // leaves aiState null, so the export itself still succeeds.
            JsonElement? aiState = null;
            if (node.CachedWidget is IAICapableWidget aiCapableWidget)
            {
                try
                {
                    aiState = JsonHelper.ParseDocument(aiCapableWidget.GetAIStateJson()).RootElement;
                }
                catch
                {
                }
            }

            // tooNarrow and tooShort need a positive measured size, so unmeasured panels with size
            // 0 are not flagged. They use the same 280 and 180 px thresholds as
            // InspectDisplayedLayoutDiagnostics. widgetKey and activeWidgetKey carry the same
            // value.
            return new
            {
                index,
                panelId = node.PanelId,
                bounds = panelState == null ? null : ExportBounds(panelState.Border.Bounds),
                contentBounds = panelState == null ? null : ExportBounds(panelState.Content.Bounds),
                areaPercent = Math.Round(panelArea / pageArea * 100d, 2),
                tooNarrow = panelState != null
                    && panelState.Border.Bounds.Width > 0d
                    && panelState.Border.Bounds.Width < 280d,
                tooShort = panelState != null
                    && panelState.Border.Bounds.Height > 0d
                    && panelState.Border.Bounds.Height < 180d,
                activeTabIndex = node.ActiveTabIndex,
                widgetKey = activeTab?.WidgetKey ?? string.Empty,
                activeWidgetKey = activeTab?.WidgetKey ?? string.Empty,
                title = activeTab?.Title ?? node.Title,
                groupName = activeTab?.GroupName ?? node.GroupName,
                activeGroupName = activeTab?.GroupName ?? node.GroupName,
                groupType = (activeTab?.GroupType ?? node.GroupType).ToString(),
                isLinkSecurity = activeTab?.IsLinkSecurity ?? node.IsLinkSecurity,
                isLinkTime = activeTab?.IsLinkTime ?? node.IsLinkTime,
                aiState,
                tabs = node.Tabs.Select(tab => new
                {
                    widgetKey = tab.WidgetKey,
                    title = tab.Title,
                    groupName = tab.GroupName,
                    groupType = tab.GroupType.ToString(),
                    isActive = activeTab != null && ReferenceEquals(tab, activeTab),
                    widgetConfigJson = tab.WidgetConfigJson
                }).ToArray()
            };
        }

        /// <summary>
        /// Each coordinate is rounded to one decimal, and non-finite values become 0, so the JSON
        /// always holds plain numbers.
        /// </summary>
        private static object ExportBounds(Rect bounds)
        {
            return new
            {
                x = NormalizeSnapshotMetric(bounds.X),
                y = NormalizeSnapshotMetric(bounds.Y),
                width = NormalizeSnapshotMetric(bounds.Width),
                height = NormalizeSnapshotMetric(bounds.Height)
            };
        }

        /// <summary>
        /// NaN and infinities become 0. Other values are rounded to one decimal with Math.Round's
        /// default to-even midpoint rule, so 123.46 gives 123.5 and 0.25 gives 0.2.
        /// </summary>
        private static double NormalizeSnapshotMetric(double value)
        {
            if (!double.IsFinite(value))
            {
                return 0d;
            }

            return Math.Round(value, 1);
        }

        /// <summary>
        /// Gives the same result as NormalizeSnapshotMetric, written as one expression.
        /// </summary>
        private static double ExportFiniteMetric(double value)
        {
            return double.IsFinite(value) ? Math.Round(value, 1) : 0d;
        }

        /// <summary>
        /// Panel size checks run only once the render area has a positive size, and panels without
        /// control state are skipped. The checks use the node's own Title and WidgetKey. Widths
        /// under 280 px and heights under 180 px produce warnings. Trading widgets under 320 px
        /// wide suggest growing by 0.08. Charts under 520 px wide or 320 px high suggest growing by
        /// 0.1.
        /// </summary>
        private object InspectDisplayedLayoutDiagnostics(DiyPageTabData tabData)
        {
            var warnings = new List<string>();
            var suggestions = new List<string>();
            var suggestedEdits = new List<object>();
            var containers = tabData.Root.EnumerateContainers().ToList();
            var pageWidth = tabData.RenderArea.Bounds.Width;
            var pageHeight = tabData.RenderArea.Bounds.Height;
            if (pageWidth > 0 && pageHeight > 0)
            {
                foreach (var node in containers)
                {
                    if (!_panelControls.TryGetValue(node, out var state))
                    {
                        continue;
                    }

                    var panelName = node.Title;
                    var panelWidth = state.Border.Bounds.Width;
                    var panelHeight = state.Border.Bounds.Height;
                    if (panelWidth > 0 && panelWidth < 280d)
                    {
                        warnings.Add($"{panelName} 宽度 {Math.Round(panelWidth)}px，可能偏窄");
                    }

                    if (panelHeight > 0 && panelHeight < 180d)
                    {
                        warnings.Add($"{panelName} 高度 {Math.Round(panelHeight)}px，可能偏矮");
                    }

                    if (IsTradingWidget(node.WidgetKey) && panelWidth > 0 && panelWidth < 320d)
                    {
                        suggestions.Add($"{panelName} 属于交易/盘口组件，建议宽度不少于 320px");
                        TryAddResizeSuggestion(
                            suggestedEdits,
                            containers,
                            node,
                            0.08,
                            $"{panelName} 偏窄，建议扩大交易区域");
                    }

                    if (IsChartWidget(node.WidgetKey) &&
                        panelWidth > 0 &&
                        panelHeight > 0 &&
                        (panelWidth < 520d || panelHeight < 320d))
                    {
                        suggestions.Add($"{panelName} 属于图表组件，建议保留更大的连续区域");
                        TryAddResizeSuggestion(
                            suggestedEdits,
                            containers,
                            node,
                            0.1,
                            $"{panelName} 区域偏小，建议扩大图表区域");
                    }
                }
            }

            // Split ratios are checked even before layout. Each split outside 0.16–0.84 adds a
            // generic edit back to 0.5 that carries no node id.
            foreach (var split in EnumerateAiSplits(tabData.Root))
            {
                // Example: a ratio of 0.1 is reported as "10:90".
                if (split.SplitRatio is < 0.16 or > 0.84)
                {
                    warnings.Add($"存在 {Math.Round(split.SplitRatio * 100d)}:{Math.Round((1d - split.SplitRatio) * 100d)} 的极端分割比例");
                    suggestedEdits.Add(new
                    {
                        operation = "set-split-ratio",
                        ratio = 0.5,
                        reason = "分割比例过于极端，建议先恢复为均衡比例"
                    });
                }
            }

            // Warnings and suggestions are de-duplicated as strings. Edits are not de-duplicated
            // and are capped at four in the order they were added, so panel-specific resize edits
            // come before the ratio resets.
            return new
            {
                warnings = warnings.Distinct().ToArray(),
                suggestions = suggestions.Distinct().ToArray(),
                suggestedEdits = suggestedEdits.Take(4).ToArray()
            };
        }

        /// <summary>
        /// Looks only at the panel's direct parent split. If the panel is the first child, the
        /// ratio is raised by delta; otherwise it is lowered. The result is clamped to 0.16–0.84,
        /// so a suggestion never lands in the range the diagnostics flag as extreme. Example: first
        /// child at 0.8 with delta 0.08 gives 0.88, clamped to 0.84. Second child at 0.5 with delta
        /// 0.1 gives 0.4.
        /// </summary>
        private static void TryAddResizeSuggestion(
            List<object> suggestedEdits,
            List<DiyLayoutNode> containers,
            DiyLayoutNode node,
            double delta,
            string reason)
        {
            var split = node.Parent;
            if (split == null || split.Type != DiyLayoutNode.NodeType.Split)
            {
                return;
            }

            var ratio = ReferenceEquals(split.FirstChild, node)
                ? Math.Clamp(split.SplitRatio + delta, 0.16, 0.84)
                : Math.Clamp(split.SplitRatio - delta, 0.16, 0.84);
            // The index comes from the same container list the caller enumerated. It is -1 if the
            // node is not in that list.
            var index = containers.IndexOf(node);
            suggestedEdits.Add(new
            {
                operation = "set-split-ratio",
                nodeId = node.PanelId.ToString("D"),
                index,
                ratio = Math.Round(ratio, 2),
                reason
            });
        }

        /// <summary>
        /// A fixed set of keys, compared without regard to case, that receive the stricter 320 px
        /// width suggestion.
        /// </summary>
        private static bool IsTradingWidget(string widgetKey)
        {
            return string.Equals(widgetKey, "FuturesMainInvest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "FuturesBidAskBoard", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "QryPositionInfo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "QryOrderInfo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "QryExecOrder", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "QryTradeInfo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A fixed set of chart keys, compared without regard to case, that receive the larger-area
        /// suggestion.
        /// </summary>
        private static bool IsChartWidget(string widgetKey)
        {
            return string.Equals(widgetKey, "ComboChart", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "CandleChart", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, "TrendChart", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Page-specific policy runs only when the core built a root, because a null root leaves
        /// nothing to check against the workspace.
        /// </summary>
        private AiLayoutValidationResult ValidateAiLayoutTemplateForCurrentPage(
            string templateJson,
            out DiyLayoutNode? root,
            out string? title)
        {
            var result = ValidateAiLayoutTemplateCore(templateJson, out root, out title);
            if (root != null)
            {
                ApplyAiPagePolicyForValidation(root, result);
            }

            return result;
        }

        /// <summary>
        /// Blank input gives an error and no root. A top-level object may be an envelope. The title
        /// comes from "title" or else "name", and the node is taken from the first of "template",
        /// "layout" or "root" that is present. Otherwise the object is itself the node, and its own
        /// "title" still becomes the page title. Any exception, such as malformed JSON, becomes one
        /// error.
        /// </summary>
        private static AiLayoutValidationResult ValidateAiLayoutTemplateCore(
            string templateJson,
            out DiyLayoutNode? root,
            out string? title)
        {
            var result = new AiLayoutValidationResult();
            root = null;
            title = null;

            if (string.IsNullOrWhiteSpace(templateJson))
            {
                result.Errors.Add("templateJson 不能为空");
                return result;
            }

            try
            {
                // The JsonDocument is disposed at the end of the try. That works because
                // BuildAiNode copies every value into nodes before then.
                using var document = JsonHelper.ParseDocument(templateJson);
                var templateElement = document.RootElement;
                if (templateElement.ValueKind == JsonValueKind.Object)
                {
                    title = ReadString(templateElement, "title")
                        ?? ReadString(templateElement, "name");
                    if (templateElement.TryGetProperty("template", out var wrappedTemplate))
                    {
                        templateElement = wrappedTemplate;
                    }
                    else if (templateElement.TryGetProperty("layout", out var layoutTemplate))
                    {
                        templateElement = layoutTemplate;
                    }
                    else if (templateElement.TryGetProperty("root", out var rootTemplate))
                    {
                        templateElement = rootTemplate;
                    }
                }

                root = BuildAiNode(templateElement, result, 0);
                CollectAiLayoutWarnings(root, result);
            }
            catch (Exception ex)
            {
                result.Errors.Add("布局 JSON 解析失败: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Fails first if any component tab is a widget that CanAddWidget rejects, and then stops.
        /// With no host validator configured, it also stops there. Otherwise root is changed in
        /// place: ungrouped containers get default group settings, page policy is applied, and then
        /// the host validator checks the result. The caller therefore gets back the modified tree.
        /// </summary>
        private void ApplyAiPagePolicyForValidation(DiyLayoutNode root, AiLayoutValidationResult result)
        {
            if (root.EnumerateContainers()
                    .SelectMany(node => node.Tabs)
                    .Any(tab => tab.ContentKind == DiyPanelContentKind.Component
                        && !CanAddWidget(tab.WidgetKey)))
            {
                result.Errors.Add("布局模板包含当前工作区不支持的组件");
                return;
            }

            if (_options.ValidateLoadedLayout == null)
            {
                return;
            }

            root.ApplyDefaultGroupSettingsToUngroupedContainers();
            ApplyPagePolicy(root);
            if (!_options.ValidateLoadedLayout(root))
            {
                result.Errors.Add("布局模板不符合当前页面的固定结构，必须保留宿主要求的核心面板");
            }
        }
        /// <summary>
        /// Recursively turns one JSON object into a node. Depth values 0 through 8 are accepted. A
        /// missing "type" means "widget", and type names are matched in lowercase. Nodes that fail
        /// still record errors, and bad widgets become placeholders, so one call reports as many
        /// problems as possible.
        /// </summary>
        private static DiyLayoutNode? BuildAiNode(JsonElement element, AiLayoutValidationResult result, int depth)
        {
            if (depth > 8)
            {
                result.Errors.Add("布局嵌套过深，最大支持 8 层");
                return null;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                result.Errors.Add("布局节点必须是 JSON object");
                return null;
            }

            var type = (ReadString(element, "type") ?? "widget").Trim().ToLowerInvariant();
            // The key is read from "widgetKey" or else "key". An invalid key still returns a
            // placeholder container with an error logged, so a parent split is not discarded.
            if (type is "widget" or "container")
            {
                var widgetKey = ReadString(element, "widgetKey") ?? ReadString(element, "key");
                var container = CreateAiContainer(result, widgetKey, ReadString(element, "title"));
                // The config is set only when a tab was created, which an invalid key prevents.
                if (container.Tabs.Count > 0)
                {
                    container.Tabs[0].WidgetConfigJson = ReadString(element, "widgetConfigJson");
                }

                ApplyAiGroupSettingsIfPresent(element, container);
                return container;
            }

            if (type is "tabs" or "stack")
            {
                var container = DiyLayoutNode.CreateContainer(null, "面板");
                // Since && binds tighter than ||, this fails when none of tabs, widgets or
                // children exists, or when the one found is not an array. A missing property
                // leaves an Undefined element, which fails the array check.
                if (!element.TryGetProperty("tabs", out var tabs)
                    && !element.TryGetProperty("widgets", out tabs)
                    && !element.TryGetProperty("children", out tabs)
                    || tabs.ValueKind != JsonValueKind.Array)
                {
                    result.Errors.Add("tabs/stack 节点必须包含 tabs、widgets 或 children 数组");
                    return container;
                }

                foreach (var tabElement in tabs.EnumerateArray())
                {
                    // Each entry can be a bare widget key string or an object with its own title,
                    // group, canClose and config. Invalid entries are skipped with an error
                    // logged.
                    var widgetKey = tabElement.ValueKind == JsonValueKind.String
                        ? tabElement.GetString()
                        : ReadString(tabElement, "widgetKey") ?? ReadString(tabElement, "key");
                    var title = tabElement.ValueKind == JsonValueKind.Object
                        ? ReadString(tabElement, "title") ?? ResolveAiWidgetTitle(widgetKey!)
                        : ResolveAiWidgetTitle(widgetKey!);
                    if (!ValidateAiWidget(result, widgetKey))
                    {
                        continue;
                    }

                    var tabEntry = new DiyPanelTabEntry(widgetKey!, title);
                    ApplyAiTabGroupSettingsIfPresent(tabElement, tabEntry);
                    // Tabs are closable unless the JSON sets canClose to false.
                    tabEntry.CanClose = ReadBool(tabElement, "canClose", true);
                    tabEntry.WidgetConfigJson = ReadString(tabElement, "widgetConfigJson");
                    container.Tabs.Add(tabEntry);
                }

                // Clamped into the built tab list. For example, 3 with two valid tabs becomes 1,
                // and no tabs gives 0.
                container.ActiveTabIndex = Math.Clamp(
                    ReadInt(element, "activeTabIndex", 0),
                    0,
                    Math.Max(0, container.Tabs.Count - 1));
                // Container-level group settings are applied after the per-tab ones, so a group
                // named on the node overrides any group named on its tabs.
                ApplyAiGroupSettingsIfPresent(element, container);
                return container;
            }

            if (type is "split" or "dock")
            {
                if (type == "dock")
                {
                    return BuildDockAiNode(element, result, depth);
                }

                // Both children are required. If either child fails to build, the whole split is
                // dropped, and the child has already recorded its own error.
                if (!element.TryGetProperty("first", out var firstElement)
                    || !element.TryGetProperty("second", out var secondElement))
                {
                    result.Errors.Add("split 节点必须包含 first 和 second");
                    return null;
                }

                var first = BuildAiNode(firstElement, result, depth + 1);
                var second = BuildAiNode(secondElement, result, depth + 1);
                if (first == null || second == null)
                {
                    return null;
                }

                // The ratio is read from "ratio", then "splitRatio", then defaults to 0.5, and is
                // passed through ClampRatio with the shared result.
                var node = DiyLayoutNode.CreateSplitFromChildren(
                    ParseAiDirection(ReadString(element, "direction")),
                    first,
                    second,
                    ClampRatio(ReadDouble(element, "ratio", ReadDouble(element, "splitRatio", 0.5)), result));
                ApplyAiGroupSettingsIfPresent(element, node);
                return node;
            }

            result.Errors.Add("未知布局节点类型: " + type);
            return null;
        }
        /// <summary>
        /// The center is built first and then wrapped in the order left, right, top, bottom, so
        /// each later side wraps everything before it. Example: left and bottom give a vertical
        /// split of (horizontal split of left and center at 0.24) over bottom at 0.76. The bottom
        /// strip therefore spans the full width. A missing center fails the whole dock.
        /// </summary>
        private static DiyLayoutNode? BuildDockAiNode(JsonElement element, AiLayoutValidationResult result, int depth)
        {
            if (!element.TryGetProperty("center", out var centerElement))
            {
                result.Errors.Add("dock 节点必须包含 center");
                return null;
            }

            var root = BuildAiNode(centerElement, result, depth + 1);
            if (root == null)
            {
                return null;
            }

            root = DockChild(element, "left", DiyLayoutNode.SplitDirection.Horizontal, true, root, result, depth);
            root = DockChild(element, "right", DiyLayoutNode.SplitDirection.Horizontal, false, root, result, depth);
            root = DockChild(element, "top", DiyLayoutNode.SplitDirection.Vertical, true, root, result, depth);
            root = DockChild(element, "bottom", DiyLayoutNode.SplitDirection.Vertical, false, root, result, depth);
            // Group settings are applied to the finished tree, after every side has been wrapped
            // in.
            ApplyAiGroupSettingsIfPresent(element, root);
            return root;
        }

        /// <summary>
        /// A missing side, or a side that fails to build, returns root unchanged, so the dock still
        /// succeeds and any side error stays recorded.
        /// </summary>
        private static DiyLayoutNode DockChild(
            JsonElement element,
            string property,
            DiyLayoutNode.SplitDirection direction,
            bool before,
            DiyLayoutNode root,
            AiLayoutValidationResult result,
            int depth)
        {
            if (!element.TryGetProperty(property, out var childElement))
            {
                return root;
            }

            var child = BuildAiNode(childElement, result, depth + 1);
            if (child == null)
            {
                return root;
            }

            // The docked child always gets 24%. Left and top come first with ratio 0.24, while
            // right and bottom come second behind a 0.76 ratio.
            var ratio = property is "left" or "top" ? 0.24 : 0.76;
            return before
                ? DiyLayoutNode.CreateSplitFromChildren(direction, child, root, ratio)
                : DiyLayoutNode.CreateSplitFromChildren(direction, root, child, ratio);
        }

        /// <summary>
        /// An invalid key gives an empty placeholder with a generic title, and the error is already
        /// recorded. A blank title is replaced by the catalog title for the key.
        /// </summary>
        private static DiyLayoutNode CreateAiContainer(
            AiLayoutValidationResult result,
            string? widgetKey,
            string? title)
        {
            if (!ValidateAiWidget(result, widgetKey))
            {
                return DiyLayoutNode.CreateContainer(null, "面板");
            }

            return DiyLayoutNode.CreateContainer(
                widgetKey,
                string.IsNullOrWhiteSpace(title) ? ResolveAiWidgetTitle(widgetKey!) : title);
        }

        /// <summary>
        /// Nothing happens unless a group name is present under "groupName" or "group" and is still
        /// non-blank after normalisation. Security linking defaults to true and time linking to
        /// false, and the long property names win over the short ones. The settings are passed to
        /// every container under the node. Because children are built first, an outer group
        /// overrides inner groups.
        /// </summary>
        private static void ApplyAiGroupSettingsIfPresent(JsonElement element, DiyLayoutNode node)
        {
            var groupName = DiyGroupNameHelper.NormalizeUsualGroupName(
                ReadString(element, "groupName")
                ?? ReadString(element, "group"));
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return;
            }

            var groupType = ParseAiGroupType(ReadString(element, "groupType"));
            var isLinkSecurity = ReadBool(element, "isLinkSecurity", ReadBool(element, "linkSecurity", true));
            var isLinkTime = ReadBool(element, "isLinkTime", ReadBool(element, "linkTime", false));
            foreach (var container in node.EnumerateContainers())
            {
                container.ApplyGroupSettingsToAllTabs(groupName, groupType, isLinkSecurity, isLinkTime);
            }
        }

        /// <summary>
        /// Only object entries can carry group settings. Bare string tab entries keep the default
        /// settings from the DiyPanelTabEntry constructor.
        /// </summary>
        private static void ApplyAiTabGroupSettingsIfPresent(JsonElement element, DiyPanelTabEntry tab)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var groupName = DiyGroupNameHelper.NormalizeUsualGroupName(
                ReadString(element, "groupName")
                ?? ReadString(element, "group"));
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return;
            }

            tab.GroupName = groupName;
            tab.GroupType = ParseAiGroupType(ReadString(element, "groupType"));
            tab.IsLinkSecurity = ReadBool(element, "isLinkSecurity", ReadBool(element, "linkSecurity", true));
            tab.IsLinkTime = ReadBool(element, "isLinkTime", ReadBool(element, "linkTime", false));
        }

        /// <summary>
        /// A key must be non-blank and present as a key in AIWidgetCatalog.All. Otherwise an error
        /// is logged and false is returned.
        /// </summary>
        private static bool ValidateAiWidget(AiLayoutValidationResult result, string? widgetKey)
        {
            if (string.IsNullOrWhiteSpace(widgetKey))
            {
                result.Errors.Add("widgetKey 不能为空");
                return false;
            }

            if (!AIWidgetCatalog.All.ContainsKey(widgetKey))
            {
                result.Errors.Add("未知组件 widgetKey: " + widgetKey);
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty layout (zero tabs in total) is recorded as an error, not a warning. Each split
        /// outside 0.12–0.88 adds its own warning, a looser limit than the 0.16–0.84 used by the
        /// live diagnostics.
        /// </summary>
        private static void CollectAiLayoutWarnings(DiyLayoutNode? root, AiLayoutValidationResult result)
        {
            if (root == null)
            {
                return;
            }

            var containers = root.EnumerateContainers().ToList();
            if (containers.Sum(node => node.Tabs.Count) == 0)
            {
                result.Errors.Add("布局至少需要一个组件");
            }

            foreach (var split in EnumerateAiSplits(root))
            {
                if (split.SplitRatio < 0.12 || split.SplitRatio > 0.88)
                {
                    result.Warnings.Add("存在过窄区域，建议比例保持在 0.12 到 0.88 之间");
                }
            }

            // Groups by the exact WidgetKey string, which is case-sensitive by default. A warning
            // appears from the third use of a key onward.
            var widgetCounts = containers
                .SelectMany(node => node.Tabs)
                .GroupBy(tab => tab.WidgetKey);
            foreach (var group in widgetCounts.Where(group => group.Count() > 2))
            {
                result.Warnings.Add("组件 " + group.Key + " 重复较多，建议确认是否必要");
            }
        }

        /// <summary>
        /// Yields split nodes in pre-order: the parent, then its first subtree, then its second. A
        /// non-split node yields nothing, so containers are never returned, and recursion goes as
        /// deep as the tree.
        /// </summary>
        private static IEnumerable<DiyLayoutNode> EnumerateAiSplits(DiyLayoutNode node)
        {
            if (node.Type != DiyLayoutNode.NodeType.Split)
            {
                yield break;
            }

            yield return node;
            if (node.FirstChild != null)
            {
                foreach (var child in EnumerateAiSplits(node.FirstChild))
                {
                    yield return child;
                }
            }

            if (node.SecondChild != null)
            {
                foreach (var child in EnumerateAiSplits(node.SecondChild))
                {
                    yield return child;
                }
            }
        }
    }
}
