/*
 * Implements the AI-facing layout commands of the page: static template commands (list, save,
 * delete, rename, duplicate), instance page commands (apply a template, save, rename, duplicate,
 * close), and private helpers that change one tab's layout tree (dock, move, split ratio, active
 * tab, linkage group). The static commands build a new DiyPageTemplateService from the
 * configuration on each call. The instance commands work on the live tabs and add a fresh layout
 * snapshot to their success JSON. Every public command returns a bool and sets both a human
 * message and a JSON result serialized with AiLayoutJsonOptions that carries a success flag. The
 * tree-changing helpers push an undo snapshot before changing anything. After the change,
 * TryAcceptAiMutation validates the result and rolls back if needed. The commands that take a
 * target page name first switch to that page through TryActivateAiPage, then run the matching
 * current-page command.
 */
namespace GalvaRia.Workspace.DiyPage;

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.Quote;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;
using WidgetGroupType = GalvaRia.Interface.DiyPage.WidgetGroupType;
using DiyLayoutPersistenceTab = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceTab;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// Lists every non-blank template from all categories, together with its source category in
    /// lowercase and its layout.
    /// </summary>
    public static string ListAiLayoutTemplates(WorkspaceConfiguration configuration)
    {
        var service = new DiyPageTemplateService(configuration);
        var templates = service.GetTemplates(DiyPageTemplateCategory.All).Where(item => !item.IsBlank).Select(item =>
        {
            // Each template's root is turned into the same JSON form that the AI apply path
            // accepts. A listed layout can therefore be fed straight back into
            // TryApplyAiLayoutTemplate.
            var json = BuildAiLayoutTemplateJson(item.Name, item.Root);
            // The built JSON is parsed back into a JsonElement so the layout is embedded as a
            // nested object in the output, rather than as an escaped string inside a string
            // property.
            var payload = JsonHelper.ParseDocument(json).RootElement;
            return new
            {
                item.Name,
                Category = item.Source.ToString().ToLowerInvariant(),
                Layout = payload
            };
        }).ToArray();

        // The array is wrapped in an object, so the result is always a single JSON object with a
        // templates property, even when no templates exist.
        return JsonHelper.SerializeObjectByModel(new
        {
            templates
        }, AiLayoutJsonOptions);
    }

    /// <summary>
    /// Saves caller-supplied layout JSON as a user template under the trimmed name. The name is
    /// checked first, then the JSON is validated, and the template is stored only if validation
    /// produced no errors and a root node.
    /// </summary>
    public static bool TrySaveAiLayoutTemplate(WorkspaceConfiguration configuration, string templateName, string templateJson,
        out string message, out string resultJson)
    {
        // This check runs before the try block. Every later templateName.Trim() call, including
        // the one in the catch handler, therefore runs on a non-null name.
        if (string.IsNullOrWhiteSpace(templateName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var validation = ValidateAiLayoutTemplateCore(templateJson, out var root, out _);
            // Warnings alone do not block saving; only errors or a missing root do. Both lists go
            // back in the rejection JSON so the caller can correct the template.
            if (validation.Errors.Count > 0 || root == null)
            {
                message = "保存布局模板失败：模板校验未通过";
                resultJson = JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    message,
                    errors = validation.Errors,
                    warnings = validation.Warnings
                }, AiLayoutJsonOptions);
                LogHelper.Quote.LogWarn($"{AiLayoutLogPrefix} SaveTemplate rejected: templateName={templateName.Trim()}, errors={string.Join(" | ", validation.Errors)}");
                return false;
            }

            var service = new DiyPageTemplateService(configuration);
            service.SaveUserTemplate(templateName.Trim(), root);
            message = "已保存布局模板 " + templateName.Trim();
            // The count covers only the user ("Mine") category and is read after the save, so it
            // reports the state the save left behind.
            var totalCount = service.GetTemplates(DiyPageTemplateCategory.Mine).Count;
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                totalCount
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} SaveTemplate succeeded: templateName={templateName.Trim()}, totalCount={totalCount}");
            return true;
        }
        catch (Exception ex)
        {
            message = "保存布局模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogError($"{AiLayoutLogPrefix} SaveTemplate failed: templateName={templateName.Trim()}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Deletes a user template by its trimmed name. A false return from DeleteUserTemplate is
    /// reported as "no deletable user template found", so this method cannot remove a template that
    /// is not a user template.
    /// </summary>
    public static bool TryDeleteAiLayoutTemplate(WorkspaceConfiguration configuration, string templateName, out string message, out string resultJson)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var service = new DiyPageTemplateService(configuration);
            if (!service.DeleteUserTemplate(templateName.Trim()))
            {
                message = "未找到可删除的用户模板 " + templateName.Trim();
                resultJson = JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    message
                }, AiLayoutJsonOptions);
                LogHelper.Quote.LogWarn("[DiyPage.AI] DeleteTemplate rejected: templateName=" + templateName.Trim());
                return false;
            }

            // The remaining user-template count is read after the delete, so the reply shows the
            // count left.
            var totalCount = service.GetTemplates(DiyPageTemplateCategory.Mine).Count;
            message = "已删除模板 " + templateName.Trim();
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                totalCount
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} DeleteTemplate succeeded: templateName={templateName.Trim()}, totalCount={totalCount}");
            return true;
        }
        catch (Exception ex)
        {
            message = "删除布局模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogError($"{AiLayoutLogPrefix} DeleteTemplate failed: templateName={templateName.Trim()}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Looks up the template by trimmed name across all categories. A blank template is sent to its
    /// own path. Any other template is turned into layout JSON and passed through
    /// TryApplyAiLayoutTemplate, so named templates go through the same validation and apply path
    /// as AI-written JSON.
    /// </summary>
    public bool TryApplyNamedAiLayoutTemplate(string templateName, bool replace, out string message, out string resultJson)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        var templateService = CreateAiTemplateService();
        // includeBlank is true here, so blank templates can be applied.
        // TryDuplicateAiLayoutTemplate passes false, so blank templates can never be copied.
        if (!templateService.TryGetTemplate(templateName.Trim(), DiyPageTemplateCategory.All, out var template, includeBlank: true) || template == null)
        {
            message = "未找到模板 " + templateName.Trim();
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        if (template.IsBlank)
        {
            return TryApplyBlankNamedAiTemplate(template, replace, out message, out resultJson);
        }

        var json = BuildAiLayoutTemplateJson(template.Name, template.Root);
        return TryApplyAiLayoutTemplate(json, replace, out message, out resultJson);
    }

    /// <summary>
    /// Applies a blank template, which only a custom page supports. With replace false, the blank
    /// layout goes into a new template-selector tab. With replace true, the current tab is reused.
    /// </summary>
    private bool TryApplyBlankNamedAiTemplate(DiyPageTemplateDefinition template, bool replace, out string message, out string resultJson)
    {
        if (!_isDiyPage)
        {
            message = "空白页模板只支持自定义页面";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        var currentTab = GetSelectedTabData();
        // With replace false and a real page selected, a selector tab is added to hold the blank
        // layout instead of overwriting the open page.
        if (!replace && currentTab != null && !currentTab.IsTemplateSelector)
        {
            AddTemplateSelectorTab();
            currentTab = GetSelectedTabData();
            // A selected tab that is still not a selector after AddTemplateSelectorTab means no
            // tab was added. The method fails instead of overwriting the page the caller asked to
            // keep.
            if (currentTab != null && !currentTab.IsTemplateSelector)
            {
                message = "自定义页面数量已达上限";
                resultJson = JsonHelper.SerializeObjectByModel(new
                {
                    success = false,
                    message
                }, AiLayoutJsonOptions);
                return false;
            }
        }

        // This case covers an empty page in either mode: with no selected tab, a selector tab is
        // created to receive the template.
        if (currentTab == null)
        {
            AddTemplateSelectorTab();
            currentTab = GetSelectedTabData();
        }

        if (currentTab == null)
        {
            message = "自定义页面创建失败";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = false,
                message
            }, AiLayoutJsonOptions);
            return false;
        }

        ApplyTemplateToTab(currentTab, template);
        message = replace ? "已应用空白页并替换当前布局" : "已创建空白布局页";
        // The reply embeds a snapshot taken after the template was applied, so the caller sees the
        // resulting layout.
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        return true;
    }

    /// <summary>
    /// Saves the current editable tab as a new template. TryGetCurrentAiWorkspaceTabForEditing
    /// fills message and resultJson itself when no tab can be edited. A null name is treated as
    /// empty and rejected.
    /// </summary>
    public bool TrySaveCurrentAiLayoutTemplateAs(string templateName, out string message, out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(out var currentTab, out message, out resultJson))
        {
            return false;
        }

        var trimmedName = (templateName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        // The new name must not clash with any existing template or with a tab name checked
        // through IsDuplicateTabName. Template names and page names therefore share one set of
        // names here.
        if (_templateService.HasTemplateName(trimmedName) || IsDuplicateTabName(trimmedName, currentTab))
        {
            message = "模板名称 " + trimmedName + " 已存在";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        SavePageTemplate(currentTab, trimmedName);
        message = "已另存为模板 " + trimmedName;
        // boundTemplateName is read from the tab after SavePageTemplate, so the reply reflects
        // whatever binding the save left on the tab.
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            boundTemplateName = currentTab.BoundTemplateName,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} SaveTemplateAs succeeded: templateName={trimmedName}, tab={currentTab.Name}");
        return true;
    }

    /// <summary>
    /// Overwrites the template the current tab is bound to. CanSaveBoundTemplate decides whether
    /// such a template exists and may be overwritten; otherwise nothing is written.
    /// </summary>
    public bool TrySaveCurrentBoundAiTemplate(out string message, out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(out var currentTab, out message, out resultJson))
        {
            return false;
        }

        if (!CanSaveBoundTemplate(currentTab))
        {
            message = "当前页面未绑定可覆盖保存的用户模板";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        SaveBoundTemplate(currentTab);
        message = "已保存模板 " + currentTab.BoundTemplateName;
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            boundTemplateName = currentTab.BoundTemplateName,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} SaveCurrentTemplate succeeded: templateName={currentTab.BoundTemplateName}, tab={currentTab.Name}");
        return true;
    }

    /// <summary>
    /// Renames a user template. Both names are null-safe and trimmed. The new name is checked
    /// against all templates before renaming, so a rename can never overwrite another template.
    /// Renaming "A" to "A" fails with "already exists", because the check finds "A" itself.
    /// </summary>
    public static bool TryRenameAiLayoutTemplate(WorkspaceConfiguration configuration, string templateName, string newTemplateName, out string message, out string resultJson)
    {
        var trimmedTemplateName = (templateName ?? string.Empty).Trim();
        var trimmedNewTemplateName = (newTemplateName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedTemplateName) || string.IsNullOrWhiteSpace(trimmedNewTemplateName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var service = new DiyPageTemplateService(configuration);
            if (service.HasTemplateName(trimmedNewTemplateName))
            {
                message = "模板名称 " + trimmedNewTemplateName + " 已存在";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // A false return covers both a missing source and a source that is not a user
            // template, and the caller gets the same not-found message for either.
            if (!service.RenameUserTemplate(trimmedTemplateName, trimmedNewTemplateName))
            {
                message = "未找到可重命名的用户模板 " + trimmedTemplateName;
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            message = "已将模板 " + trimmedTemplateName + " 重命名为 " + trimmedNewTemplateName;
            resultJson = JsonHelper.SerializeObjectByModel(new { success = true, message }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} RenameTemplate succeeded: from={trimmedTemplateName}, to={trimmedNewTemplateName}");
            return true;
        }
        catch (Exception ex)
        {
            message = "重命名模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            LogHelper.Quote.LogError($"{AiLayoutLogPrefix} RenameTemplate failed: from={trimmedTemplateName}, to={trimmedNewTemplateName}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Copies any non-blank template from any category into a new user template. The checks run in
    /// order: empty names, a taken new name, then a missing source.
    /// </summary>
    public static bool TryDuplicateAiLayoutTemplate(WorkspaceConfiguration configuration, string templateName, string newTemplateName, out string message, out string resultJson)
    {
        var trimmedTemplateName = (templateName ?? string.Empty).Trim();
        var trimmedNewTemplateName = (newTemplateName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedTemplateName) || string.IsNullOrWhiteSpace(trimmedNewTemplateName))
        {
            message = "模板名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        try
        {
            var service = new DiyPageTemplateService(configuration);
            if (service.HasTemplateName(trimmedNewTemplateName))
            {
                message = "模板名称 " + trimmedNewTemplateName + " 已存在";
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            if (!service.TryGetTemplate(trimmedTemplateName, DiyPageTemplateCategory.All, out var template, includeBlank: false) || template == null)
            {
                message = "未找到模板 " + trimmedTemplateName;
                resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
                return false;
            }

            // The source root is passed through DiyLayoutCloneHelper.CloneNode before saving, so
            // the new template gets its own tree instead of sharing nodes with the source
            // definition.
            service.SaveUserTemplate(trimmedNewTemplateName, DiyLayoutCloneHelper.CloneNode(template.Root));
            var totalCount = service.GetTemplates(DiyPageTemplateCategory.Mine).Count;
            message = "已复制模板 " + trimmedTemplateName + " 为 " + trimmedNewTemplateName;
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                totalCount
            }, AiLayoutJsonOptions);
            LogHelper.Quote.LogInfo($"{AiLayoutLogPrefix} DuplicateTemplate succeeded: from={trimmedTemplateName}, to={trimmedNewTemplateName}");
            return true;
        }
        catch (Exception ex)
        {
            message = "复制模板失败: " + ex.Message;
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            LogHelper.Quote.LogError($"{AiLayoutLogPrefix} DuplicateTemplate failed: from={trimmedTemplateName}, to={trimmedNewTemplateName}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Renames the current editable tab. The name is trimmed and then passed through TrimTabName,
    /// and the empty check runs on that result, so the stored name is the value TrimTabName
    /// returns.
    /// </summary>
    public bool TryRenameCurrentAiPage(string pageName, out string message, out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(out var currentTab, out message, out resultJson))
        {
            return false;
        }

        var trimmedPageName = TrimTabName((pageName ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(trimmedPageName))
        {
            message = "页面名称不能为空";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        // A page name is rejected if another tab already has it or if it equals any template name.
        // This matches the rule used for saving templates, so the two sets of names stay apart.
        if (IsDuplicateTabName(trimmedPageName, currentTab) || _templateService.HasTemplateName(trimmedPageName))
        {
            message = "页面名称 " + trimmedPageName + " 已存在";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        SetTabName(currentTab, trimmedPageName);
        // SaveLayout runs right after the name change and before the snapshot is taken, so the
        // reply and the stored layout both carry the new name.
        SaveLayout();
        message = "已重命名页面为 " + trimmedPageName;
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"[DiyPage.AI] RenamePage succeeded: pageName={trimmedPageName}");
        return true;
    }

    /// <summary>
    /// When targetPageName is null or blank, TryActivateAiPage succeeds without switching tabs, and
    /// the current page is renamed. Otherwise the named page is selected first. The duplicate and
    /// close variants below follow the same pattern.
    /// </summary>
    public bool TryRenameAiPage(string pageName, string targetPageName, out string message, out string resultJson)
    {
        if (!TryActivateAiPage(targetPageName, out message, out resultJson))
        {
            return false;
        }

        return TryRenameCurrentAiPage(pageName, out message, out resultJson);
    }

    public bool TryDuplicateCurrentAiPage(out string message, out string resultJson)
    {
        if (!TryGetCurrentAiWorkspaceTabForEditing(out var currentTab, out message, out resultJson))
        {
            return false;
        }

        // The source name is logged from currentTab after DuplicatePageTab, so it names the tab
        // that was copied.
        DuplicatePageTab(currentTab);
        message = "已复制当前页面";
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo($"[DiyPage.AI] DuplicatePage succeeded: source={currentTab.Name}");
        return true;
    }

    public bool TryDuplicateAiPage(string targetPageName, out string message, out string resultJson)
    {
        if (!TryActivateAiPage(targetPageName, out message, out resultJson))
        {
            return false;
        }

        return TryDuplicateCurrentAiPage(out message, out resultJson);
    }

    /// <summary>
    /// Closes the selected tab of a custom page. Fixed tabs are refused, and a page with no
    /// selected tab is reported as such.
    /// </summary>
    public bool TryCloseCurrentAiPage(out string message, out string resultJson)
    {
        if (!_isDiyPage)
        {
            message = "当前页面不支持关闭自定义页签";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        var currentTab = GetSelectedTabData();
        if (currentTab == null)
        {
            message = "当前页面没有激活标签";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        if (currentTab.IsFixedTab)
        {
            message = "固定页签不支持该操作";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        // The name is captured before ClosePageTab, because the tab is gone afterwards and the
        // message and log still need it.
        var tabName = currentTab.Name;
        ClosePageTab(currentTab, true);
        message = "已关闭页面 " + tabName;
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo("[DiyPage.AI] ClosePage succeeded: pageName=" + tabName);
        return true;
    }

    public bool TryCloseAiPage(string targetPageName, out string message, out string resultJson)
    {
        if (!TryActivateAiPage(targetPageName, out message, out resultJson))
        {
            return false;
        }

        return TryCloseCurrentAiPage(out message, out resultJson);
    }

    /// <summary>
    /// Selects the first non-selector tab whose name equals the trimmed target using an ordinal,
    /// case-sensitive comparison. A blank target succeeds with empty message and JSON. Callers
    /// always overwrite those with the result of the command they run next.
    /// </summary>
    private bool TryActivateAiPage(string? targetPageName, out string message, out string resultJson)
    {
        if (string.IsNullOrWhiteSpace(targetPageName))
        {
            message = string.Empty;
            resultJson = string.Empty;
            return true;
        }

        var normalizedTarget = targetPageName.Trim();
        // Template-selector tabs never match. As an example, target " Page1" is trimmed and
        // matches a tab named "Page1", but "page1" does not match.
        var index = _tabs.FindIndex(tab => !tab.IsTemplateSelector && string.Equals(tab.Name, normalizedTarget, StringComparison.Ordinal));
        if (index < 0)
        {
            message = "未找到自定义页面 " + normalizedTarget;
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        // The index found in _tabs is used directly as the tab control's SelectedIndex. This
        // relies on _tabs and the control's items staying in the same order.
        _tabControl.SelectedIndex = index;
        var tabData = _tabs[index];
        // A tab that has not been shown yet may lack a built topology. It is refreshed here so the
        // commands that follow can resolve its panels.
        if (!tabData.IsTopologyInitialized)
        {
            RefreshTabTopology(tabData);
        }

        message = string.Empty;
        resultJson = string.Empty;
        return true;
    }

    /// <summary>
    /// Closes every page of a custom page through CloseAllPageTabs. Unlike TryCloseCurrentAiPage,
    /// no fixed-tab check happens here. The reply carries the layout left after closing.
    /// </summary>
    public bool TryCloseAllAiPages(out string message, out string resultJson)
    {
        if (!_isDiyPage)
        {
            message = "当前页面不支持关闭自定义页签";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message }, AiLayoutJsonOptions);
            return false;
        }

        CloseAllPageTabs();
        message = "已关闭所有页面";
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            success = true,
            message,
            layout = JsonHelper.ParseDocument(GetAiLayoutSnapshot()).RootElement
        }, AiLayoutJsonOptions);
        LogHelper.Quote.LogInfo("[DiyPage.AI] CloseAllPages succeeded");
        return true;
    }

    private void PushAiUndoSnapshot()
    {
        // Captures every tab, including selector tabs, with each root deep-cloned. Later changes
        // to the live trees therefore cannot alter the snapshot. Callers push this immediately
        // before a change so that TryUndoAiLayout can return to the state before it.
        _aiUndoStack.Push(new AiLayoutUndoSnapshot(_tabs.Select(tab => CreatePersistenceTab(tab, DiyLayoutCloneHelper.CloneNode(tab.Root))).ToArray()));
    }

    /// <summary>
    /// Accepts a change when no ValidateLoadedLayout callback is configured, or when that callback
    /// approves the tab's new root. Otherwise the change is rolled back through TryUndoAiLayout.
    /// The message says whether the rollback worked, and the method returns false either way.
    /// </summary>
    private bool TryAcceptAiMutation(DiyPageTabData tabData, string operation, out string message)
    {
        if (_options.ValidateLoadedLayout is not { } validateLoadedLayout || validateLoadedLayout(tabData.Root))
        {
            message = string.Empty;
            return true;
        }

        var rolledBack = TryUndoAiLayout(out _, out _);
        message = rolledBack
            ? operation + "会破坏当前页面的固定结构，操作已取消并回滚"
            : operation + "会破坏当前页面的固定结构，且回滚失败";
        return false;
    }

    /// <summary>
    /// Rebuilds all tabs from persisted snapshots. Existing tabs and their runtime state are
    /// cleared, then each snapshot is recreated in order as either a selector tab or a real tab,
    /// and its name and template binding are restored.
    /// </summary>
    private void ApplyAiPersistedTabs(IReadOnlyList<DiyLayoutPersistenceTab> tabs)
    {
        ClearTabsAndRuntime();
        // The tab counter is reset so the rebuilt tabs count from zero again and not on top of the
        // cleared ones.
        _tabCount = 0;
        foreach (var persistedTab in tabs)
        {
            if (persistedTab.Kind == DiyPageTabKind.TemplateSelector)
            {
                AddTemplateSelectorTab();
            }
            else
            {
                // The persisted root is cloned so the restored tab does not share nodes with the
                // snapshot. The snapshot object can then be used again without being changed by
                // later edits.
                AddTab(DiyLayoutCloneHelper.CloneNode(persistedTab.Root));
            }

            // This relies on the tab just added being the selected one. The name and binding from
            // the snapshot are applied to whatever tab is selected.
            var created = GetSelectedTabData();
            if (created != null)
            {
                SetTabName(created, persistedTab.Name);
                ApplyPersistedTemplateBinding(created, persistedTab);
            }
        }

        // An empty snapshot list still leaves one tab: a selector tab on a custom page, otherwise
        // a default tab.
        if (_tabs.Count == 0)
        {
            if (_isDiyPage)
            {
                AddTemplateSelectorTab();
            }
            else
            {
                AddTab();
            }
        }
    }
    /// <summary>
    /// Overload for callers that do not need the inserted node.
    /// </summary>
    private bool TryAiDockWidget(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, string widgetKey, string position, out string message)
        => TryAiDockWidget(tabData, targetPanelId, targetIndex, widgetKey, position, out _, out message);

    /// <summary>
    /// Docks a widget next to or into a panel. The checks run in order: key present, key known to
    /// AIWidgetCatalog, widget allowed in this workspace, then the target panel resolves.
    /// insertedNode is set only when the change has passed validation, so on any failure it is
    /// null.
    /// </summary>
    private bool TryAiDockWidget(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, string widgetKey, string position, out DiyLayoutNode? insertedNode, out string message)
    {
        insertedNode = null;
        if (string.IsNullOrWhiteSpace(widgetKey))
        {
            message = "widgetKey 不能为空";
            return false;
        }

        if (!AIWidgetCatalog.All.ContainsKey(widgetKey))
        {
            message = "未知组件 widgetKey: " + widgetKey;
            return false;
        }

        if (!CanAddWidget(widgetKey))
        {
            message = "当前工作区不支持此组件";
            return false;
        }

        if (!TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var targetNode, out message))
        {
            return false;
        }

        // Right is passed as the default here. TryAiMovePanel passes Center, so a missing position
        // splits when docking but merges when moving.
        var dockPosition = ParseAiDockPosition(position, DockPosition.Right);
        if (dockPosition == DockPosition.Center && targetNode.IsPinned)
        {
            message = "锁定面板不接受 AI 组件并入，请选择其它面板或方向";
            return false;
        }

        // An empty panel always receives the widget in its center. As an example, "left" against a
        // panel with zero tabs becomes Center, so the widget fills that panel.
        if (targetNode.Tabs.Count == 0 && dockPosition != DockPosition.Center)
        {
            dockPosition = DockPosition.Center;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(new DockWidgetCommand(targetNode, dockPosition, widgetKey,
            DiyWidgetCatalog.GetDisplayName(widgetKey)));
        if (!result.Succeeded)
        {
            message = "组件停靠失败";
            return false;
        }

        // RefreshPanel is called only for Center docking, because the && stops evaluation
        // otherwise. Side docking, or a failed in-place refresh, falls through to the coordinator
        // so the changed tree is rebuilt.
        var inPlaceRefreshed = dockPosition == DockPosition.Center && RefreshPanel(targetNode);
        if (!inPlaceRefreshed)
        {
            DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, result, ApplyPagePolicy);
        }

        if (!TryAcceptAiMutation(tabData, "添加组件", out message))
        {
            insertedNode = null;
            return false;
        }

        insertedNode = result.InsertedNode;
        message = "已将 " + DiyWidgetCatalog.GetDisplayName(widgetKey) + " 停靠到 " + DescribeDockPosition(dockPosition);
        return true;
    }

    private bool TryAiMovePanel(DiyPageTabData tabData, string? sourcePanelId, int? sourceIndex, string? targetPanelId, int? targetIndex, string position, out string message)
    {
        // Because of the ||, a failed source lookup keeps its own message and the target is not
        // resolved at all.
        if (!TryResolveAiPanel(tabData, sourcePanelId, sourceIndex, out var sourceNode, out message) ||
            !TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var targetNode, out message))
        {
            return false;
        }

        if (ReferenceEquals(sourceNode, targetNode))
        {
            message = "源面板和目标面板不能相同";
            return false;
        }

        // A pinned source can never be moved. A pinned target refuses only a Center merge; docking
        // beside it is still allowed.
        var dockPosition = ParseAiDockPosition(position, DockPosition.Center);
        if (sourceNode.IsPinned || (dockPosition == DockPosition.Center && targetNode.IsPinned))
        {
            message = "锁定面板不支持 AI 移动或合并";
            return false;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(new MovePanelCommand(sourceNode, targetNode, dockPosition));
        if (!result.Succeeded)
        {
            message = "面板移动失败";
            return false;
        }

        DiyTabTopologyCoordinator.ApplyMoveMutation(tabData, tabData, result, ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "移动面板", out message))
        {
            return false;
        }

        // After a merge the target's transient state and cached widget are dropped and the panel
        // is refreshed, so it is rebuilt with its new set of tabs. This runs only once validation
        // has accepted the move.
        if (dockPosition == DockPosition.Center)
        {
            ResetPanelTransientState(targetNode);
            DisposeCachedWidget(targetNode);
            RefreshPanel(targetNode);
        }

        message = dockPosition == DockPosition.Center
            ? "已将面板合并为 Tab"
            : "已移动面板到" + DescribeDockPosition(dockPosition);
        return true;
    }

    /// <summary>
    /// Sets a split ratio. When a panel is named, the split is that panel's parent; otherwise the
    /// first split from EnumerateAiSplits on the tab's root is used. A panel at the root, which has
    /// no split parent, fails.
    /// </summary>
    private bool TryAiSetSplitRatio(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, double? ratio, out string message)
    {
        if (ratio == null)
        {
            message = "ratio 不能为空";
            return false;
        }

        DiyLayoutNode? splitNode = null;
        if (!string.IsNullOrWhiteSpace(targetPanelId) || targetIndex != null)
        {
            if (!TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var panel, out message))
            {
                return false;
            }

            splitNode = panel.Parent;
        }
        else
        {
            splitNode = EnumerateAiSplits(tabData.Root).FirstOrDefault();
        }

        if (splitNode == null || splitNode.Type != DiyLayoutNode.NodeType.Split)
        {
            message = "没有找到可调整比例的分割节点";
            return false;
        }

        PushAiUndoSnapshot();
        // The ratio is clamped to 0.05–0.95. For example, 1.2 becomes 0.95 and produces the
        // message "95:5", and -1 becomes 0.05.
        splitNode.SplitRatio = Math.Clamp(ratio.Value, 0.05, 0.95);
        DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "调整分割比例", out message))
        {
            return false;
        }

        // Peek returns the snapshot pushed just above, because an accepted change has not undone
        // anything. The value from ApplyRootLeadingPaneRatio is stored on it, so an undo can
        // restore the leading pane width as well.
        _aiUndoStack.Peek().RestoreRootLeadingPaneWidth = tabData.LayoutSurface.ApplyRootLeadingPaneRatio(splitNode);
        // Both sides are rounded separately. As an example, 0.333 gives "33:67", and 0.125 gives
        // 12.5 and 87.5, which Math.Round's default to-even rounding turns into "12:88".
        message = $"已调整分割比例为 {Math.Round(splitNode.SplitRatio * 100)}:{Math.Round((1 - splitNode.SplitRatio) * 100)}";
        return true;
    }

    /// <summary>
    /// Makes the given zero-based tab index active in a panel. The range check is left to
    /// SetActivePanelTabCommand, and its failure comes back as a failed result. The message counts
    /// from one, so index 0 is reported as the 1st tab.
    /// </summary>
    private bool TryAiSetActiveTab(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, int? tabIndex, out string message)
    {
        if (tabIndex == null)
        {
            message = "tabIndex 不能为空";
            return false;
        }

        if (!TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var panel, out message))
        {
            return false;
        }

        PushAiUndoSnapshot();
        var result = _layoutCommands.Apply(new SetActivePanelTabCommand(panel, tabIndex.Value));
        if (!result.Succeeded)
        {
            message = "切换 Tab 失败";
            return false;
        }

        DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, result, ApplyPagePolicy);
        if (!TryAcceptAiMutation(tabData, "切换页签", out message))
        {
            return false;
        }

        message = $"已切换到第 {tabIndex.Value + 1} 个 Tab";
        return true;
    }

    /// <summary>
    /// Changes a panel's linkage group. Pages that disallow group switching or that have a fixed
    /// group policy refuse the change. A null name is an error, while an empty string clears the
    /// group.
    /// </summary>
    private bool TryAiSetGroup(DiyPageTabData tabData, string? targetPanelId, int? targetIndex, string? groupName, out string message)
    {
        if (!_options.AllowGroupSwitching || _options.HasFixedGroupPolicy)
        {
            message = "当前页面不支持修改联动分组";
            return false;
        }

        if (groupName is null)
        {
            message = "groupName 不能为空；取消分组请传空字符串";
            return false;
        }

        var trimmed = groupName.Trim();
        var normalized = DiyGroupNameHelper.NormalizeUsualGroupName(trimmed);
        // Only a non-empty input whose normalised form is empty is rejected. Whitespace-only input
        // trims to empty and passes as a request to clear the group.
        if (trimmed.Length > 0 && normalized.Length == 0)
        {
            message = "groupName 只支持 1-9；取消分组请传空字符串";
            return false;
        }

        // Unlike the other helpers, this operation requires an explicit target, so the group is
        // never applied to a panel picked by default.
        if (string.IsNullOrWhiteSpace(targetPanelId) && targetIndex == null)
        {
            message = "set-group 必须提供 targetPanelId 或 targetIndex";
            return false;
        }

        if (!TryResolveAiPanel(tabData, targetPanelId, targetIndex, out var panelNode, out message))
        {
            return false;
        }

        PushAiUndoSnapshot();
        panelNode.GroupName = normalized;
        // An empty normalised name maps to no grouping. Anything else becomes a group.
        panelNode.GroupType = normalized.Length == 0 ? WidgetGroupType.None : WidgetGroupType.Group;
        // Only the header is rebuilt; the content is left in place. If the in-place refresh is not
        // possible, the whole tab topology is refreshed instead.
        var inPlaceRefreshed = RefreshPanel(panelNode, rebuildHeader: true, rebuildContent: false);
        if (!inPlaceRefreshed)
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        // Linkage is synced with the panel's cached widget, or with one resolved or created when
        // nothing is cached, so that the new group takes effect for that widget.
        _panelLinkageController.Sync(tabData.LayoutScopeHashCode, panelNode, panelNode.CachedWidget ?? ResolveOrCreateWidget(panelNode));
        if (!TryAcceptAiMutation(tabData, "修改联动分组", out message))
        {
            return false;
        }

        var title = panelNode.Title;
        message = normalized.Length == 0 ? "已取消 " + title + " 的联动分组" : "已将 " + title + " 设置为组 " + normalized;
        return true;
    }
}
