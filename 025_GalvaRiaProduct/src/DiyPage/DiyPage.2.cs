/*
 * Part of the page container that checks layouts: it measures the panels of a displayed tab to
 * produce size warnings, hints and suggested split-ratio edits, and it turns layout JSON into a
 * DiyLayoutNode tree. The JSON path starts at ValidateAiLayoutTemplateForCurrentPage, unwraps an
 * optional wrapper object and builds nodes recursively. Each problem goes into a shared
 * AiLayoutValidationResult instead of throwing, so one call can report many problems. The
 * constructors create every collection and controller, build either a tab strip or a single view
 * slot, then load the saved layout or fall back, and save again when the page leaves the visual
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Business.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Product.KeyboardElf;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 自由布局页面容器。
/// 负责 Tab 区域、布局树、panel 生命周期、保存恢复、panel 菜单等，
/// 不直接耦合具体业务 Widget 的业务逻辑。
/// </summary>
public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
{
    /// <summary>
    /// Returns an anonymous object with string warnings, trading-board hints and at most four
    /// suggested split-ratio edits for the tab's current on-screen layout.
    /// </summary>
    private object InspectDisplayedLayoutDiagnostics(DiyPageTabData tabData)
    {
        var warnings = new List<string>();
        var tradingBoardHints = new List<string>();
        var suggestedEdits = new List<object>();
        var containers = tabData.Root.EnumerateContainers().ToList();
        var surfaceWidth = tabData.RenderArea.Bounds.Width;
        var surfaceHeight = tabData.RenderArea.Bounds.Height;
        // Panel checks need real sizes, so they are skipped while the render area has no width or
        // height; the split-ratio check below still runs.
        if (surfaceWidth > 0 && surfaceHeight > 0)
        {
            foreach (var node in containers)
            {
                // Containers with no runtime panel state have no Border to measure, so they are
                // skipped.
                if (!_panelControls.TryGetValue(node, out var runtimeState))
                {
                    continue;
                }

                var title = node.Title;
                var width = runtimeState.Border.Bounds.Width;
                var height = runtimeState.Border.Bounds.Height;
                // A zero width or height means the panel has not been laid out and gives no
                // warning; otherwise below 280px wide or 180px tall is flagged.
                if (width > 0 && width < 280)
                {
                    warnings.Add($"{title} 宽度 {Math.Round(width)}px，可能偏窄");
                }

                if (height > 0 && height < 180)
                {
                    warnings.Add($"{title} 高度 {Math.Round(height)}px，可能偏矮");
                }

                // Trading widgets are held to a stricter 320px width, so a 300px order panel gets
                // both the generic narrow warning and this hint plus a resize suggestion.
                if (IsTradingWidget(node.WidgetKey) && width > 0 && width < 320)
                {
                    tradingBoardHints.Add($"{title} 属于交易/盘口组件，建议宽度不少于 320px");
                    TryAddResizeSuggestion(suggestedEdits, containers, node, 0.08, $"{title} 偏窄，建议扩大交易区域");
                }

                // Charts are flagged when either side is small; the larger 0.10 delta asks for
                // more room than the 0.08 used for trading panels.
                if (IsChartWidget(node.WidgetKey) && width > 0 && height > 0 && (width < 520 || height < 320))
                {
                    tradingBoardHints.Add($"{title} 属于图表组件，建议保留更大的连续区域");
                    TryAddResizeSuggestion(suggestedEdits, containers, node, 0.10, $"{title} 区域偏小，建议扩大图表区域");
                }
            }
        }

        foreach (var split in EnumerateAiSplits(tabData.Root))
        {
            // Uses the 0.16–0.84 band, which is narrower than the 0.12–0.88 band used for
            // templates, so displayed layouts are warned about sooner.
            if (split.SplitRatio < 0.16 || split.SplitRatio > 0.84)
            {
                warnings.Add($"存在 {Math.Round(split.SplitRatio * 100)}:{Math.Round((1 - split.SplitRatio) * 100)} 的极端分割比例");
                // Reset suggestions carry no panelId or index, unlike those from
                // TryAddResizeSuggestion.
                suggestedEdits.Add(new
                {
                    action = "set-split-ratio",
                    ratio = 0.5,
                    reason = "分割比例过于极端，建议先恢复为均衡比例"
                });
            }
        }

        // Text is de-duplicated because several panels or splits can produce the same line;
        // suggestions are cut to the first four in the order they were added, so per-panel resize
        // suggestions come before split resets.
        return new
        {
            warnings = warnings.Distinct().ToArray(),
            tradingBoardHints = tradingBoardHints.Distinct().ToArray(),
            suggestedEdits = suggestedEdits.Take(4).ToArray()
        };
    }

    /// <summary>
    /// Suggests a new ratio for the split that directly holds the node; nothing is added when the
    /// node is the root or its parent is not a split.
    /// </summary>
    private static void TryAddResizeSuggestion(
        List<object> suggestedEdits,
        List<DiyLayoutNode> containers,
        DiyLayoutNode node,
        double delta,
        string reason)
    {
        var parent = node.Parent;
        if (parent == null || parent.Type != DiyLayoutNode.NodeType.Split)
        {
            return;
        }

        // Moves the ratio toward the node's side: parent 0.50 with the node as first child and
        // delta 0.08 gives 0.58, as second child 0.42; 0.80 + 0.08 is clamped to 0.84.
        var ratio = ReferenceEquals(parent.FirstChild, node)
            ? Math.Clamp(parent.SplitRatio + delta, 0.16, 0.84)
            : Math.Clamp(parent.SplitRatio - delta, 0.16, 0.84);
        // The index is the node's position in the list of containers being diagnosed, sent next to
        // panelId to identify the panel.
        var index = containers.IndexOf(node);
        suggestedEdits.Add(new
        {
            action = "set-split-ratio",
            panelId = node.PanelId.ToString("D"),
            index,
            ratio = Math.Round(ratio, 2),
            reason
        });
    }

    /// <summary>
    /// Case-insensitive match against a fixed set of trading and order-query widget keys.
    /// </summary>
    private static bool IsTradingWidget(string widgetKey)
    {
        return string.Equals(widgetKey, "FuturesMainInvest", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "FuturesBidAskBoard", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "QryPositionInfo", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "QryOrderInfo", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "QryExecOrder", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "QryTradeInfo", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsChartWidget(string widgetKey)
    {
        return string.Equals(widgetKey, "ComboChart", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "CandleChart", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(widgetKey, "TrendChart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the structural parse, then the page-specific check, but only when a root was built;
    /// JSON errors alone leave root null and skip the host check.
    /// </summary>
    private AiLayoutValidationResult ValidateAiLayoutTemplateForCurrentPage(string templateJson, out DiyLayoutNode root, out string title)
    {
        var result = ValidateAiLayoutTemplateCore(templateJson, out root, out title);
        if (root != null)
        {
            ApplyAiPagePolicyForValidation(root, result);
        }

        return result;
    }

    /// <summary>
    /// Never throws: an empty input or a parse failure becomes an error entry, and root and title
    /// stay null unless building succeeds.
    /// </summary>
    private static AiLayoutValidationResult ValidateAiLayoutTemplateCore(string templateJson, out DiyLayoutNode root, out string title)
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
            using var document = GalvaRia.Util.JsonHelper.ParseDocument(templateJson);
            var element = document.RootElement;
            // A top-level object may be a wrapper; its title or name is read first, so a bare node
            // object with its own title also supplies the page title.
            if (element.ValueKind == JsonValueKind.Object)
            {
                title = ReadString(element, "title") ?? ReadString(element, "name");
                // The child node is looked up under template, then layout, then root, and the
                // first one found wins; without any of them the object itself is parsed as a node.
                if (element.TryGetProperty("template", out var templateElement))
                {
                    element = templateElement;
                }
                else if (element.TryGetProperty("layout", out var layoutElement))
                {
                    element = layoutElement;
                }
                else if (element.TryGetProperty("root", out var rootElement))
                {
                    element = rootElement;
                }
            }

            // BuildAiNode may return null after recording errors; CollectAiLayoutWarnings returns
            // early on a null root.
            root = BuildAiNode(element, result, 0);
            CollectAiLayoutWarnings(root, result);
        }
        catch (Exception ex)
        {
            // Catches any exception from parsing or building and keeps the message as an error, so
            // callers only read result.Errors.
            result.Errors.Add("布局 JSON 解析失败: " + ex.Message);
        }

        return result;
    }

    private void ApplyAiPagePolicyForValidation(DiyLayoutNode root, AiLayoutValidationResult result)
    {
        // Pages without a host validator accept any structurally valid template.
        if (_options.ValidateLoadedLayout == null)
        {
            return;
        }

        // This mutates the candidate tree: default group settings and the page policy are applied
        // before the host check, so the returned root already carries them.
        root.ApplyDefaultGroupSettingsToUngroupedContainers();
        ApplyPagePolicy(root);
        if (!_options.ValidateLoadedLayout(root))
        {
            result.Errors.Add("布局模板不符合当前页面的固定结构，必须保留宿主要求的核心面板");
        }
    }

    /// <summary>
    /// Recursively builds one node; returns null for hard errors that the caller must propagate,
    /// and records every problem in result.
    /// </summary>
    private static DiyLayoutNode BuildAiNode(JsonElement element, AiLayoutValidationResult result, int depth)
    {
        // The root is depth 0, and split and dock children get depth + 1, so a node at depth 9 is
        // rejected.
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

        // A node without a type is treated as a single widget.
        var type = (ReadString(element, "type") ?? "widget").Trim().ToLowerInvariant();
        switch (type)
        {
            case "widget":
            case "container":
                {
                    var widgetKey = ReadString(element, "widgetKey") ?? ReadString(element, "key");
                    var node = CreateAiContainer(result, widgetKey, ReadString(element, "title"));
                    // The guard covers a container created with no tabs; widgetConfigJson is
                    // attached only to the first tab.
                    if (node.Tabs.Count > 0)
                    {
                        node.Tabs[0].WidgetConfigJson = ReadString(element, "widgetConfigJson");
                    }

                    ApplyAiGroupSettingsIfPresent(element, node);
                    return node;
                }
            case "tabs":
            case "stack":
                {
                    // A tab stack starts as an empty container and gets one tab per valid entry
                    // below.
                    var node = DiyLayoutNode.CreateContainer(null, "面板");
                    // && binds tighter than ||, so this fails when none of tabs, widgets or
                    // children exists, or when the property found is not an array.
                    if (!element.TryGetProperty("tabs", out var tabsElement) &&
                        !element.TryGetProperty("widgets", out tabsElement) &&
                        !element.TryGetProperty("children", out tabsElement) || tabsElement.ValueKind != JsonValueKind.Array)
                    {
                        result.Errors.Add("tabs/stack 节点必须包含 tabs、widgets 或 children 数组");
                        // Returns the empty container instead of null so an enclosing split can
                        // still be built; the error entry keeps the result invalid.
                        return node;
                    }

                    foreach (var tabElement in tabsElement.EnumerateArray())
                    {
                        // An entry may be a bare widget key string or an object with widgetKey or
                        // key; string entries take their title from the catalog.
                        var widgetKey = tabElement.ValueKind == JsonValueKind.String
                            ? tabElement.GetString()
                            : ReadString(tabElement, "widgetKey") ?? ReadString(tabElement, "key");
                        var title = tabElement.ValueKind == JsonValueKind.Object
                            ? ReadString(tabElement, "title") ?? ResolveAiWidgetTitle(widgetKey)
                            : ResolveAiWidgetTitle(widgetKey);
                        // An invalid entry is skipped with its error recorded, and the remaining
                        // tabs are still added.
                        if (!ValidateAiWidget(result, widgetKey))
                        {
                            continue;
                        }

                        var tab = new DiyPanelTabEntry(widgetKey, title);
                        ApplyAiTabGroupSettingsIfPresent(tabElement, tab);
                        // ReadBool returns the default for non-object entries, so string entries
                        // can always be closed.
                        tab.CanClose = ReadBool(tabElement, "canClose", true);
                        tab.WidgetConfigJson = ReadString(tabElement, "widgetConfigJson");
                        node.Tabs.Add(tab);
                    }

                    // Keeps the active index inside the tabs that survived: 5 with three tabs
                    // gives 2, a negative value gives 0, and an empty stack gives 0.
                    node.ActiveTabIndex = Math.Clamp(ReadInt(element, "activeTabIndex", 0), 0, Math.Max(0, node.Tabs.Count - 1));
                    ApplyAiGroupSettingsIfPresent(element, node);
                    return node;
                }
            case "split":
            case "dock":
                {
                    if (type == "dock")
                    {
                        return BuildDockAiNode(element, result, depth);
                    }

                    // Both branches are required; a split with one side is a hard error and
                    // returns null.
                    if (!element.TryGetProperty("first", out var firstElement) || !element.TryGetProperty("second", out var secondElement))
                    {
                        result.Errors.Add("split 节点必须包含 first 和 second");
                        return null;
                    }

                    // Both sides are built before the null check so errors from both subtrees are
                    // reported in one pass.
                    var first = BuildAiNode(firstElement, result, depth + 1);
                    var second = BuildAiNode(secondElement, result, depth + 1);
                    if (first == null || second == null)
                    {
                        return null;
                    }

                    // The ratio comes from ratio, then splitRatio, then 0.5, and is always clamped
                    // to 0.05–0.95; a missing or unknown direction means Horizontal.
                    var split = DiyLayoutNode.CreateSplitFromChildren(
                        ParseAiDirection(ReadString(element, "direction")),
                        first,
                        second,
                        ClampRatio(ReadDouble(element, "ratio", ReadDouble(element, "splitRatio", 0.5)), result));
                    // Group settings on a split are applied to every container under it.
                    ApplyAiGroupSettingsIfPresent(element, split);
                    return split;
                }
            default:
                result.Errors.Add("未知布局节点类型: " + type);
                return null;
        }
    }

    /// <summary>
    /// Builds the center, then wraps it in one split per side that is present.
    /// </summary>
    private static DiyLayoutNode BuildDockAiNode(JsonElement element, AiLayoutValidationResult result, int depth)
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

        // The order matters: left and right wrap the center first, then top and bottom wrap that
        // result, so top and bottom span the full width.
        root = DockChild(element, "left", DiyLayoutNode.SplitDirection.Horizontal, true, root, result, depth);
        root = DockChild(element, "right", DiyLayoutNode.SplitDirection.Horizontal, false, root, result, depth);
        root = DockChild(element, "top", DiyLayoutNode.SplitDirection.Vertical, true, root, result, depth);
        root = DockChild(element, "bottom", DiyLayoutNode.SplitDirection.Vertical, false, root, result, depth);
        ApplyAiGroupSettingsIfPresent(element, root);
        return root;
    }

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

        // An invalid side panel is dropped and the current tree is kept, while its errors stay
        // recorded.
        var child = BuildAiNode(childElement, result, depth + 1);
        if (child == null)
        {
            return root;
        }

        // The side always gets about 24%: left or top is the first child at 0.24, right or bottom
        // is second with the existing tree keeping 0.76.
        var defaultRatio = property is "left" or "top" ? 0.24 : 0.76;
        if (!before)
        {
            // For a center C with only right R this gives Horizontal(C, R, 0.76).
            return DiyLayoutNode.CreateSplitFromChildren(direction, root, child, defaultRatio);
        }

        return DiyLayoutNode.CreateSplitFromChildren(direction, child, root, defaultRatio);
    }

    /// <summary>
    /// An invalid widget key yields an empty placeholder container; the error is already in result,
    /// so the template still fails validation.
    /// </summary>
    private static DiyLayoutNode CreateAiContainer(AiLayoutValidationResult result, string widgetKey, string title)
    {
        if (!ValidateAiWidget(result, widgetKey))
        {
            return DiyLayoutNode.CreateContainer(null, "面板");
        }

        return DiyLayoutNode.CreateContainer(widgetKey, string.IsNullOrWhiteSpace(title) ? ResolveAiWidgetTitle(widgetKey) : title);
    }

    /// <summary>
    /// Applies only when a non-blank group name is given under groupName or group; runs after the
    /// node's subtree is built and walks every container in it.
    /// </summary>
    private static void ApplyAiGroupSettingsIfPresent(JsonElement element, DiyLayoutNode node)
    {
        var groupName = DiyGroupNameHelper.NormalizeUsualGroupName(ReadString(element, "groupName") ?? ReadString(element, "group"));
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return;
        }

        var groupType = ParseAiGroupType(ReadString(element, "groupType"));
        // Each link flag prefers the long name and falls back to the short one; linking security
        // defaults to on and linking time to off.
        var isLinkSecurity = ReadBool(element, "isLinkSecurity", ReadBool(element, "linkSecurity", true));
        var isLinkTime = ReadBool(element, "isLinkTime", ReadBool(element, "linkTime", false));
        foreach (var container in node.EnumerateContainers())
        {
            container.ApplyGroupSettingsToAllTabs(groupName, groupType, isLinkSecurity, isLinkTime);
        }
    }

    /// <summary>
    /// Per-tab version of the group settings, used for object entries in a tab stack; string
    /// entries have no settings to read.
    /// </summary>
    private static void ApplyAiTabGroupSettingsIfPresent(JsonElement element, DiyPanelTabEntry tab)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var groupName = DiyGroupNameHelper.NormalizeUsualGroupName(ReadString(element, "groupName") ?? ReadString(element, "group"));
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
    /// A widget key must be non-blank and present in AIWidgetCatalog.All; each failure adds its own
    /// error message.
    /// </summary>
    private static bool ValidateAiWidget(AiLayoutValidationResult result, string widgetKey)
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

    private static void CollectAiLayoutWarnings(DiyLayoutNode root, AiLayoutValidationResult result)
    {
        if (root == null)
        {
            return;
        }

        var containers = root.EnumerateContainers().ToList();
        // Zero tabs across all containers is an error, not a warning, so a layout of only empty
        // placeholders is rejected.
        if (containers.Sum(node => node.Tabs.Count) == 0)
        {
            result.Errors.Add("布局至少需要一个组件");
        }

        foreach (var split in EnumerateAiSplits(root))
        {
            // The same message is added once for each split outside 0.12–0.88.
            if (split.SplitRatio < 0.12 || split.SplitRatio > 0.88)
            {
                result.Warnings.Add("存在过窄区域，建议比例保持在 0.12 到 0.88 之间");
            }
        }

        // Warns only when a widget key appears in more than two tabs, so a widget used twice is
        // accepted silently.
        foreach (var duplicate in containers.SelectMany(node => node.Tabs).GroupBy(tab => tab.WidgetKey).Where(group => group.Count() > 2))
        {
            result.Warnings.Add("组件 " + duplicate.Key + " 重复较多，建议确认是否必要");
        }
    }

    /// <summary>
    /// Pre-order walk yielding split nodes only; recursion stops at any non-split node, so a
    /// container root yields nothing.
    /// </summary>
    private static IEnumerable<DiyLayoutNode> EnumerateAiSplits(DiyLayoutNode node)
    {
        if (node.Type == DiyLayoutNode.NodeType.Split)
        {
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

    /// <summary>
    /// Joins non-blank tab titles with " + "; a tree with no titled tabs is summarized as the
    /// empty-layout text.
    /// </summary>
    private static string BuildAiLayoutSummary(DiyLayoutNode root)
    {
        var titles = root.EnumerateContainers()
            .SelectMany(node => node.Tabs)
            .Select(tab => tab.Title)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .ToList();
        return titles.Count == 0 ? "空布局" : string.Join(" + ", titles);
    }

    /// <summary>
    /// Prefers the catalog title, then falls back to the raw key, then to the generic panel title
    /// when the key is null.
    /// </summary>
    private static string ResolveAiWidgetTitle(string widgetKey)
    {
        return !string.IsNullOrWhiteSpace(widgetKey) && AIWidgetCatalog.All.TryGetValue(widgetKey, out var title)
            ? title
            : widgetKey ?? "面板";
    }

    /// <summary>
    /// Only vertical, v or the Chinese word for top-to-bottom give Vertical; anything else,
    /// including null, gives Horizontal.
    /// </summary>
    private static DiyLayoutNode.SplitDirection ParseAiDirection(string value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "vertical" or "v" or "上下"
            ? DiyLayoutNode.SplitDirection.Vertical
            : DiyLayoutNode.SplitDirection.Horizontal;
    }

    /// <summary>
    /// Aliases for the inner group are matched first; any other name is parsed case-insensitively
    /// as an enum name and must be a defined value.
    /// </summary>
    private static WidgetGroupType ParseAiGroupType(string value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Other group type names, such as the "Group" the layout export writes, are read back;
        // anything unrecognized, including null, gives DefaultType.
        return normalized is "innergroup" or "inner" or "内部" or "内部分组"
            ? WidgetGroupType.InnerGroup
            : Enum.TryParse<WidgetGroupType>(normalized, true, out var groupType) && Enum.IsDefined(groupType)
                ? groupType
                : WidgetGroupType.DefaultType;
    }

    /// <summary>
    /// Out-of-range ratios are warned about and clamped rather than rejected: 0.02 becomes 0.05 and
    /// 0.99 becomes 0.95.
    /// </summary>
    private static double ClampRatio(double ratio, AiLayoutValidationResult result)
    {
        if (ratio < 0.05 || ratio > 0.95)
        {
            result.Warnings.Add("split ratio 已被限制到 0.05 到 0.95 之间");
        }

        return Math.Clamp(ratio, 0.05, 0.95);
    }

    private static string ReadString(JsonElement element, string name)
    {
        return element.ReadString(name);
    }

    /// <summary>
    /// These readers return the default for non-object elements, missing properties or values of
    /// the wrong JSON kind.
    /// </summary>
    private static int ReadInt(JsonElement element, string name, int defaultValue)
    {
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var value) && value.TryGetInt32(out var result)
            ? result
            : defaultValue;
    }

    private static double ReadDouble(JsonElement element, string name, double defaultValue)
    {
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var value) && value.TryGetDouble(out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Only JSON true or false count; a string such as "true" falls back to the default.
    /// </summary>
    private static bool ReadBool(JsonElement element, string name, bool defaultValue)
    {
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var value) &&
            (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                ? value.GetBoolean()
                : defaultValue;
    }

    internal bool IsCustomPage => _isDiyPage;

    internal event EventHandler ResetCapabilityChanged;

    internal event Action<Security> SecuritySelectionChanged;

    public event EventHandler BlankTemplateApplied;

    /// <summary>
    /// Chooses custom-page or contract-page options for the storage key and delegates to the
    /// options constructor.
    /// </summary>
    public DiyPage(string storageKey = "default", DiyLayoutNode initialLayout = null, bool isDiyPage = true)
        : this(isDiyPage ? DiyPageOptions.CreateCustomPage(storageKey) : DiyPageOptions.CreateContractPage(storageKey), initialLayout)
    {
    }

    /// <summary>
    /// Every collection is created before anything else so later setup and layout loading can use
    /// them.
    /// </summary>
    public DiyPage(DiyPageOptions options, DiyLayoutNode initialLayout = null)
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
        _aiUndoStack = new Stack<IReadOnlyList<DiyLayoutPersistenceTab>>();

        ThemeMetricAutoBinder.EnableFor(this);
        // A null options argument throws here, before any controller is created.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _panelLinkageController = CreatePanelLinkageController();
        // The page subscribes to selection changes from the linkage controller before that
        // controller is handed to the search controller and header.
        _panelLinkageController.SecuritySelectionChanged += OnPanelLinkageSecuritySelectionChanged;
        _panelSecuritySearchController = CreatePanelSecuritySearchController(_panelLinkageController);
        _storageKey = _options.StorageKey;
        _initialLayout = initialLayout;
        _isDiyPage = _options.IsCustomPage;
        _pagePolicy = new DiyPagePolicy();
        _panelMenuBuilder = new DiyPanelMenuBuilder();
        _layoutCommands = new DiyLayoutCommandService();
        _layoutPersistence = new DiyLayoutPersistenceService(_storageKey);
        _templateService = new DiyPageTemplateService();
        _templateService.UserTemplateRenamed += HandleUserTemplateRenamed;
        _templateService.UserTemplateDeleted += HandleUserTemplateDeleted;
        // On custom pages without a host rule, a panel shows the search button when its header
        // would show a runtime quote, creating the widget if needed.
        if (_options.IsCustomPage && _options.ShouldShowSecuritySearchButton == null)
        {
            _options.ShouldShowSecuritySearchButton = node => ShouldDisplayRuntimeQuoteInHeader(node, ResolveOrCreateWidget(node));
        }

        _panelHeaderController = new PanelHeaderController(
            _options,
            _panelSecuritySearchController,
            ResolveOrCreateWidget,
            _panelLinkageController.ResolveCapabilities);

        _tabControl = new FxTabControl();
        _tabControl.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfacePrimary"));
        // Page tabs are laid out in one horizontal row with no spacing.
        _tabControl.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0
        });

        // The maximize overlay starts hidden; its ZIndex of 100 is lowered to 2 on custom pages.
        _maximizeOverlay = new FxGrid
        {
            ZIndex = 100,
            IsVisible = false
        };
        _maximizeOverlay.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));
        ShellTransparentBorderResources.ApplyTo(this);

        // Custom pages get a tab strip, an add-tab button and the overlay in one grid; other pages
        // show a single layout slot under the same overlay.
        if (_isDiyPage)
        {
            _tabControl.SelectionChanged += HandleTabControlSelectionChanged;
            _tabControl.SizeChanged += (_, _) => RefreshPageTabStripLayout();
            Grid rootGrid = new FxGrid();
            rootGrid.Children.Add(_tabControl);
            _addTabButtonHost = CreateAddTabButtonHost();
            rootGrid.Children.Add(_addTabButtonHost);
            _maximizeOverlay.ZIndex = 2;
            rootGrid.Children.Add(_maximizeOverlay);
            Content = rootGrid;
        }
        else
        {
            _singleViewSlot = new FxBorder();
            var singleViewGrid = new FxGrid();
            singleViewGrid.Children.Add(_singleViewSlot);
            singleViewGrid.Children.Add(_maximizeOverlay);
            Content = singleViewGrid;
        }

        // When no saved layout loads, custom pages open a template selector tab and other pages
        // open the initial layout, which may be null.
        if (!LoadLayout())
        {
            if (_isDiyPage)
            {
                AddTemplateSelectorTab(true);
            }
            else
            {
                AddTab(_initialLayout);
            }
        }

        // The layout is saved each time the page leaves the visual tree.
        DetachedFromVisualTree += (_, _) => SaveLayout();
    }

    private static PanelLinkageController CreatePanelLinkageController()
    {
        return new PanelLinkageController(new LinkageCapabilityResolver(), new LinkageBindingAdapter(), new LinkageStateCache());
    }

    /// <summary>
    /// The search controller comes from a factory registered in the service locator, wired to apply
    /// keyboard-elf selections through the linkage controller.
    /// </summary>
    private static IPanelSecuritySearchController CreatePanelSecuritySearchController(PanelLinkageController panelLinkageController)
    {
        return ServiceLocator.GetService<IPanelSecuritySearchControllerFactory>()
            .Create(new KeyboardElfApplyService(panelLinkageController));
    }

    /// <summary>
    /// Keys flagged for transparent borders return a transparent brush; otherwise the application
    /// resource is used, or null when missing or not a brush.
    /// </summary>
    private IBrush GetThemeBrush(string resourceKey)
    {
        if (ShellTransparentBorderResources.ShouldUseTransparentBrush(resourceKey))
        {
            return Brushes.Transparent;
        }

        return Application.Current?.FindResource(resourceKey) as IBrush;
    }
}
