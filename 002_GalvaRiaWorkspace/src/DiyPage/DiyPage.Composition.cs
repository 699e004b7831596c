/*
 * Builds, checks, applies and saves AI-authored composition pages on the DIY page, and publishes
 * HTML content into their bound panel tabs. PreflightComposition and CreateComposition both run
 * DiyCompositionValidator.TryBuild and then TryResolveCompositionTarget. CreateComposition then
 * carries content over from the old page, stamps a shared binding token and swaps in the new root,
 * saving once and rolling back on failure. PublishPreparedCompositionHtml later accepts HTML only
 * for a tab whose token and expected revision match, and restores the old values if the template
 * or layout save fails. _knownCompositionBindings holds the binding IDs from the last reconcile,
 * so bindings that disappear are reported to the Activity service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using WorkspaceNode = GalvaRia.Interface.Capabilities.Ports.WorkspaceCompositionNode;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// Collects the non-blank tab titles of every container in enumeration order and joins them
    /// with " + ". For example, tabs titled "K线" and "盘口" give "K线 + 盘口", and a layout with no
    /// titled tabs gives a fixed placeholder text.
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
    /// Returns the catalog title when the key is non-blank and known. An unknown key is returned as
    /// is, a blank non-null key comes back blank, and only a null key gets the fixed fallback
    /// title.
    /// </summary>
    private static string ResolveAiWidgetTitle(string widgetKey)
    {
        return !string.IsNullOrWhiteSpace(widgetKey) && AIWidgetCatalog.All.TryGetValue(widgetKey, out var title)
            ? title
            : widgetKey ?? "面板";
    }

    /// <summary>
    /// The value is trimmed and lower-cased, so "V" and " Vertical " also match; every other value,
    /// including null or empty, gives Horizontal.
    /// </summary>
    private static DiyLayoutNode.SplitDirection ParseAiDirection(string value)
    {
        var text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return text is "vertical" or "v" or "上下"
            ? DiyLayoutNode.SplitDirection.Vertical
            : DiyLayoutNode.SplitDirection.Horizontal;
    }

    /// <summary>
    /// The inner-group aliases are checked before Enum.TryParse. Enum.IsDefined is needed because
    /// TryParse also accepts numeric text such as "7" that matches no member.
    /// </summary>
    private static WidgetGroupType ParseAiGroupType(string value)
    {
        var text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Other group type names, such as the "Group" the layout export writes, are read back;
        // anything unrecognized, including null, gives DefaultType.
        return text is "innergroup" or "inner" or "内部" or "内部分组"
            ? WidgetGroupType.InnerGroup
            : Enum.TryParse<WidgetGroupType>(text, true, out var groupType) && Enum.IsDefined(groupType)
                ? groupType
                : WidgetGroupType.DefaultType;
    }

    /// <summary>
    /// A warning is added only when the ratio is out of range, and the ratio is then clamped. For
    /// example, 0.98 adds the warning and returns 0.95, while 0.5 is returned unchanged with no
    /// warning.
    /// </summary>
    private static double ClampRatio(double ratio, AiLayoutValidationResult result)
    {
        if (ratio is < 0.05 or > 0.95)
        {
            result.Warnings.Add("split ratio 已被限制到 0.05 到 0.95 之间");
        }
        return Math.Clamp(ratio, 0.05, 0.95);
    }

    private static string ReadString(System.Text.Json.JsonElement element, string name)
    {
        return JsonElementHelper.ReadString(element, name);
    }

    /// <summary>
    /// Gives defaultValue when the element is not an object or the property is absent. A number
    /// such as 2.5, or one outside the Int32 range, also gives the default.
    /// </summary>
    private static int ReadInt(System.Text.Json.JsonElement element, string name, int defaultValue)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object
               && JsonElementHelper.TryGetProperty(element, name, out var value)
               && value.TryGetInt32(out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Gives defaultValue under the same object and property rules as ReadInt. A number that cannot
    /// be read as a double also gives the default.
    /// </summary>
    private static double ReadDouble(System.Text.Json.JsonElement element, string name, double defaultValue)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object
               && JsonElementHelper.TryGetProperty(element, name, out var value)
               && value.TryGetDouble(out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Only literal JSON true or false is read; a string "true" or the number 1 gives defaultValue.
    /// </summary>
    private static bool ReadBool(System.Text.Json.JsonElement element, string name, bool defaultValue)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object
               && JsonElementHelper.TryGetProperty(element, name, out var value)
               && value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? value.GetBoolean()
            : defaultValue;
    }

    /// <summary>
    /// Resolved again from the configuration delegate on every access. It throws
    /// NotSupportedException when the delegate is absent or returns null, so every member that
    /// touches it fails in a workspace without composition services.
    /// </summary>
    private WorkspaceCompositionServices Composition =>
        _configuration.GetCompositionServices?.Invoke()
        ?? throw new NotSupportedException("此工作区未接入离线组合内容服务。");

    /// <summary>
    /// Reports only bindings that disappeared, as the set difference between the known IDs and the
    /// new ones. For example, known {a,b} and new {b,c} enqueue "a" and leave {b,c} known. Without
    /// services no removal is enqueued, but the known set is still replaced.
    /// </summary>
    private void ReconcileCompositionBindingLifetime(IEnumerable<string> bindingIds)
    {
        var next = bindingIds.ToHashSet(StringComparer.Ordinal);
        foreach (var removed in _knownCompositionBindings.Except(next))
        {
            _configuration.GetCompositionServices?.Invoke().Activity.EnqueueBindingRemoved(removed);
        }
        _knownCompositionBindings = next;
    }

    /// <summary>
    /// Null when the selected tab is a template selector or nothing is selected.
    /// </summary>
    public Guid? CurrentWorkspacePageId
        => GetSelectedTabData() is { IsTemplateSelector: false } tab ? tab.WorkspacePageId : null;

    public string? CurrentWorkspaceLayoutHash
    {
        get
        {
            var tab = GetSelectedTabData();
            return tab is { IsTemplateSelector: false }
                ? ComputeWorkbenchLayoutHash(tab.Root)
                : null;
        }
    }

    /// <summary>
    /// Also empty for content host tabs, not only for template selectors.
    /// </summary>
    public IReadOnlyList<Guid> GetCurrentDockedPanelIds()
    {
        var tab = GetSelectedTabData();
        return tab is { IsTemplateSelector: false, IsContentHostTab: false }
            ? tab.Root.EnumerateContainers().Select(node => node.PanelId).ToArray()
            : [];
    }

    /// <summary>
    /// The same state list goes to both the Activity service and panel automation, so the busy
    /// status and the panels read the same data.
    /// </summary>
    public void UpdateCompositionBindingRuntimeStates(IReadOnlyList<WorkspaceCompositionBindingRuntimeState> states)
    {
        Composition.Activity.ReplaceRuntimeStates(states);
        DiyPanelAutomation.ReplaceRuntimeStates(states);
    }

    public void CompleteCompositionRegeneration(string automationBindingId)
        => Composition.Activity.Complete(automationBindingId);

    /// <summary>
    /// Runs the build, target and template-name checks without changing any page. On success the
    /// JSON is the validator report; otherwise it is an ok:false object carrying the message. It
    /// does not repeat the page-kind, artifact or binding-ownership checks that CreateComposition
    /// adds.
    /// </summary>
    public WorkspaceCompositionResult PreflightComposition(WorkspaceCompositionDocument document)
    {
        var built = DiyCompositionValidator.TryBuild(
            document,
            _configuration.WebComponents,
            out var proposedRoot,
            out var report,
            out var error);
        DiyPageTabData? existing = null;
        if (built && proposedRoot is not null && !TryResolveCompositionTarget(document, proposedRoot, out existing, out error))
        {
            built = false;
        }
        if (built &&
            !string.IsNullOrWhiteSpace(document.TemplateName) &&
            _templateService.HasTemplateName(document.TemplateName.Trim()))
        {
            built = false;
            error = "模板 " + document.TemplateName.Trim() + " 已存在，请换一个页面名称。";
        }
        var message = built ? "组合页面预检通过。" : error;
        var resultJson = built ? report : JsonHelper.SerializeObjectByModel(new { ok = false, message });
        return new WorkspaceCompositionResult(built, message, resultJson);
    }

    /// <summary>
    /// Creates a new page when the document has no WorkspacePageId, and otherwise replaces the root
    /// of that page. The last JSON-bearing result carries structuralToken, which
    /// PublishPreparedCompositionHtml later requires.
    /// </summary>
    public WorkspaceCompositionResult CreateComposition(WorkspaceCompositionDocument document)
    {
        if (!_isDiyPage)
            return Failure("组合页面只能创建在自定义页。", false);
        if (!DiyCompositionValidator.TryBuild(document, _configuration.WebComponents, out var root, out var report, out var validationError) || root is null)
            return Failure(validationError, false);
        if (!TryResolveCompositionTarget(document, root, out var target, out var targetError))
            return Failure(targetError, false);

        // Nodes that ask for ResetContent must start without content, so their bindings are
        // excluded from the inheritance below.
        var hashRequiredBindings = EnumerateCompositionNodes(document.Root)
            .Where(node => node.ResetContent && !string.IsNullOrWhiteSpace(node.AutomationBindingId))
            .Select(node => node.AutomationBindingId!)
            .ToHashSet(StringComparer.Ordinal);
        var templateName = string.IsNullOrWhiteSpace(document.TemplateName)
            ? null
            : document.TemplateName.Trim();
        if (templateName is not null && _templateService.HasTemplateName(templateName))
            return Failure("模板 " + templateName + " 已存在，请换一个页面名称。", false);

        // Indexes the HTML tabs of the page being replaced by binding ID. For a new page the map
        // is empty, so no tab inherits content.
        var existingHtmlDefinitions = target?
            .Root
            .EnumerateContainers()
            .SelectMany(container => container.Tabs)
            .Where(tab => tab.ContentKind == DiyPanelContentKind.Html &&
                          !string.IsNullOrWhiteSpace(tab.AutomationBindingId))
            .ToDictionary(tab => tab.AutomationBindingId!, StringComparer.Ordinal)
            ?? new Dictionary<string, DiyPanelTabEntry>(StringComparer.Ordinal);
        var inheritedContentBindings = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tab in root.EnumerateContainers().SelectMany(container => container.Tabs).Where(tab =>
                     tab.ContentKind == DiyPanelContentKind.Html && !string.IsNullOrWhiteSpace(tab.AutomationBindingId)))
        {
            // A bound HTML tab that also exists on the old page and is not being reset keeps the
            // old hash, revision and timestamp. For example, binding "news" at revision 3 stays at
            // revision 3 with the same hash after a relayout.
            if (!existingHtmlDefinitions.TryGetValue(tab.AutomationBindingId!, out var existingTab) ||
                hashRequiredBindings.Contains(tab.AutomationBindingId!))
            {
                continue;
            }
            tab.HtmlContentHash = existingTab.HtmlContentHash;
            tab.ContentRevision = existingTab.ContentRevision;
            tab.ContentUpdatedAt = existingTab.ContentUpdatedAt;
            inheritedContentBindings.Add(tab.AutomationBindingId!);
        }

        // Every HTML tab with a revision above 0, whether inherited or set by the validator, must
        // have its hash readable from the store. Tabs at revision 0 have no content yet and are
        // skipped.
        foreach (var tab in root.EnumerateContainers().SelectMany(container => container.Tabs)
                     .Where(tab => tab.ContentKind == DiyPanelContentKind.Html))
        {
            if (tab.ContentRevision <= 0)
                continue;
            if (!Composition.TryReadHtml(tab.HtmlContentHash ?? string.Empty, out _))
                return Failure("组合页面引用的 HTML artifact 尚未发布或不属于当前账号。", false);
        }

        var affectedBindings = root.EnumerateContainers()
            .SelectMany(container => container.Tabs)
            .Select(tab => tab.AutomationBindingId)
            .Where(binding => !string.IsNullOrWhiteSpace(binding))
            .Select(binding => binding!)
            .ToArray();
        // A binding owned by a different page rejects the request, while bindings already owned by
        // the target page are allowed.
        if (affectedBindings.Any(binding =>
                TryFindCompositionBindingOwner(binding, out var owner, out _, out _) &&
                !ReferenceEquals(owner, target)))
        {
            return Failure("自动化绑定已被其它组合页面使用。", false);
        }
        // Bindings present on the old page but absent from the new root are reported as removed.
        var removedBindings = existingHtmlDefinitions.Keys
            .Except(affectedBindings, StringComparer.Ordinal)
            .ToArray();
        // One fresh 32-hex-digit token is shared by every bound tab of the new root, so tokens
        // handed out for earlier revisions stop matching. With no bindings the token is null and
        // nothing is stamped.
        var structuralToken = affectedBindings.Length == 0
            ? null
            : Guid.NewGuid().ToString("N");
        if (structuralToken is not null)
        {
            foreach (var tab in root.EnumerateContainers().SelectMany(container => container.Tabs)
                         .Where(tab => !string.IsNullOrWhiteSpace(tab.AutomationBindingId)))
            {
                tab.AutomationBindingToken = structuralToken;
            }
        }

        // Snapshots for RollbackCompositionMutation: a clone of the old root, its name, its
        // template binding and the selected index.
        var createdNewPage = target is null;
        var countBefore = _tabs.Count;
        var selectedIndexBeforeMutation = GetSelectedTabIndex();
        var previousRoot = target is null ? null : DiyLayoutCloneHelper.CloneNode(target.Root);
        var previousName = target?.Name;
        var previousTemplateName = target?.BoundTemplateName;
        var previousTemplateSource = target?.BoundTemplateSource;
        // The flag is raised only for the mutation and always lowered in finally, before the
        // single explicit TrySaveLayout below.
        _deferCompositionLayoutSave = true;
        try
        {
            if (target is null)
            {
                AddTab(root);
                // AddTab can decline to add a page, so the count is checked to see whether it did.
                if (_tabs.Count != countBefore + 1)
                    return Failure("自定义页数量已达到上限。你可以关闭一个页面后重试。", false);
                target = GetSelectedTabData()!;
                // If the selection is not a real page afterwards, the page that was just added, if
                // any, is closed without saving.
                if (target is null || target.IsTemplateSelector)
                {
                    if (_tabs.Count > countBefore)
                        ClosePageTab(_tabs[^1], saveAfterChange: false);
                    return Failure("组合页面未能创建，已回滚本次创建，可直接重试。", false);
                }
            }
            else
            {
                // Releases the page's runtime and scopes the new root to the page's layout scope
                // before the coordinator installs it.
                ReleaseTabRuntime(target);
                root.ApplyRuntimeLayoutScope(target.LayoutScopeHashCode);
                DiyTabTopologyCoordinator.ApplyReplacementRoot(
                    target,
                    new DiyLayoutMutationResult(true, root, null),
                    ApplyPagePolicy);
            }
            _tabControl.SelectedIndex = _tabs.IndexOf(target);
            // The default workbench keeps its own name; any other page takes the document's
            // trimmed page name.
            SetTabName(target, ReferenceEquals(target, DefaultWorkbenchTab) ? target.Name : document.PageName.Trim());
            ApplyTemplateBinding(
                target,
                templateName,
                templateName is null ? null : DiyPageTemplateSource.User);
        }
        catch (Exception exception)
        {
            // Any exception during the swap restores the snapshot, and the exception message is
            // returned to the caller.
            RollbackCompositionMutation(createdNewPage, countBefore, target, previousRoot,
                previousName, previousTemplateName, previousTemplateSource,
                selectedIndexBeforeMutation);
            return Failure("组合页面替换失败，旧布局已恢复：" + exception.Message, false);
        }
        finally
        {
            _deferCompositionLayoutSave = false;
        }
        // A failed save also rolls back the in-memory change, so memory and storage stay in
        // agreement.
        if (!TrySaveLayout(out var persistenceError))
        {
            RollbackCompositionMutation(createdNewPage, countBefore, target, previousRoot,
                previousName, previousTemplateName, previousTemplateSource,
                selectedIndexBeforeMutation);
            return Failure("组合页面布局持久化失败，旧布局已恢复：" + persistenceError, false);
        }
        // Bindings are gathered from all pages, because a binding dropped from this page counts as
        // removed everywhere.
        ReconcileCompositionBindingLifetime(_tabs
            .SelectMany(page => page.Root.EnumerateContainers())
            .SelectMany(node => node.Tabs)
            .Select(tab => tab.AutomationBindingId)
            .OfType<string>());

        // The report is parsed so that it is embedded as a JSON object rather than as a quoted
        // string.
        using var json = JsonHelper.ParseDocument(report!);
        var effectiveHash = ComputeWorkbenchLayoutHash(target.Root);
        return new WorkspaceCompositionResult(
            true,
            createdNewPage ? "已创建组合页面；自动化不会提交订单。" : "已更新组合页面；自动化不会提交订单。",
            JsonHelper.SerializeObjectByModel(new
            {
                ok = true,
                workspacePageId = target.WorkspacePageId,
                pageName = target.Name,
                layoutHash = effectiveHash,
                documentId = document.DocumentId,
                revision = document.Revision,
                templateName,
                validation = json.RootElement,
                replacedBindings = affectedBindings,
                contentPreservedBindings = inheritedContentBindings.ToArray(),
                removedBindings
            }),
            structuralToken);
    }

    /// <summary>
    /// For a new page, the page is closed without saving: the target, or the last tab when target
    /// is null. The old selection is then restored within range, so index 4 with three tabs left
    /// becomes 2. For an existing page, the cloned old root is installed the same way as the
    /// forward path, and the name and template binding are restored.
    /// </summary>
    private void RollbackCompositionMutation(
        bool createdNewPage,
        int beforeCount,
        DiyPageTabData? target,
        DiyLayoutNode? previousRoot,
        string? previousName,
        string? previousTemplateName,
        DiyPageTemplateSource? previousTemplateSource,
        int previousSelectedIndex)
    {
        if (createdNewPage)
        {
            var created = target ?? (_tabs.Count > beforeCount ? _tabs[^1] : null);
            if (created is not null)
            {
                ClosePageTab(created, saveAfterChange: false);
                _tabControl.SelectedIndex = Math.Clamp(
                    previousSelectedIndex,
                    0,
                    Math.Max(0, _tabs.Count - 1));
            }
            return;
        }
        // Without a target or a snapshot there is nothing to restore.
        if (target is null || previousRoot is null)
            return;
        ReleaseTabRuntime(target);
        previousRoot.ApplyRuntimeLayoutScope(target.LayoutScopeHashCode);
        DiyTabTopologyCoordinator.ApplyReplacementRoot(
            target,
            new DiyLayoutMutationResult(true, previousRoot, null),
            ApplyPagePolicy);
        SetTabName(target, previousName);
        ApplyTemplateBinding(target, previousTemplateName, previousTemplateSource);
        if (_isDiyPage)
            _tabControl.SelectedIndex = Math.Clamp(previousSelectedIndex, 0, Math.Max(0, _tabs.Count - 1));
    }

    /// <summary>
    /// A revision needs both WorkspacePageId and ExpectedBaseHash, and a document with only one of
    /// them is rejected. The expected hash must equal the current hash, unless the page already has
    /// the proposed layout; for example, current "A", expected "B" and proposed "A" is accepted as
    /// a retry. The target is left out of the duplicate-name check, and template names are checked
    /// only for new pages.
    /// </summary>
    private bool TryResolveCompositionTarget(
        WorkspaceCompositionDocument document,
        DiyLayoutNode proposedRoot,
        out DiyPageTabData? target,
        out string failure)
    {
        target = null;
        failure = string.Empty;
        var hasTarget = document.WorkspacePageId is not null;
        var hasHash = !string.IsNullOrWhiteSpace(document.ExpectedBaseHash);
        if (hasTarget != hasHash)
        {
            failure = "改版必须同时提供目标页面 ID 和预期基础布局哈希。";
            return false;
        }
        if (hasTarget)
        {
            if (!string.IsNullOrWhiteSpace(document.TemplateName))
            {
                failure = "改版不能创建或覆盖用户模板。";
                return false;
            }
            target = _tabs.FirstOrDefault(tab => !tab.IsTemplateSelector &&
                                                 tab.WorkspacePageId == document.WorkspacePageId!.Value);
            if (target is null)
            {
                failure = "未找到组合页面 " + document.WorkspacePageId!.Value.ToString("D") + "。";
                return false;
            }
            var current = ComputeWorkbenchLayoutHash(target.Root);
            var proposed = ComputeWorkbenchLayoutHash(proposedRoot);
            var alreadyApplied = string.Equals(current, proposed, StringComparison.Ordinal);
            if (!string.Equals(document.ExpectedBaseHash, current, StringComparison.Ordinal) && !alreadyApplied)
            {
                failure = "组合页面基础布局哈希冲突；当前为 " + current + "。";
                return false;
            }
        }
        var normalizedName = document.PageName.Trim();
        if (IsDuplicateTabName(normalizedName, target) ||
            (!hasTarget && _templateService.HasTemplateName(normalizedName)))
        {
            failure = "组合页面名称已存在。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Lazy pre-order walk: the node, then the whole First subtree, then Second, then each child in
    /// order.
    /// </summary>
    private static IEnumerable<WorkspaceNode> EnumerateCompositionNodes(WorkspaceNode node)
    {
        yield return node;
        if (node.First is not null)
        {
            foreach (var child in EnumerateCompositionNodes(node.First))
                yield return child;
        }
        if (node.Second is not null)
        {
            foreach (var child in EnumerateCompositionNodes(node.Second))
                yield return child;
        }
        if (node.Children is null)
            yield break;
        foreach (var child in node.Children)
        {
            foreach (var descendant in EnumerateCompositionNodes(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Best-effort removal: a failure is logged rather than thrown, and the selector tabs are
    /// refreshed either way.
    /// </summary>
    private void TryDeleteCompositionTemplate(string templateName)
    {
        try { _templateService.DeleteUserTemplate(templateName); }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError("[DiyPage] Delete composition template after publish rollback failed: " + exception);
        }
        RefreshTemplateSelectorTabs();
    }

    /// <summary>
    /// The checks run in this order: the binding exists, its token matches, the revision equals
    /// ExpectedContentRevision, and the hash has valid SHA-256 form. Only then is the tab changed.
    /// </summary>
    public WorkspaceCompositionResult PublishPreparedCompositionHtml(
        WorkspaceCompositionHtmlPublishRequest request,
        string storedHash)
    {
        if (!TryFindCompositionBinding(request.AutomationBindingId, out var ownerNode, out var tab) || ownerNode is null || tab is null)
            return Failure("自动化绑定不存在或不属于当前账号页面。", false);
        if (!IsMatchingBindingToken(tab.AutomationBindingToken, request.BindingToken))
            return Failure("自动化绑定令牌无效，HTML 未发布。", false);
        if (tab.ContentRevision != request.ExpectedContentRevision)
            return Failure($"contentRevision 冲突：当前为 {tab.ContentRevision}。", false);
        if (!DiyCompositionHtmlStore.IsValidSha256(storedHash))
            return Failure("HTML artifact 哈希无效。", false);

        var oldHash = tab.HtmlContentHash;
        var oldRevision = tab.ContentRevision;
        var oldUpdatedAt = tab.ContentUpdatedAt;
        var ownerPage = FindCompositionPage(ownerNode);
        // A user template is saved only on the first publish, at revision 0, of a page bound to a
        // User template, which CreateComposition binds when a template name is given.
        var templateName = oldRevision == 0 &&
                           ownerPage?.BoundTemplateSource == DiyPageTemplateSource.User
            ? ownerPage.BoundTemplateName?.Trim()
            : null;
        var templateCreated = false;
        // A UTC round-trip ("O") timestamp, used both on the tab and in the result.
        var changedAt = DateTimeOffset.UtcNow.ToString("O");
        // Applied before the template save so that the saved root already holds the new hash and
        // revision.
        ApplyPublishedHtmlRevision(tab, storedHash, changedAt);

        if (!string.IsNullOrWhiteSpace(templateName))
        {
            try
            {
                _templateService.SaveUserTemplate(templateName, ownerPage!.Root);
                templateCreated = true;
                RefreshTemplateSelectorTabs();
            }
            catch
            {
                // If the template save fails, the tab is restored and the layout is not saved.
                RestorePublishedHtmlRevision(tab, oldHash, oldRevision, oldUpdatedAt);
                return Failure("首轮简报已生成，但用户模板保存失败；内容仍保持加载态，可重试发布。", false);
            }
        }

        if (!TrySaveLayout())
        {
            // If the layout save fails, the tab is restored, and a template created by this call
            // is deleted.
            RestorePublishedHtmlRevision(tab, oldHash, oldRevision, oldUpdatedAt);
            if (templateCreated && templateName is not null)
                TryDeleteCompositionTemplate(templateName);
            return Failure("简报布局持久化失败，旧内容已保留。", false);
        }
        // The change is already saved, so a failed refresh is only logged and the publish still
        // succeeds.
        try { RefreshCompositionNode(ownerNode, tab); }
        catch (Exception exception)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError(
                "[Composition] Refresh published content failed: " + exception.GetType().Name);
        }

        return new WorkspaceCompositionResult(
            true,
            "简报已原位更新。",
            JsonHelper.SerializeObjectByModel(new
            {
                ok = true,
                automationBindingId = request.AutomationBindingId,
                workspacePageId = ownerPage?.WorkspacePageId,
                contentHash = storedHash,
                contentRevision = tab.ContentRevision,
                contentUpdatedAt = changedAt
            }));
    }

    /// <summary>
    /// The revision advances by exactly one, so 2 becomes 3; PublishPreparedCompositionHtml's
    /// ExpectedContentRevision check relies on this.
    /// </summary>
    private static void ApplyPublishedHtmlRevision(
        DiyPanelTabEntry tab,
        string storedHash,
        string updatedAt)
    {
        tab.HtmlContentHash = storedHash;
        tab.ContentRevision += 1;
        tab.ContentUpdatedAt = updatedAt;
    }

    private static void RestorePublishedHtmlRevision(
        DiyPanelTabEntry tab,
        string? contentHash,
        long contentRevision,
        string? contentUpdatedAt)
    {
        tab.HtmlContentHash = contentHash;
        tab.ContentRevision = contentRevision;
        tab.ContentUpdatedAt = contentUpdatedAt;
    }

    /// <summary>
    /// Acts only when the published tab is the container's active tab. It drops the cached widget
    /// and tries a panel refresh, and falls back to refreshing the whole page topology when that
    /// returns false and the topology is initialized.
    /// </summary>
    private void RefreshCompositionNode(DiyLayoutNode node, DiyPanelTabEntry publishedTab)
    {
        if (!ReferenceEquals(GetActiveTab(node), publishedTab))
            return;
        DisposeCachedWidget(node);
        if (RefreshPanel(node, true, true))
            return;
        var page = FindCompositionPage(node);
        if (page is { IsTopologyInitialized: true })
            DiyTabTopologyCoordinator.Refresh(page, ApplyPagePolicy);
    }

    /// <summary>
    /// Linear search over every page's containers; null when no page holds the node.
    /// </summary>
    private DiyPageTabData? FindCompositionPage(DiyLayoutNode node)
        => _tabs.FirstOrDefault(item => item.Root.EnumerateContainers().Contains(node));

    /// <summary>
    /// A blank expected or actual token never matches. Equal lengths are checked before
    /// FixedTimeEquals compares the bytes.
    /// </summary>
    private static bool IsMatchingBindingToken(string? expected, string? actual)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual))
            return false;
        var expectedBytes = System.Text.Encoding.ASCII.GetBytes(expected);
        var actualBytes = System.Text.Encoding.ASCII.GetBytes(actual);
        return expectedBytes.Length == actualBytes.Length &&
               System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   expectedBytes,
                   actualBytes);
    }

    /// <summary>
    /// An unknown binding gives a not-found status with revision 0 and no timestamp. Otherwise the
    /// busy flag comes from the Activity service and the regeneration permission from the tab.
    /// </summary>
    public WorkspaceCompositionBindingStatus GetCompositionBindingStatus(string automationBindingId)
    {
        if (!TryFindCompositionBinding(automationBindingId, out _, out var tab) || tab is null)
        {
            return new WorkspaceCompositionBindingStatus(
                false, false, false, "自动化绑定不存在。",
                0, null);
        }
        var busy = Composition.Activity.IsBusy(automationBindingId);
        return new WorkspaceCompositionBindingStatus(
            true,
            tab.CanRegenerate,
            busy,
            tab.CanRegenerate ? "可以立即重新生成。" : "该内容不允许重新生成。",
            tab.ContentRevision,
            tab.ContentUpdatedAt);
    }
}
