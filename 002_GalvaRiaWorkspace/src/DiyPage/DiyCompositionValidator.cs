/*
 * Validates a composition document and turns it into a DiyLayoutNode tree, and provides the
 * per-session services that publish and serve HTML for its panels. TryBuild checks the
 * document-level fields first. TryBuildNode then walks the node tree depth-first, sharing one
 * BuildContext that counts nodes and depth and collects panel IDs, components, linkage groups and
 * automation bindings, so limits and uniqueness hold across the whole tree. Web-component leaves
 * are checked by rendering them through DiyWebComponentRegistry, whose output must pass
 * DiyWebComponentMarkup. WorkspaceCompositionServices wraps an HTML store and a lazily created
 * asset server behind one lock; after Dispose, its methods either throw or return null.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvaRia.Business.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Util;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// DIY 组合文档验证器。
/// </summary>
internal static class DiyCompositionValidator
{
    /// <summary>
    /// Only a Schema equal to this text under ordinal, case-sensitive comparison is accepted; the
    /// same text is echoed into the summary JSON.
    /// </summary>
    internal const string Schema = "galvaria.composition.v1";
    /// <summary>
    /// Counts every node built, splits and stacks included. The count is raised before the check,
    /// so the 33rd node fails.
    /// </summary>
    internal const int MaximumNodeCount = 32;
    /// <summary>
    /// The root is depth 1, so leaves may sit at depth 6 at most, and a node at depth 7 fails.
    /// </summary>
    internal const int MaximumDepth = 6;
    /// <summary>
    /// A split ratio must equal one of these within 1e-9; for example 0.5 passes and 0.55 fails.
    /// </summary>
    private static readonly double[] AllowedRatios = [0.3, 0.5, 0.7];

    /// <summary>
    /// Returns true with a built root and summary JSON, or false with a user-facing message. Checks
    /// run in a fixed order, so the first failing rule decides the message. Root can already be set
    /// when a later document-level check, such as ResponsiveLayout, fails.
    /// </summary>
    internal static bool TryBuild(
        WorkspaceCompositionDocument document,
        DiyWebComponentRegistry webComponents,
        out DiyLayoutNode? root,
        out string summaryJson,
        out string failure)
    {
        root = null;
        summaryJson = string.Empty;
        failure = string.Empty;
        if (!string.Equals(document.Schema, Schema, StringComparison.Ordinal))
        {
            failure = "组合页面 schema 不受支持。";
            return false;
        }
        // The document ID is only checked, not kept: after trimming it must be 1 to 128 characters
        // of letters, digits and - _ . :.
        if (!TryNormalizeIdentifier(document.DocumentId, 128, out _))
        {
            failure = "组合文档标识无效。";
            return false;
        }
        if (document.Revision < 1)
        {
            failure = "组合文档 revision 必须从 1 开始。";
            return false;
        }
        // Null counts as empty. Length is counted in UTF-16 units after trimming, so ten
        // characters pass and eleven fail.
        var pageName = document.PageName?.Trim() ?? string.Empty;
        if (pageName.Length == 0 || pageName.Length > 10 || ContainsControlCharacter(pageName))
        {
            failure = "组合页面名称无效或超过 10 个字符。";
            return false;
        }
        if (document.Root is null)
        {
            failure = "组合页面缺少根节点。";
            return false;
        }
        // A single context serves the whole recursive walk, so node limits and duplicate checks
        // span the entire tree.
        var context = new BuildContext(webComponents);
        if (!TryBuildNode(document.Root, 1, context, out root, out failure) || root is null)
        {
            return false;
        }
        // This check runs only after the tree is built, so any node error is reported ahead of it.
        if (!string.IsNullOrWhiteSpace(document.ResponsiveLayout))
        {
            failure = "当前终端组合页不支持门户响应式布局扩展。";
            return false;
        }
        // A whitespace-only template name counts as absent, and the template rules below are then
        // skipped.
        var templateName = string.IsNullOrWhiteSpace(document.TemplateName)
            ? null
            : document.TemplateName.Trim();
        if (templateName is not null)
        {
            if (templateName.Length > 10 || ContainsControlCharacter(templateName))
            {
                failure = "组合页面模板名称无效或超过 10 个字符。";
                return false;
            }
            // A template must be one page-named HTML leaf with exactly one automation binding at
            // the root. A root split, a second HTML leaf or any component or web-component leaf
            // changes one of these counters or types, and the template is rejected.
            if (!string.Equals(templateName, pageName, StringComparison.Ordinal)
                || context.Components.Count != 0
                || context.HtmlNodeCount != 1
                || context.WebComponentNodeCount != 0
                || context.AutomationBindings.Count != 1
                || root.Type != DiyLayoutNode.NodeType.Container
                || root.Tabs.Count != 1
                || root.Tabs[0].ContentKind != DiyPanelContentKind.Html)
            {
                failure = "自动保存模板只允许页面同名的单 HTML 自动化简报，不能包含业务组件或分割节点。";
                return false;
            }
        }
        // The assets block is fixed text, and only the page fields and the collected context vary.
        // Components come from a list, so a widget used in two leaves appears twice. Linkage
        // groups are sorted ordinally so the output order is stable.
        summaryJson = JsonHelper.SerializeObjectByModel(new
        {
            schema = Schema,
            pageName,
            templateName,
            revision = document.Revision,
            nodeCount = context.NodeCount,
            maximumDepth = context.MaximumObservedDepth,
            components = context.Components
                .Select(item => new { key = item.WidgetKey, name = item.DisplayName })
                .ToArray(),
            assets = new
            {
                offlineOnly = true,
                maximumBundleBytes = 5 * 1024 * 1024,
                network = "none",
                allowsExternalNetwork = false,
                allowsRemoteScripts = false
            },
            linkageGroups = context.LinkageGroups.OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            automationBindings = context.AutomationBindings.ToArray(),
            hasAutomation = context.AutomationBindings.Count > 0,
            publishesResponsiveLayout = true
        });
        return true;
    }

    /// <summary>
    /// Builds one node at the given depth and recurses for splits and stacks. Every call, including
    /// one that fails later, counts against the node limit and updates the observed depth.
    /// </summary>
    private static bool TryBuildNode(
        WorkspaceCompositionNode source,
        int depth,
        BuildContext context,
        out DiyLayoutNode? node,
        out string failure)
    {
        node = null;
        failure = string.Empty;
        context.NodeCount++;
        context.MaximumObservedDepth = Math.Max(context.MaximumObservedDepth, depth);
        if (context.NodeCount > MaximumNodeCount)
        {
            failure = $"组合页面最多允许 {MaximumNodeCount} 个节点。";
            return false;
        }
        if (depth > MaximumDepth)
        {
            failure = $"组合页面最多允许 {MaximumDepth} 层嵌套。";
            return false;
        }
        // Kind is trimmed and lowercased, so " Split " and "split" match. A null kind becomes
        // empty and reaches the unknown-kind failure unless an earlier leaf check fails first.
        var kind = (source.Kind ?? string.Empty).Trim().ToLowerInvariant();
        if (kind == "split")
        {
            // A split must carry first, second and ratio and none of the leaf or stack fields.
            // Direction is validated separately below.
            if (source.First is null || source.Second is null ||
                source.Ratio is null || source.Children is not null ||
                source.PanelId is not null || source.Title is not null ||
                source.ComponentKey is not null || source.ComponentConfigJson is not null ||
                source.HtmlContentHash is not null || source.ContentRevision != 0 ||
                source.WebComponentKey is not null || source.WebComponentPropsJson is not null ||
                source.LinkageGroup is not null || source.AutomationBindingId is not null ||
                source.CanRegenerate || source.ResetContent ||
                source.ResponsiveOrder is not null || source.MinimumHeight is not null)
            {
                failure = "split 节点必须且只能包含 direction、ratio、first、second。";
                return false;
            }
            if (!TryParseDirection(source.Direction, out var direction))
            {
                failure = "split.direction 只允许 horizontal 或 vertical。";
                return false;
            }
            var ratio = source.Ratio ?? 0.5;
            if (!AllowedRatios.Any(allowed => Math.Abs(allowed - ratio) < 0.000000001))
            {
                failure = "split.ratio 只允许 0.3、0.5 或 0.7。";
                return false;
            }
            // First is built completely before second, so node counting and panel-ID registration
            // follow document order depth-first. A failure inside first stops the walk before
            // second is visited.
            if (!TryBuildNode(source.First, depth + 1, context, out var primary, out failure) ||
                !TryBuildNode(source.Second, depth + 1, context, out var secondary, out failure) ||
                primary is null || secondary is null)
            {
                return false;
            }
            node = DiyLayoutNode.CreateSplitFromChildren(direction, primary, secondary, ratio);
            return true;
        }
        if (kind == "stack")
        {
            // A stack needs 1 to 8 children and may not carry split or leaf fields of its own.
            if (source.Children is null || source.Children.Count is < 1 or > 8 ||
                source.First is not null || source.Second is not null ||
                source.Ratio is not null || source.Direction is not null ||
                source.PanelId is not null || source.Title is not null ||
                source.ComponentKey is not null || source.ComponentConfigJson is not null ||
                source.HtmlContentHash is not null || source.ContentRevision != 0 ||
                source.WebComponentKey is not null || source.WebComponentPropsJson is not null ||
                source.LinkageGroup is not null || source.AutomationBindingId is not null ||
                source.CanRegenerate || source.ResetContent ||
                source.ResponsiveOrder is not null || source.MinimumHeight is not null)
            {
                failure = "stack 节点必须且只能包含 1-8 个内容叶子。";
                return false;
            }
            DiyLayoutNode? stack = null;
            foreach (var childSource in source.Children)
            {
                var childKind = (childSource.Kind ?? string.Empty).Trim().ToLowerInvariant();
                // Nested splits or stacks are rejected by kind before TryBuildNode runs, so they
                // are never counted. A child that builds but is not a single-tab container is
                // rejected as well.
                if (childKind is "split" or "stack" ||
                    !TryBuildNode(childSource, depth + 1, context, out var child, out failure) ||
                    child is null ||
                    child.Type != DiyLayoutNode.NodeType.Container ||
                    child.Tabs.Count != 1)
                {
                    // Keeps the child's own failure when it set one; otherwise the generic stack
                    // message is used.
                    failure = string.IsNullOrWhiteSpace(failure)
                        ? "stack 的子项只能是单个内容叶子。"
                        : failure;
                    return false;
                }
                // The first child's container becomes the stack, and later children contribute
                // only their tab. For example, three leaves give one container with three tabs and
                // the first leaf's PanelId. The other PanelIds stay registered as used.
                if (stack is null)
                {
                    stack = child;
                }
                else
                {
                    stack.Tabs.Add(child.Tabs[0]);
                }
            }
            node = stack;
            return node is not null;
        }
        // Everything that reaches this point is handled as a leaf, including unknown kinds. Those
        // are rejected only at the switch below, after the shared leaf checks.
        if (source.First is not null || source.Second is not null ||
            source.Ratio is not null || source.Direction is not null || source.Children is not null)
        {
            failure = "内容叶子不能携带 split 或 stack 字段。";
            return false;
        }
        // The ID must be a non-empty GUID that has not appeared earlier anywhere in the tree.
        if (!TryCreatePanelId(source.PanelId, context.PanelIds, out var panelId))
        {
            failure = "组合页面包含无效或重复的 PanelId。";
            return false;
        }
        // A missing or blank title falls back to a default. The 40-character limit applies to the
        // trimmed value.
        var title = string.IsNullOrWhiteSpace(source.Title) ? "面板" : source.Title.Trim();
        if (title.Length > 40 || ContainsControlCharacter(title))
        {
            failure = "组合节点标题无效。";
            return false;
        }
        if (source.ResponsiveOrder is not null || source.MinimumHeight is not null)
        {
            failure = "当前原生工作区不支持经典门户的响应式布局字段。";
            return false;
        }
        // Automation rules run before the kind-specific field check. For example, an unknown kind
        // with a binding ID fails with the HTML-only automation message rather than the kind
        // message.
        if (!TryValidateAutomationInvariant(source, kind, context, out failure))
        {
            return false;
        }
        if (!TryValidateKindSpecificFields(source, kind, out failure))
        {
            return false;
        }
        var groupName = source.LinkageGroup?.Trim() ?? string.Empty;
        // Only a single digit from 1 to 9, after trimming, is a valid group: "0" and "10" fail,
        // and blank means no group.
        if (groupName.Length > 0 && groupName is not ("1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9"))
        {
            failure = "联动分组只允许 1-9。";
            return false;
        }
        DiyPanelTabEntry tab;
        switch (kind)
        {
            case "panel":
            case "component":
                if (!TryBuildComponentTab(source, title, context, out tab, out failure))
                {
                    return false;
                }
                break;
            case "html":
                // Revision 0 is a loading state and is allowed only with no hash, a binding ID and
                // CanRegenerate. For example, revision 0 with a hash fails here, and revision 2
                // needs a hash that passes the store's SHA-256 check.
                var isAutomationPlaceholder = source.ContentRevision == 0
                    && string.IsNullOrWhiteSpace(source.HtmlContentHash)
                    && !string.IsNullOrWhiteSpace(source.AutomationBindingId)
                    && source.CanRegenerate;
                if (source.ContentRevision == 0 && !isAutomationPlaceholder)
                {
                    failure = "revision 0 只允许无哈希、已绑定且可重新生成的自动化加载态。";
                    return false;
                }
                if (source.ContentRevision > 0 &&
                    !DiyCompositionHtmlStore.IsValidSha256(source.HtmlContentHash))
                {
                    failure = "已发布 HTML 节点必须引用有效的 SHA-256 内容哈希。";
                    return false;
                }
                tab = new DiyPanelTabEntry(string.Empty, title)
                {
                    ContentKind = DiyPanelContentKind.Html,
                    HtmlContentHash = source.HtmlContentHash,
                    ContentRevision = source.ContentRevision
                };
                context.HtmlNodeCount++;
                break;
            case "web-component":
                // The registry renders the component only to validate the key and props; the
                // generated HTML is discarded, and the tab keeps the key and raw props. A null
                // registry makes every web-component leaf fail.
                if (context.WebComponents is null ||
                    !context.WebComponents.TryBuild(
                        source.WebComponentKey,
                        source.WebComponentPropsJson,
                        out _,
                        out failure))
                {
                    return false;
                }
                tab = new DiyPanelTabEntry(string.Empty, title)
                {
                    ContentKind = DiyPanelContentKind.WebComponent,
                    WebComponentKey = source.WebComponentKey,
                    WebComponentPropsJson = source.WebComponentPropsJson,
                    ContentRevision = source.ContentRevision
                };
                context.WebComponentNodeCount++;
                break;
            default:
                failure = "组合节点 kind 只允许 split、stack、panel/component、html 或 web-component。";
                return false;
        }
        // Leaf settings are applied once the tab exists. The tab then goes into a fresh single-tab
        // container that takes the validated PanelId.
        ApplyLeafSettings(source, tab, context);
        node = DiyLayoutNode.CreateContainer(null, "面板");
        node.PanelId = panelId;
        node.Tabs.Add(tab);
        return true;
    }

    /// <summary>
    /// Looks the key up in WidgetCapabilityCatalog and accepts only AI-addable widgets. The
    /// optional config must be a JSON object of at most 16 KiB in UTF-8. Metadata is recorded for
    /// the summary only after both checks pass.
    /// </summary>
    private static bool TryBuildComponentTab(
        WorkspaceCompositionNode source,
        string title,
        BuildContext context,
        out DiyPanelTabEntry tab,
        out string failure)
    {
        tab = new();
        failure = string.Empty;
        var metadata = WidgetCapabilityCatalog.Find(source.ComponentKey ?? string.Empty);
        if (metadata is null || !metadata.IsAiAddable)
        {
            failure = $"组件 {source.ComponentKey ?? "<empty>"} 不在 AI 可添加目录中。";
            return false;
        }
        if (!TryValidateOptionalJsonObject(source.ComponentConfigJson, 16 * 1024))
        {
            failure = $"组件 {metadata.WidgetKey} 的配置不是有效 JSON 对象。";
            return false;
        }
        context.Components.Add(metadata);
        tab = new DiyPanelTabEntry(metadata.WidgetKey, title)
        {
            ContentKind = DiyPanelContentKind.Component,
            WidgetConfigJson = source.ComponentConfigJson
        };
        return true;
    }

    /// <summary>
    /// Rejects fields that belong to another content kind. Unknown kinds pass here so that the
    /// caller's switch reports them. HTML and web-component leaves also may not join a linkage
    /// group.
    /// </summary>
    private static bool TryValidateKindSpecificFields(
        WorkspaceCompositionNode source,
        string kind,
        out string failure)
    {
        failure = string.Empty;
        var valid = kind switch
        {
            "panel" or "component" =>
                source.HtmlContentHash is null && source.ContentRevision == 0 &&
                source.WebComponentKey is null && source.WebComponentPropsJson is null,
            "html" =>
                source.ComponentKey is null && source.ComponentConfigJson is null &&
                source.WebComponentKey is null && source.WebComponentPropsJson is null &&
                source.LinkageGroup is null,
            "web-component" =>
                source.ComponentKey is null && source.ComponentConfigJson is null &&
                source.HtmlContentHash is null && source.LinkageGroup is null,
            _ => true
        };
        if (!valid)
        {
            failure = kind + " 节点包含其它内容类型的字段。";
        }
        return valid;
    }

    /// <summary>
    /// Enforces the automation pairing: a binding ID requires CanRegenerate and an HTML leaf,
    /// CanRegenerate requires a binding, and ResetContent requires both. Binding IDs are normalized
    /// and must be unique across the document.
    /// </summary>
    private static bool TryValidateAutomationInvariant(
        WorkspaceCompositionNode source,
        string kind,
        BuildContext context,
        out string failure)
    {
        failure = string.Empty;
        var hasAutomation = !string.IsNullOrWhiteSpace(source.AutomationBindingId);
        if (hasAutomation && !source.CanRegenerate)
        {
            failure = "AI 生成页面中的自动化内容节点必须提供“立即重新生成”能力。";
            return false;
        }
        if (hasAutomation && kind != "html")
        {
            failure = "当前自动化投递只支持 HTML 内容节点。";
            return false;
        }
        if (!hasAutomation && source.CanRegenerate)
        {
            failure = "未绑定自动化的节点不能声明立即重新生成。";
            return false;
        }
        if (source.ResetContent && (!hasAutomation || kind != "html"))
        {
            failure = "resetContent 只允许用于已绑定自动化的 HTML 节点。";
            return false;
        }
        // Applies to every leaf kind, so a negative revision fails before any kind-specific check.
        if (source.ContentRevision < 0)
        {
            failure = "contentRevision 不能为负数。";
            return false;
        }
        var bindingId = string.Empty;
        if (hasAutomation && !TryNormalizeIdentifier(source.AutomationBindingId, 128, out bindingId))
        {
            failure = "automationBindingId 无效。";
            return false;
        }
        // Add returns false when an earlier leaf already used the same trimmed ID under ordinal
        // comparison.
        if (hasAutomation && !context.AutomationBindings.Add(bindingId))
        {
            failure = "同一个自动化绑定不能挂到多个内容节点。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies linkage and automation settings onto the tab and records the group for the summary. A
    /// grouped tab uses ternary linkage, with security linking on and time linking off.
    /// </summary>
    private static void ApplyLeafSettings(
        WorkspaceCompositionNode source,
        DiyPanelTabEntry tab,
        BuildContext context)
    {
        var groupName = source.LinkageGroup?.Trim() ?? string.Empty;
        if (groupName.Length > 0)
        {
            context.LinkageGroups.Add(groupName);
            tab.GroupName = groupName;
            tab.GroupType = WidgetGroupType.Ternary;
            tab.IsLinkSecurity = true;
            tab.IsLinkTime = false;
        }
        // Whitespace becomes an empty string after trimming, and null stays null.
        tab.AutomationBindingId = source.AutomationBindingId?.Trim();
        tab.CanRegenerate = source.CanRegenerate;
    }

    /// <summary>
    /// Matches the two names case-insensitively without trimming, so " horizontal" or null fails.
    /// The out value is Horizontal whenever the parse fails.
    /// </summary>
    private static bool TryParseDirection(string? value, out DiyLayoutNode.SplitDirection direction)
    {
        direction = DiyLayoutNode.SplitDirection.Horizontal;
        if (string.Equals(value, "horizontal", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(value, "vertical", StringComparison.OrdinalIgnoreCase))
        {
            direction = DiyLayoutNode.SplitDirection.Vertical;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Guid.Empty is rejected. knownIds.Add runs last, so only valid IDs are recorded, and a
    /// repeated ID returns false.
    /// </summary>
    private static bool TryCreatePanelId(string? value, HashSet<Guid> knownIds, out Guid panelId)
    {
        panelId = Guid.Empty;
        return Guid.TryParse(value, out panelId)
            && panelId != Guid.Empty
            && knownIds.Add(panelId);
    }

    /// <summary>
    /// Blank input counts as a valid absence. Size is measured in UTF-8 bytes: 6,000 CJK characters
    /// at 3 bytes each make 18,000 bytes, which exceeds 16,384. The parsed root must be an object,
    /// so arrays and scalars fail.
    /// </summary>
    private static bool TryValidateOptionalJsonObject(string? value, int maximumUtf8Bytes)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        if (System.Text.Encoding.UTF8.GetByteCount(value) > maximumUtf8Bytes)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(value);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims the value and accepts 1 to maximumLength characters drawn from whatever
    /// char.IsLetterOrDigit accepts plus - _ . :. For example, "brief:daily-1" passes and "a b"
    /// fails. The trimmed value is returned even when the check fails.
    /// </summary>
    private static bool TryNormalizeIdentifier(
        string? value,
        int maximumLength,
        out string normalized)
    {
        normalized = value?.Trim() ?? string.Empty;
        return normalized.Length > 0
            && normalized.Length <= maximumLength
            && !ContainsControlCharacter(normalized)
            && normalized.All(character => char.IsLetterOrDigit(character)
                || character is '-' or '_' or '.' or ':');
    }

    /// <summary>
    /// Uses char.IsControl, so a tab or line break inside a name makes it invalid.
    /// </summary>
    private static bool ContainsControlCharacter(string value)
    {
        return value.Any(char.IsControl);
    }

    /// <summary>
    /// Mutable state for a single TryBuild call. A new context is created per call, so nothing
    /// carries over between documents.
    /// </summary>
    private sealed class BuildContext(DiyWebComponentRegistry? webComponents)
    {
        /// <summary>
        /// Holds every leaf PanelId seen so far, including those of stack children whose containers
        /// are folded away.
        /// </summary>
        internal HashSet<Guid> PanelIds { get; } = [];
        internal DiyWebComponentRegistry? WebComponents { get; } = webComponents;
        internal List<WidgetCapabilityMetadata> Components { get; } = [];
        internal HashSet<string> LinkageGroups { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> AutomationBindings { get; } = new(StringComparer.Ordinal);
        internal int NodeCount { get; set; }
        internal int MaximumObservedDepth { get; set; }
        internal int HtmlNodeCount { get; set; }
        internal int WebComponentNodeCount { get; set; }
    }
}

/// <summary>
/// 已登记 Web Component 的离线 HTML 生成器。文档只能引用已登记的组件键。
/// </summary>
public sealed class DiyWebComponentRegistry
{
    /// <summary>
    /// Upper bound, in UTF-8 bytes, on the props that TryBuild accepts.
    /// </summary>
    public const int MaxPropsBytes = 48 * 1024;
    public const int MaxInlinePropsBytes = 8 * 1024;
    private readonly Dictionary<string, DiyWebComponentBuild> _builders =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Adds or replaces the builder for an ordinal, case-sensitive key and returns the registry for
    /// chaining. A null builder throws before anything is stored.
    /// </summary>
    public DiyWebComponentRegistry Register(string componentKey, DiyWebComponentBuild build)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(componentKey);
        _builders[componentKey] = build ?? throw new ArgumentNullException(nameof(build));
        return this;
    }

    public bool IsRegistered(string componentKey)
    {
        return !string.IsNullOrWhiteSpace(componentKey)
            && _builders.ContainsKey(componentKey);
    }

    /// <summary>
    /// Checks the key and props, runs the builder, then screens its output. Every failure returns
    /// false with a message. The html out value is left empty in each failure case except the
    /// unsafe-markup case, which keeps the generated text.
    /// </summary>
    public bool TryBuild(
        string? componentKey,
        string? propsJson,
        out string html,
        out string failure)
    {
        html = string.Empty;
        failure = string.Empty;
        if (string.IsNullOrWhiteSpace(componentKey) ||
            !_builders.TryGetValue(componentKey, out var build))
        {
            failure = "Web Component 未在客户端本地目录登记。";
            return false;
        }
        // Unlike component config, props are required: blank props or props over 48 KiB fail.
        if (string.IsNullOrWhiteSpace(propsJson) ||
            System.Text.Encoding.UTF8.GetByteCount(propsJson) > MaxPropsBytes)
        {
            failure = "Web Component props 无效。";
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(propsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                failure = "Web Component props 必须是 JSON 对象。";
                return false;
            }
        }
        catch (JsonException)
        {
            failure = "Web Component props 不是有效 JSON。";
            return false;
        }
        try
        {
            // An exception of any type from the builder becomes the failure message instead of
            // propagating.
            html = build(componentKey, propsJson);
        }
        catch (Exception exception)
        {
            failure = exception.Message;
            return false;
        }
        if (string.IsNullOrWhiteSpace(html))
        {
            failure = "Web Component 离线内容生成失败。";
            return false;
        }
        if (DiyWebComponentMarkup.ContainsUnsafeMarkup(html))
        {
            failure = "Web Component 包含不安全 HTML。";
            return false;
        }
        return true;
    }
}

/// <summary>
/// Web Component 输出不可信，客户端必须拒绝脚本、内嵌框架和事件属性等执行面。
/// </summary>
public static class DiyWebComponentMarkup
{
    /// <summary>
    /// Returns true when any listed pattern occurs. Tag and scheme checks run on a lowercased copy
    /// with spaces, tabs, CR and LF removed, so "&lt; Script" or "JavaScript :" still match. The
    /// event-attribute regex runs on the lowercased original and matches on-name= after whitespace,
    /// a quote or a slash, as in "&lt;img src=x onerror=f()&gt;".
    /// </summary>
    public static bool ContainsUnsafeMarkup(string markup)
    {
        var lower = markup
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\t", string.Empty, StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
        return lower.Contains("<script", StringComparison.Ordinal)
            || lower.Contains("<iframe", StringComparison.Ordinal)
            || lower.Contains("<embed", StringComparison.Ordinal)
            || lower.Contains("<object", StringComparison.Ordinal)
            || Regex.IsMatch(
                markup.ToLowerInvariant(),
                @"[\s""'/]on[a-z0-9_-]+\s*=",
                RegexOptions.CultureInvariant)
            || lower.Contains("javascript:", StringComparison.Ordinal)
            || lower.Contains("onerror=", StringComparison.Ordinal)
            || lower.Contains("onclick=", StringComparison.Ordinal)
            || lower.Contains("onload=", StringComparison.Ordinal);
    }
}

/// <summary>
/// 每次工作区会话拥有自己的 HTML 存储和内容服务。
/// </summary>
public sealed class WorkspaceCompositionServices : IDisposable
{
    /// <summary>
    /// Owned by this instance; all access goes through _gate and is refused after Dispose.
    /// </summary>
    private DiyCompositionHtmlStore HtmlStore { get; }
    /// <summary>
    /// Created only by the first GetContentUrl call, so Dispose disposes it only if it exists.
    /// </summary>
    private readonly Lazy<DiyCompositionAssetServer> _server;
    /// <summary>
    /// Guards _disposed together with the store and server, so disposal cannot interleave with a
    /// publish, read or URL request.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// 空白工作区也注入一个空激活源，避免 UI 需要处理可空性。
    /// </summary>
    public IWorkspaceCompositionActivity Activity { get; } =
        new InactiveCompositionActivity();

    /// <summary>
    /// getHtmlPath is required and goes to the store with the optional previous-path function. The
    /// asset server is only set up to be created lazily.
    /// </summary>
    public WorkspaceCompositionServices(
        Func<string, string> getHtmlPath,
        Func<string, string>? getPreviousHtmlPath = null)
    {
        ArgumentNullException.ThrowIfNull(getHtmlPath);
        HtmlStore = new DiyCompositionHtmlStore(getHtmlPath, getPreviousHtmlPath);
        _server = new Lazy<DiyCompositionAssetServer>(
            () => new DiyCompositionAssetServer(HtmlStore));
    }

    /// <summary>
    /// Publishes without an expected hash. After Dispose this throws ObjectDisposedException rather
    /// than returning false.
    /// </summary>
    internal bool TryPublishHtml(string? html, out string hash, out string failure)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return HtmlStore.TryPublish(html, null, out hash, out failure);
        }
    }

    internal bool TryReadHtml(string hash, out byte[] content)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return HtmlStore.TryRead(hash, out content);
        }
    }

    /// <summary>
    /// The first call creates the asset server while the lock is held.
    /// </summary>
    internal string GetContentUrl(string hash)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _server.Value.GetUrl(hash);
        }
    }

    /// <summary>最近一次挂载的 Web 组件内容哈希。</summary>
    public string LastAttachedHash { get; private set; } = string.Empty;

    /// <summary>
    /// 挂载一个 HTML 面板；服务已释放（账号会话已变化）时返回 null。
    /// </summary>
    public Task<IAsyncDisposable?> AttachHtmlAsync(string? automationBindingId)
    {
        // Returns an already completed task, and disposing the returned handle does nothing.
        lock (_gate)
        {
            return Task.FromResult<IAsyncDisposable?>(_disposed ? null : new AttachmentLifetime());
        }
    }

    /// <summary>
    /// 将 Web 组件页面发布到内容存储并挂载；发布后的哈希记在 <see cref="LastAttachedHash"/>。
    /// 服务已释放时返回 null，发布失败时先报告 onError 再抛出。
    /// </summary>
    public Task<IAsyncDisposable?> AttachWebComponentAsync(
        string attachmentKey,
        string html,
        Action<string> onContentUpdated,
        Action<string> onError)
    {
        // The whole publish runs under the lock, and the returned task is already complete. On
        // failure, onError runs while the lock is still held, before the exception is thrown.
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.FromResult<IAsyncDisposable?>(null);
            }

            if (!HtmlStore.TryPublish(html, null, out var hash, out var failure))
            {
                onError(failure);
                throw new InvalidOperationException(failure);
            }

            // Updated only after a successful publish, so a failed attach leaves the previous hash
            // in place.
            LastAttachedHash = hash;
            return Task.FromResult<IAsyncDisposable?>(new AttachmentLifetime());
        }
    }

    /// <summary>
    /// 与自动化执行方同步运行状态。本会话未接入执行方时没有可同步的内容，立即完成。
    /// </summary>
    public Task SyncRunnerAsync() => Task.CompletedTask;

    /// <summary>
    /// 请求立即重新生成绑定内容；已在运行或无法排队时返回 false。
    /// </summary>
    public bool TryRegenerateNow(string automationBindingId, out string failure)
    {
        // Activity is always the inactive source, whose TryEnqueueRegeneration returns false. This
        // method therefore returns false with that source's runtime-state message.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Activity.TryEnqueueRegeneration(automationBindingId))
            {
                failure = string.Empty;
                return true;
            }

            failure = Activity.GetRuntimeState(automationBindingId).Message;
            return false;
        }
    }

    /// <summary>
    /// Handle returned by both attach methods; disposing it completes immediately.
    /// </summary>
    private sealed class AttachmentLifetime : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// 导入 HTML 内容并返回发布后的内容哈希。
    /// </summary>
    public WorkspaceCompositionResult ImportHtml(string? contentHash, string? html)
    {
        // Passes the caller's content hash to the store along with the HTML. On failure the
        // payload is a fixed success:false JSON; on success it carries the published hash as
        // artifactId.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!HtmlStore.TryPublish(html, contentHash, out var publishedHash, out var failure))
            {
                return new WorkspaceCompositionResult(false, failure, "{\"success\":false}");
            }
            return new WorkspaceCompositionResult(
                true,
                "HTML artifact 已导入。",
                JsonHelper.SerializeObjectByModel(new { success = true, artifactId = publishedHash }));
        }
    }

    /// <summary>
    /// A second call returns early. Disposes the asset server only if it was created, then clears
    /// the activity source. Afterwards the Try methods, GetContentUrl and ImportHtml throw, while
    /// the two attach methods return null.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_server.IsValueCreated)
            {
                _server.Value.Dispose();
            }
            Activity.Clear();
        }
    }
}

/// <summary>
/// 空工作区没有自动化绑定可接，因此运行状态固定为已停用。
/// </summary>
internal sealed class InactiveCompositionActivity : IWorkspaceCompositionActivity
{
    /// <summary>
    /// Every mutating call is a no-op, and no binding can ever be queued or reported busy.
    /// </summary>
    public void EnqueueBindingRemoved(string bindingId) { }
    public bool TryEnqueueRegeneration(string bindingId) => false;
    public bool IsBusy(string bindingId) => false;

    /// <summary>
    /// Builds a new state for any ID, holding false, a fixed message and the status text paused.
    /// </summary>
    public WorkspaceCompositionBindingRuntimeState GetRuntimeState(string bindingId) =>
        new(
            bindingId,
            false,
            "\u5185\u5bb9\u81ea\u52a8\u5316\u5df2\u505c\u7528",
            "paused");

    public void ReplaceRuntimeStates(
        System.Collections.Generic.IReadOnlyList<WorkspaceCompositionBindingRuntimeState> states) { }

    public void Complete(string bindingId) { }
    public void Clear() { }
}
