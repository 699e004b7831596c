/*
 * Exposes page, template and layout operations of the DIY page to AI callers, and turns the page's
 * layout into JSON for them. Each public Try method returns a bool and fills a human-readable
 * message plus a resultJson envelope with a succeeded flag, and often the current layout snapshot.
 * The private layout edits follow one sequence: resolve the target panel, push an undo snapshot of
 * every tab, apply a layout command or set a property, propagate the change to the tab topology,
 * then validate through TryAcceptAiMutation, which rolls back if the page's fixed structure was
 * broken. The export helpers turn layout nodes and their runtime bounds into anonymous objects
 * that JsonHelper serializes with AiLayoutJsonOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.Business.AI;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage;

public partial class DiyPage
{
    #region AI 模板与页面操作
    /// <summary>
    /// Overwrites the user template bound to the selected workspace tab with that tab's current
    /// layout. On success resultJson carries the template name and the layout snapshot.
    /// </summary>
    public bool TrySaveCurrentBoundAiTemplate(
        out string message,
        out string resultJson)
    {
        // This guard rejects a non-DIY page, a missing selected tab and the template selector tab,
        // and it already fills message and resultJson on failure, so the method just returns.
        if (!TryGetCurrentAiWorkspaceTabForEditing(
            out var tabData,
            out message,
            out resultJson))
        {
            return false;
        }

        // A tab with no bound template, or one bound to a template this page may not overwrite,
        // stops here before anything is written.
        if (!CanSaveBoundTemplate(tabData))
        {
            message = "当前页面未绑定可覆盖保存的用户模板";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        SaveBoundTemplate(tabData);
        message = "已保存模板 " + tabData.BoundTemplateName;
        resultJson = JsonHelper.SerializeObjectByModel(
            new
            {
                succeeded = true,
                message,
                templateName = tabData.BoundTemplateName,
                layout = JsonHelper
                    .ParseDocument(GetAiLayoutSnapshot())
                    .RootElement
            },
            AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo(
            $"{AiLayoutLogPrefix} SaveCurrentTemplate succeeded: " +
            $"templateName={tabData.BoundTemplateName}, tab={tabData.Name}");
        return true;
    }

    /// <summary>
    /// Static because it only touches the template store through a fresh service. Both names are
    /// trimmed first, so " A " and "A" refer to the same template.
    /// </summary>
    public static bool TryRenameAiLayoutTemplate(
        string templateName,
        string newTemplateName,
        out string message,
        out string resultJson)
    {
        var normalizedOldName = (templateName ?? string.Empty).Trim();
        var normalizedNewName = (newTemplateName ?? string.Empty).Trim();
        // Null, empty and whitespace-only names all end up here, since null becomes an empty
        // string before Trim.
        if (string.IsNullOrWhiteSpace(normalizedOldName) ||
            string.IsNullOrWhiteSpace(normalizedNewName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var service = CreateAiTemplateService();
            // The conflict check runs before the rename, so a taken target name is reported as
            // "already exists" and is never passed to RenameUserTemplate.
            if (service.HasTemplateName(normalizedNewName))
            {
                message = "模板名称 " + normalizedNewName + " 已存在";
                resultJson = JsonHelper.SerializeObjectByModel(
                    new { succeeded = false, message },
                    AiLayoutJsonOptions);
                return false;
            }

            // A false result means no user template with the old name was found to rename. Only
            // the service decides which templates count as user templates.
            if (!service.RenameUserTemplate(normalizedOldName, normalizedNewName))
            {
                message = "未找到可重命名的用户模板 " + normalizedOldName;
                resultJson = JsonHelper.SerializeObjectByModel(
                    new { succeeded = false, message },
                    AiLayoutJsonOptions);
                return false;
            }

            message = "已将模板 " + normalizedOldName +
                      " 重命名为 " + normalizedNewName;
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = true, message },
                AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo(
                $"{AiLayoutLogPrefix} RenameTemplate succeeded: " +
                $"from={normalizedOldName}, to={normalizedNewName}");
            return true;
        }
        catch (Exception ex)
        {
            message = "重命名模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            LogHelper.Quote.LogError(
                $"{AiLayoutLogPrefix} RenameTemplate failed: " +
                $"from={normalizedOldName}, to={normalizedNewName}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Copies any template, built-in or user, into a new user template under a new name. resultJson
    /// reports how many templates the Mine category then holds.
    /// </summary>
    public static bool TryDuplicateAiLayoutTemplate(
        string templateName,
        string newTemplateName,
        out string message,
        out string resultJson)
    {
        var normalizedOldName = (templateName ?? string.Empty).Trim();
        var normalizedNewName = (newTemplateName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedOldName) ||
            string.IsNullOrWhiteSpace(normalizedNewName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var service = CreateAiTemplateService();
            if (service.HasTemplateName(normalizedNewName))
            {
                message = "模板名称 " + normalizedNewName + " 已存在";
                resultJson = JsonHelper.SerializeObjectByModel(
                    new { succeeded = false, message },
                    AiLayoutJsonOptions);
                return false;
            }

            // The lookup uses DiyPageTemplateCategory.All, so the source may come from any
            // category. A true result with a null template is still treated as not found.
            if (!service.TryGetTemplate(
                    normalizedOldName,
                    DiyPageTemplateCategory.All,
                    out var template) ||
                template == null)
            {
                message = "未找到模板 " + normalizedOldName;
                resultJson = JsonHelper.SerializeObjectByModel(
                    new { succeeded = false, message },
                    AiLayoutJsonOptions);
                return false;
            }

            // The source root goes through CloneNode instead of being passed directly, so the new
            // template does not share the node tree object held by the source definition.
            service.SaveUserTemplate(
                normalizedNewName,
                DiyLayoutCloneHelper.CloneNode(template.Root),
                null);
            // Counted after the save, so it reflects the list that now includes the copy.
            var mineCount = service.GetTemplates(DiyPageTemplateCategory.Mine).Count;

            message = "已复制模板 " + normalizedOldName +
                      " 为 " + normalizedNewName;
            resultJson = JsonHelper.SerializeObjectByModel(
                new
                {
                    succeeded = true,
                    message,
                    mineCount
                },
                AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo(
                $"{AiLayoutLogPrefix} DuplicateTemplate succeeded: " +
                $"from={normalizedOldName}, to={normalizedNewName}");
            return true;
        }
        catch (Exception ex)
        {
            message = "复制模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            LogHelper.Quote.LogError(
                $"{AiLayoutLogPrefix} DuplicateTemplate failed: " +
                $"from={normalizedOldName}, to={normalizedNewName}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Renames the selected workspace tab. The new name must be unique among the other tabs and
    /// must not equal any template name.
    /// </summary>
    public bool TryRenameCurrentAiPage(
        string pageName,
        out string message,
        out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(
            out var tabData,
            out message,
            out resultJson))
        {
            return false;
        }

        // The input is trimmed first and then passed through TrimTabName. The emptiness check runs
        // on the result of both steps.
        var normalizedPageName = TrimTabName(
            (pageName ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalizedPageName))
        {
            message = "页面名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        // tabData is passed so the tab being renamed is excluded from the duplicate check.
        // Template names are also checked through the page's own _templateService.
        if (IsDuplicateTabName(normalizedPageName, tabData) ||
            _templateService.HasTemplateName(normalizedPageName))
        {
            message = "页面名称 " + normalizedPageName + " 已存在";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        // SaveLayout runs right after the name change, so the new name is persisted before the
        // snapshot is taken for the result.
        SetTabName(tabData, normalizedPageName);
        SaveLayout();
        message = "已重命名页面为 " + normalizedPageName;
        resultJson = JsonHelper.SerializeObjectByModel(
            new
            {
                succeeded = true,
                message,
                layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            },
            AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo(
            "[DiyPage.AI] RenamePage succeeded: pageName=" +
            normalizedPageName);
        return true;
    }

    /// <summary>
    /// Duplicates the selected workspace tab through DuplicatePageTab. The snapshot in resultJson
    /// is taken after the copy, so it already includes the new page.
    /// </summary>
    public bool TryDuplicateCurrentAiPage(
        out string message,
        out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(
            out var tabData,
            out message,
            out resultJson))
        {
            return false;
        }

        DuplicatePageTab(tabData);
        message = "已复制当前页面";
        resultJson = JsonHelper.SerializeObjectByModel(
            new
            {
                succeeded = true,
                message,
                layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            },
            AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo(
            "[DiyPage.AI] DuplicatePage succeeded: source=" + tabData.Name);
        return true;
    }

    /// <summary>
    /// Unlike the edit operations, this does not use TryGetCurrentAiWorkspaceTabForEditing, so a
    /// template selector tab can also be closed here.
    /// </summary>
    public bool TryCloseCurrentAiPage(
        out string message,
        out string resultJson)
    {
        if (!_isDiyPage)
        {
            message = "当前页面不支持关闭自定义页签";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            message = "当前页面没有激活标签";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        // The name is read before ClosePageTab, because after the close the tab data no longer
        // belongs to the page.
        var pageName = tabData.Name;
        ClosePageTab(tabData);
        message = "已关闭页面 " + pageName;
        resultJson = JsonHelper.SerializeObjectByModel(
            new
            {
                succeeded = true,
                message,
                layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            },
            AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo(
            "[DiyPage.AI] ClosePage succeeded: pageName=" + pageName);
        return true;
    }

    /// <summary>
    /// Needs only a DIY page, not a selected tab. What stays open afterwards is up to
    /// CloseAllPageTabs, and the returned snapshot shows that state.
    /// </summary>
    public bool TryCloseAllAiPages(
        out string message,
        out string resultJson)
    {
        if (!_isDiyPage)
        {
            message = "当前页面不支持关闭自定义页签";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        CloseAllPageTabs();
        message = "已关闭所有页面";
        resultJson = JsonHelper.SerializeObjectByModel(
            new
            {
                succeeded = true,
                message,
                layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
            },
            AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo("[DiyPage.AI] CloseAllPages succeeded");
        return true;
    }

    #endregion

    #region AI 布局结构修改
    /// <summary>
    /// Pushes one entry for the whole tab list, not just the tab being edited. Each entry is an
    /// array of persistence tabs whose roots went through CloneNode instead of being the live
    /// trees. Every AI layout edit calls this right before changing anything.
    /// </summary>
    private void PushAiUndoSnapshot()
    {
        _aiUndoStack.Push(_tabs
            .Select(tab => CreatePersistenceTab(tab, DiyLayoutCloneHelper.CloneNode(tab.Root)))
            .ToArray());
    }

    /// <summary>
    /// Runs after a mutation. With no ValidateLoadedLayout delegate configured, every change is
    /// accepted. Otherwise a false from the validator for the tab's new root triggers an undo, and
    /// operation names the action in the message shown to the user.
    /// </summary>
    private bool TryAcceptAiMutation(
        DiyPageTabData tabData,
        string operation,
        out string message)
    {
        if (_options.ValidateLoadedLayout == null ||
            _options.ValidateLoadedLayout.Invoke(tabData.Root))
        {
            message = string.Empty;
            return true;
        }

        // Each mutating method pushes a snapshot just before its change, so the pre-change state
        // is on top of _aiUndoStack when this undo runs. The message says whether the rollback
        // itself worked.
        var rolledBack = TryUndoAiLayout(out _, out _);
        message = rolledBack
            ? operation + "会破坏当前页面的固定结构，操作已取消并回滚"
            : operation + "会破坏当前页面的固定结构，且回滚失败";
        return false;
    }

    /// <summary>
    /// Rebuilds every tab from persisted data: runtime state is cleared and _tabCount reset to 0
    /// before re-adding. Selector tabs are recreated empty. Workspace tabs get a CloneNode copy of
    /// their root, so the persisted list is not bound to the live trees.
    /// </summary>
    private void ApplyAiPersistedTabs(
        IReadOnlyList<DiyLayoutPersistenceTab> tabs)
    {
        ClearTabsAndRuntime();
        _tabCount = 0;
        foreach (var persistedTab in tabs)
        {
            if (persistedTab.Kind == DiyPageTabKind.TemplateSelector)
            {
                AddTemplateSelectorTab(false);
            }
            else
            {
                AddTab(DiyLayoutCloneHelper.CloneNode(persistedTab.Root));
            }
            // The name and template binding go to whatever GetSelectedTabData returns right after
            // the add, so the add must leave the new tab selected.
            var currentTab = GetSelectedTabData();
            if (currentTab != null)
            {
                SetTabName(currentTab, persistedTab.Name);
                ApplyPersistedTemplateBinding(currentTab, persistedTab);
            }
        }

        // An empty persisted list still leaves one tab. A DIY page gets a template selector, any
        // other page gets a tab with a null root.
        if (_tabs.Count == 0)
        {
            if (_isDiyPage)
            {
                AddTemplateSelectorTab(false);
            }
            else
            {
                AddTab(null);
            }
        }
    }

    /// <summary>
    /// Overload for callers that don't need the inserted node; it forwards with a discarded out
    /// value.
    /// </summary>
    private bool TryAiDockWidget(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        string widgetKey,
        string position,
        out string message)
    {
        return TryAiDockWidget(
            tabData,
            targetPanelId,
            targetIndex,
            widgetKey,
            position,
            out _,
            out message);
    }

    /// <summary>
    /// Docks a new widget next to, or as a tab inside, the resolved panel. On success insertedNode
    /// is the node the command created. It is null on every failure path, including a rollback.
    /// </summary>
    private bool TryAiDockWidget(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        string widgetKey,
        string position,
        out DiyLayoutNode? insertedNode,
        out string message)
    {
        insertedNode = null;
        if (string.IsNullOrWhiteSpace(widgetKey))
        {
            message = "widgetKey 不能为空";
            return false;
        }

        // Only keys in AIWidgetCatalog.All are accepted, so widgets outside that catalog can't be
        // added by AI even when DiyWidgetCatalog knows them.
        if (!AIWidgetCatalog.All.ContainsKey(widgetKey))
        {
            message = "未知组件 widgetKey: " + widgetKey;
            return false;
        }

        if (!TryResolveAiPanel(
                tabData,
                targetPanelId,
                targetIndex,
                out var targetNode,
                out message))
        {
            return false;
        }

        // A missing or unrecognized position falls back to Right. For example, null, "" and
        // "diagonal" all dock to the right.
        var dockPosition = ParseAiDockPosition(position, DockPosition.Right);
        // Pinned panels refuse only a merge into their tab stack. Docking beside a pinned panel in
        // one of the four directions is still allowed.
        if (dockPosition == DockPosition.Center && targetNode.IsPinned)
        {
            message = "锁定面板不接受 AI 组件并入，请选择其它面板或方向";
            return false;
        }

        // A panel with no tabs can only be filled, so any direction becomes Center. For example,
        // "left" on an empty panel puts the widget into that panel.
        if (targetNode.Tabs.Count == 0 && dockPosition != DockPosition.Center)
        {
            dockPosition = DockPosition.Center;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(new DockWidgetCommand(
            targetNode,
            dockPosition,
            widgetKey,
            DiyWidgetCatalog.GetDisplayName(widgetKey)));
        if (!result.Succeeded)
        {
            message = "组件停靠失败";
            return false;
        }

        // The command result may have replaced the tab's root node, and this coordinator call
        // carries that change into tabData before validation reads tabData.Root.
        DiyTabTopologyCoordinator.TryApplyRootMutation(
            tabData,
            result,
            ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "添加组件", out message))
        {
            insertedNode = null;
            return false;
        }

        insertedNode = result.InsertedNode;
        message = "已将 " + DiyWidgetCatalog.GetDisplayName(widgetKey) +
                  " 停靠到 " + DescribeDockPosition(dockPosition);
        return true;
    }

    /// <summary>
    /// Moves one panel next to another, or merges it into the other's tab stack with Center. Both
    /// panels must be in the same tab, so the move mutation gets tabData as both source and target.
    /// </summary>
    private bool TryAiMovePanel(
        DiyPageTabData tabData,
        string sourcePanelId,
        int? sourceIndex,
        string targetPanelId,
        int? targetIndex,
        string position,
        out string message)
    {
        // Because of short-circuiting, a failed source lookup skips the target lookup, and message
        // explains whichever lookup failed.
        if (!TryResolveAiPanel(
                tabData,
                sourcePanelId,
                sourceIndex,
                out var source,
                out message) ||
            !TryResolveAiPanel(
                tabData,
                targetPanelId,
                targetIndex,
                out var target,
                out message))
        {
            return false;
        }

        if (source == target)
        {
            message = "源面板和目标面板不能相同";
            return false;
        }

        // Here an unknown or missing position defaults to Center, a merge, unlike docking, which
        // defaults to Right.
        var dockPosition = ParseAiDockPosition(position, DockPosition.Center);
        // A pinned source can never move. A pinned target blocks only a merge, not placing the
        // source beside it.
        if (source.IsPinned || (dockPosition == DockPosition.Center && target.IsPinned))
        {
            message = "锁定面板不支持 AI 移动或合并";
            return false;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(new MovePanelCommand(source, target, dockPosition));
        if (!result.Succeeded)
        {
            message = "面板移动失败";
            return false;
        }

        DiyTabTopologyCoordinator.ApplyMoveMutation(
            tabData,
            tabData,
            result,
            ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "移动面板", out message))
        {
            return false;
        }

        // After a merge the target shows a different tab set, so its transient state and cached
        // widget are dropped and the panel is rebuilt.
        if (dockPosition == DockPosition.Center)
        {
            ResetPanelTransientState(target);
            DisposeCachedWidget(target);
            RefreshPanel(target, true, true);
        }

        message = dockPosition == DockPosition.Center
            ? "已将面板合并为 Tab"
            : "已移动面板到" + DescribeDockPosition(dockPosition);
        return true;
    }

    /// <summary>
    /// Sets the ratio of a split. With a target panel given, that is the panel's parent. Without
    /// one, it is the first split EnumerateAiSplits yields for the tab's root.
    /// </summary>
    private bool TryAiSetSplitRatio(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        double? ratio,
        out string message)
    {
        if (!ratio.HasValue)
        {
            message = "ratio 不能为空";
            return false;
        }

        DiyLayoutNode split = null;
        if (!string.IsNullOrWhiteSpace(targetPanelId) || targetIndex.HasValue)
        {
            if (!TryResolveAiPanel(
                    tabData,
                    targetPanelId,
                    targetIndex,
                    out var targetNode,
                    out message))
            {
                return false;
            }

            // The parent may be null or not a split, for example when the panel is the root. The
            // type check below rejects both cases.
            split = targetNode.Parent;
        }
        else
        {
            split = EnumerateAiSplits(tabData.Root).FirstOrDefault();
        }

        if (split == null || split.Type != DiyLayoutNode.NodeType.Split)
        {
            message = "没有找到可调整比例的分割节点";
            return false;
        }

        PushAiUndoSnapshot();
        // The ratio is clamped to 0.05–0.95 so neither side collapses. For example, 1.2 is stored
        // as 0.95 and reported as "95:5", while 0.333 is reported as "33:67".
        split.SplitRatio = Math.Clamp(ratio.Value, 0.05d, 0.95d);
        DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "调整分割比例", out message))
        {
            return false;
        }

        message = $"已调整分割比例为 {Math.Round(split.SplitRatio * 100d)}:{Math.Round((1d - split.SplitRatio) * 100d)}";
        return true;
    }

    /// <summary>
    /// Switches the visible tab in one panel stack. tabIndex is zero-based here: bounds are left to
    /// SetActivePanelTabCommand, which reports failure through result.Succeeded.
    /// </summary>
    private bool TryAiSetActiveTab(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        int? tabIndex,
        out string message)
    {
        if (!tabIndex.HasValue)
        {
            message = "tabIndex 不能为空";
            return false;
        }

        if (!TryResolveAiPanel(
                tabData,
                targetPanelId,
                targetIndex,
                out var targetNode,
                out message))
        {
            return false;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(
            new SetActivePanelTabCommand(targetNode, tabIndex.Value));
        if (!result.Succeeded)
        {
            message = "切换 Tab 失败";
            return false;
        }

        DiyTabTopologyCoordinator.TryApplyRootMutation(
            tabData,
            result,
            ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "切换页签", out message))
        {
            return false;
        }

        // The message counts from one, so tabIndex 0 reads as the 1st tab.
        message = $"已切换到第 {tabIndex.Value + 1} 个 Tab";
        return true;
    }

    /// <summary>
    /// Sets or clears a panel's linkage group. Null is rejected, and an empty or whitespace string
    /// clears the group, setting GroupType to None.
    /// </summary>
    private bool TryAiSetGroup(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        string groupName,
        out string message)
    {
        // Pages that don't allow group switching, or that impose a fixed group policy, reject any
        // group change from AI.
        if (!_options.AllowGroupSwitching || _options.HasFixedGroupPolicy)
        {
            message = "当前页面不支持修改联动分组";
            return false;
        }

        if (groupName == null)
        {
            message = "groupName 不能为空；取消分组请传空字符串";
            return false;
        }

        var trimmedGroupName = groupName.Trim();
        var normalizedGroupName = DiyGroupNameHelper.NormalizeUsualGroupName(trimmedGroupName);
        // A non-empty input that normalizes to empty is invalid, not a request to clear. For
        // example, "abc" is rejected while "" clears the group.
        if (trimmedGroupName.Length > 0 && normalizedGroupName.Length == 0)
        {
            message = "groupName 只支持 1-9；取消分组请传空字符串";
            return false;
        }

        // Unlike the other edits, this one won't fall back to the first panel when no target is
        // given, so a group change always names its panel.
        if (string.IsNullOrWhiteSpace(targetPanelId) && !targetIndex.HasValue)
        {
            message = "set-group 必须提供 targetPanelId 或 targetIndex";
            return false;
        }

        if (!TryResolveAiPanel(
                tabData,
                targetPanelId,
                targetIndex,
                out var targetNode,
                out message))
        {
            return false;
        }

        PushAiUndoSnapshot();
        targetNode.GroupName = normalizedGroupName;
        targetNode.GroupType = normalizedGroupName.Length == 0
            ? WidgetGroupType.None
            : WidgetGroupType.Usual;
        // When the single panel can't be refreshed in place, the whole tab topology is refreshed
        // instead.
        if (!RefreshPanel(targetNode, true, false))
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        // Linkage needs a widget instance. The cached one is used if present, otherwise one is
        // resolved or created so the sync always has a target.
        _panelLinkageController.Sync(
            tabData.LayoutScopeHashCode,
            targetNode,
            targetNode.CachedWidget ?? ResolveOrCreateWidget(targetNode));
        if (!TryAcceptAiMutation(tabData, "修改联动分组", out message))
        {
            return false;
        }

        var panelTitle = targetNode.Title;
        message = normalizedGroupName.Length == 0
            ? "已取消 " + panelTitle + " 的联动分组"
            : "已将 " + panelTitle + " 设置为组 " + normalizedGroupName;
        return true;
    }

    /// <summary>
    /// Removes the visible entry of a panel through CloseCurrentPanelEntry. Pinned panels are
    /// refused.
    /// </summary>
    private bool TryAiRemovePanel(
        DiyPageTabData tabData,
        string targetPanelId,
        int? targetIndex,
        out string message)
    {
        if (!TryResolveAiPanel(
                tabData,
                targetPanelId,
                targetIndex,
                out var targetNode,
                out message))
        {
            return false;
        }

        if (targetNode.IsPinned)
        {
            message = "锁定面板不支持 AI 移除";
            return false;
        }

        // The display name is read before the close, because after it the active tab may be gone.
        // A panel with no active tab is reported by the generic word for panel.
        var activeTab = GetActiveTab(targetNode);
        var widgetName = activeTab != null
            ? DiyWidgetCatalog.GetDisplayName(activeTab.WidgetKey)
            : "面板";
        PushAiUndoSnapshot();
        CloseCurrentPanelEntry(tabData, targetNode);
        if (!TryAcceptAiMutation(tabData, "移除面板", out message))
        {
            return false;
        }

        message = "已移除 " + widgetName;
        return true;
    }

    private static bool FailAiLayoutEdit(string reason, out string message)
    {
        message = reason;
        return false;
    }

    /// <summary>
    /// Resolves a panel among the tab's containers in this order: a parseable GUID matching a
    /// PanelId, then an in-range index, then the first container, but only if neither id nor index
    /// was given. For example, an unparseable id with index 1 picks the second container. An
    /// unknown GUID with no index fails.
    /// </summary>
    private static bool TryResolveAiPanel(
        DiyPageTabData tabData,
        string panelId,
        int? index,
        out DiyLayoutNode node,
        out string message)
    {
        var containers = tabData.Root.EnumerateContainers().ToList();
        if (!string.IsNullOrWhiteSpace(panelId) &&
            Guid.TryParse(panelId, out var parsedPanelId))
        {
            node = containers.FirstOrDefault(item => item.PanelId == parsedPanelId)!;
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

        // The null-forgiving operator only silences the compiler. node may still be null when the
        // tab has no containers, and then the method fails.
        node = containers.FirstOrDefault()!;
        if (node != null && string.IsNullOrWhiteSpace(panelId) && !index.HasValue)
        {
            message = string.Empty;
            return true;
        }

        message = "没有找到目标面板";
        return false;
    }

    /// <summary>
    /// Input is trimmed and lowercased, so "LEFT " matches "left". The Chinese aliases are
    /// unaffected by lowercasing, and a null or unknown value returns defaultPosition.
    /// </summary>
    private static DockPosition ParseAiDockPosition(
        string value,
        DockPosition defaultPosition)
    {
        return (value?.Trim().ToLowerInvariant() ?? string.Empty) switch
        {
            "left" or "左边" or "左" => DockPosition.Left,
            "right" or "右边" or "右" => DockPosition.Right,
            "top" or "上方" or "上" => DockPosition.Top,
            "bottom" or "下方" or "下" => DockPosition.Bottom,
            "center" or "stack" or "tab" or "tabs" or "中间" or "叠放" =>
                DockPosition.Center,
            _ => defaultPosition
        };
    }

    /// <summary>
    /// Gives the Chinese wording used in success messages. Center is described as "Tab" because it
    /// stacks the widget into a tab.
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
    #endregion

    #region AI 布局导出
    /// <summary>
    /// Each static template operation gets its own new service instance instead of the page's
    /// _templateService field.
    /// </summary>
    private static DiyPageTemplateService CreateAiTemplateService()
    {
        return new DiyPageTemplateService();
    }

    /// <summary>
    /// Shared guard for the operations that edit the selected page. On failure tabData is null
    /// despite its non-nullable type and resultJson already holds the failure envelope. On success
    /// message and resultJson are empty, so callers must fill them.
    /// </summary>
    private bool TryGetCurrentAiWorkspaceTabForEditing(
        out DiyPageTabData tabData,
        out string message,
        out string resultJson)
    {
        tabData = null!;

        if (!_isDiyPage)
        {
            message = "当前页面不是自定义页，不支持此操作";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        tabData = GetSelectedTabData();
        if (tabData == null)
        {
            message = "当前页面没有激活标签";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        if (tabData.IsTemplateSelector)
        {
            message = "当前停留在模板选择页，不能直接执行此操作";
            resultJson = JsonHelper.SerializeObjectByModel(
                new { succeeded = false, message },
                AiLayoutJsonOptions);
            return false;
        }

        message = string.Empty;
        resultJson = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns the template whose name matches title in any category, or null for a blank title or
    /// no match.
    /// </summary>
    private DiyPageTemplateDefinition? TryResolveAiTemplateDefinition(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var service = CreateAiTemplateService();
        return service.TryGetTemplate(
            title,
            DiyPageTemplateCategory.All,
            out var matchedTemplate)
            ? matchedTemplate
            : null;
    }

    /// <summary>
    /// Turns the template selector tab into a workspace with the given root. Runtime is released
    /// before the root is swapped. The render area is cleared and IsTopologyInitialized reset so
    /// RefreshTabTopology rebuilds the controls from the new root, not the old ones.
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
    /// A matched template binds the tab to it, otherwise any binding is cleared with nulls. A
    /// non-blank title is then made unique against other tabs before it becomes the tab name.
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
            var uniqueName = GetUniqueTabName(title, tabData);
            SetTabName(tabData, uniqueName);
        }
    }

    /// <summary>
    /// Serializes a named template as { name, root }, with the root converted recursively by
    /// ExportAiNode.
    /// </summary>
    private static string BuildAiLayoutTemplateJson(
        string templateName,
        DiyLayoutNode root)
    {
        return JsonHelper.SerializeObjectByModel(
            new
            {
                name = templateName,
                root = ExportAiNode(root)
            },
            AiLayoutJsonOptions);
    }

    /// <summary>
    /// A split with both children becomes a split object with direction, ratio and both subtrees.
    /// Any other node, including a split missing a child, is exported as a tab stack with its tab
    /// list.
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
                direction = node.Direction == Avalonia.Controls.Orientation.Horizontal
                    ? "horizontal"
                    : "vertical",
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
                isLinkSecurity = tab.IsLinkSecurity,
                isLinkTime = tab.IsLinkTime,
                widgetConfigJson = tab.WidgetConfigJson
            }).ToArray()
        };
    }

    /// <summary>
    /// Describes one displayed panel for AI: its runtime bounds, the share of the tab's render area
    /// it covers, size flags, the active tab's settings and, if the widget provides one, its AI
    /// state.
    /// </summary>
    private object ExportDisplayedWidgetNode(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        int index)
    {
        // ActiveTabIndex is clamped into range, so an index of 5 in a three-tab panel picks the
        // third tab. An empty panel has no active tab.
        var activeTab = node.Tabs.Count == 0
            ? null
            : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
        // runtimeState is null for a panel with no entry in _panelControls. The bounds then export
        // as null and the occupancy as 0.
        _panelControls.TryGetValue(node, out var runtimeState);
        // The floor of 1 prevents division by zero when the render area has not been laid out yet.
        var viewportArea = Math.Max(
            1d,
            tabData.RenderArea.Bounds.Width * tabData.RenderArea.Bounds.Height);
        var renderedArea = runtimeState == null
            ? 0d
            : runtimeState.Border.Bounds.Width * runtimeState.Border.Bounds.Height;
        JsonElement? aiState = null;
        if (node.CachedWidget is IAICapableWidget aiProvider)
        {
            try
            {
                aiState = JsonHelper.ParseDocument(aiProvider.GetAIStateJson()).RootElement;
            }
            catch
            {
                // AI 状态快照是可选增强信息，不能让导出因为单个组件异常而失败。
            }
        }
        return new
        {
            index,
            panelId = node.PanelId,
            renderBounds = runtimeState == null
                ? null
                : ExportBounds(runtimeState.Border.Bounds),
            contentBounds = runtimeState == null
                ? null
                : ExportBounds(runtimeState.Content.Bounds),
            screenOccupancyPercent = Math.Round(
                renderedArea / viewportArea * 100d,
                2),
            isNarrow = runtimeState != null &&
                       runtimeState.Border.Bounds.Width > 0d &&
                       runtimeState.Border.Bounds.Width < 280d,
            isShort = runtimeState != null &&
                      runtimeState.Border.Bounds.Height > 0d &&
                      runtimeState.Border.Bounds.Height < 180d,
            activeTabIndex = node.ActiveTabIndex,
            widgetKey = activeTab?.WidgetKey ?? string.Empty,
            title = activeTab?.Title ?? node.Title,
            groupName = activeTab?.GroupName ?? node.GroupName,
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
                isActive = activeTab != null && tab == activeTab,
                widgetConfigJson = tab.WidgetConfigJson
            }).ToArray()
        };
    }

    /// <summary>
    /// Rounds each coordinate and size through NormalizeSnapshotMetric so snapshot values stay
    /// short and finite.
    /// </summary>
    private static object? ExportBounds(Avalonia.Rect bounds)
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
    /// NaN and infinities become 0, since they can't be written as JSON numbers. Finite values keep
    /// one decimal, so 123.456 becomes 123.5.
    /// </summary>
    private static double NormalizeSnapshotMetric(double value)
    {
        return double.IsFinite(value) ? Math.Round(value, 1) : 0d;
    }

    #endregion
}
