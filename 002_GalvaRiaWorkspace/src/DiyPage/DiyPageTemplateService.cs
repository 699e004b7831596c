/*
 * Keeps the page template library: a blank page, clones of the configured system templates, and
 * user templates stored in one JSON file at the configured template path. Every public change
 * follows the same steps. It reads the whole file through LoadUserTemplateTabs, edits the list in
 * memory, sorts it by name ignoring case, and writes it all back through SaveUserTemplateTabs. A
 * failed read sets a flag that makes the next write throw rather than replace the file with a
 * shorter list. Rename and delete raise their events only after the write returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvaRia.Util;
using DiyLayoutPersistenceTab = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceTab;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>将内置模板和自定义模板收敛在单一领域边界内。</summary>
internal sealed class DiyPageTemplateService
{
    private readonly WorkspaceConfiguration _configuration;

    /// <summary>最近一次读取模板文件失败时为 true，此时拒绝写入以免覆盖已有模板。</summary>
    private bool _userTemplatesUnreadable;

    /// <summary>创建页面模板服务。</summary>
    public DiyPageTemplateService(WorkspaceConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Read from configuration on each access; GetTemplates hands out copies made by CloneTemplate
    /// rather than these instances.
    /// </summary>
    private IReadOnlyList<DiyPageTemplateDefinition> SystemTemplates => _configuration.SystemTemplates;

    /// <summary>自定义模板被重命名时触发（old, new），供外部绑定元数据单向同步。</summary>
    public event Action<string, string>? UserTemplateRenamed;

    /// <summary>自定义模板被删除时触发（name）。</summary>
    public event Action<string>? UserTemplateDeleted;

    /// <summary>获取指定分类下可直接创建的页面模板。</summary>
    public IReadOnlyList<DiyPageTemplateDefinition> GetTemplates(DiyPageTemplateCategory category)
    {
        var result = new List<DiyPageTemplateDefinition>();
        // Only the All category gets the blank page, built fresh on each call with a single
        // container. The result order is blank first, then system templates, then user templates.
        if (category == DiyPageTemplateCategory.All)
        {
            result.Add(new DiyPageTemplateDefinition(
                "空白页",
                DiyPageTemplateSource.Blank,
                DiyLayoutNode.CreateContainer(null, "面板")));
        }

        if (category is DiyPageTemplateCategory.System or DiyPageTemplateCategory.All)
        {
            result.AddRange(SystemTemplates.Select(CloneTemplate));
        }

        if (category is DiyPageTemplateCategory.All or DiyPageTemplateCategory.Mine)
        {
            result.AddRange(LoadUserTemplates());
        }

        return result;
    }

    /// <summary>保存当前页面布局为自定义模板。同名模板由调用方确认覆盖。</summary>
    public void SaveUserTemplate(string templateName, DiyLayoutNode root, string? thumbnailDataBase64 = null)
    {
        // Drops any entry whose name matches ignoring case, so saving "Report" over "report"
        // leaves one entry under the new spelling.
        var templates = LoadUserTemplateTabs()
            .Where(item => !string.Equals(item.Name, templateName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // CloneStaticContent clears automation bindings, so the stored template holds layout only.
        templates.Add(new DiyLayoutPersistenceTab(templateName, CloneStaticContent(root), ThumbnailDataBase64: thumbnailDataBase64));
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>使用顶部页签菜单触发的布局快照覆盖已有自定义模板。</summary>
    public bool TryOverwriteUserTemplate(string templateName, DiyLayoutNode root, string? thumbnailDataBase64 = null)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabs().ToList();
        // The lookup trims the name and ignores case. When nothing matches it returns false
        // without writing, so this method never creates a template.
        var index = templates.FindIndex(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        var existing = templates[index];
        templates[index] = new DiyLayoutPersistenceTab(
            templateName.Trim(),
            CloneStaticContent(root),
            ThumbnailDataBase64: thumbnailDataBase64 ?? existing.ThumbnailDataBase64);
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>重命名自定义模板；命名冲突和空名称由调用方先校验。</summary>
    public bool RenameUserTemplate(string originalName, string templateName)
    {
        if (string.IsNullOrWhiteSpace(originalName) || string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabs().ToList();
        var index = templates.FindIndex(item => string.Equals(item.Name, originalName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        var existing = templates[index];
        // Only the name changes; the stored root and thumbnail are carried over.
        templates[index] = new DiyLayoutPersistenceTab(
            templateName.Trim(),
            CloneStaticContent(existing.Root),
            ThumbnailDataBase64: existing.ThumbnailDataBase64);
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        // Listeners hear about the rename only when SaveUserTemplateTabs did not throw.
        UserTemplateRenamed?.Invoke(originalName.Trim(), templateName.Trim());
        return true;
    }

    /// <summary>删除自定义模板。</summary>
    public bool DeleteUserTemplate(string templateName)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabs().ToList();
        // RemoveAll drops every case-insensitive match. With zero removals it returns false and
        // the file is left untouched.
        if (templates.RemoveAll(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase)) <= 0)
        {
            return false;
        }

        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        UserTemplateDeleted?.Invoke(templateName.Trim());
        return true;
    }

    /// <summary>判断模板名称（含系统模板和我的模板）是否已存在。</summary>
    public bool HasTemplateName(string templateName)
    {
        // Searches the All list minus the blank page, so both system and user names count as
        // taken, but the blank page's name never does.
        return !string.IsNullOrWhiteSpace(templateName)
               && GetTemplates(DiyPageTemplateCategory.All)
                   .Where(item => !item.IsBlank)
                   .Any(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>按名称查找可创建模板；空白页默认不参与查找。</summary>
    public bool TryGetTemplate(string templateName, DiyPageTemplateCategory category, out DiyPageTemplateDefinition? template, bool includeBlank = false)
    {
        template = null;
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        // FirstOrDefault takes the first match in GetTemplates order, so with category All a
        // system template wins over a user template of the same name.
        template = GetTemplates(category)
            .Where(item => includeBlank || !item.IsBlank)
            .FirstOrDefault(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
        return template is not null;
    }

    /// <summary>仅判断自定义模板库中是否已有同名模板，供保存覆盖确认使用。</summary>
    public bool HasUserTemplate(string templateName)
    {
        return !string.IsNullOrWhiteSpace(templateName)
               && LoadUserTemplateTabs().Any(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private IReadOnlyList<DiyPageTemplateDefinition> LoadUserTemplates()
    {
        // Each stored tab becomes a User-source definition with its own cloned root.
        return LoadUserTemplateTabs()
            .Select(item => new DiyPageTemplateDefinition(
                item.Name,
                DiyPageTemplateSource.User,
                DiyLayoutCloneHelper.CloneNode(item.Root),
                item.ThumbnailDataBase64))
            .ToArray();
    }

    private static DiyPageTemplateDefinition CloneTemplate(DiyPageTemplateDefinition template)
    {
        return new DiyPageTemplateDefinition(
            template.Name,
            template.Source,
            DiyLayoutCloneHelper.CloneNode(template.Root),
            template.ThumbnailDataBase64,
            template.IsInternalSystemTemplate,
            template.PreserveUngroupedContainers,
            template.IsClosable,
            template.HideNewButtonWhenPresent);
    }

    private IReadOnlyList<DiyLayoutPersistenceTab> LoadUserTemplateTabs()
    {
        try
        {
            // The flag is reset at the start, so a later successful read allows saving again. A
            // missing file counts as a readable, empty library.
            _userTemplatesUnreadable = false;
            var path = _configuration.GetTemplatePath();
            if (!File.Exists(path))
            {
                return Array.Empty<DiyLayoutPersistenceTab>();
            }

            // Only Workspace tabs are kept. Other kinds in the file are left out of the list and
            // therefore out of the file after the next save.
            return DiyLayoutPersistenceCodec.DecodeTabs(File.ReadAllText(path))
                .Where(item => item.Kind == DiyPageTabKind.Workspace)
                .ToArray();
        }
        catch (Exception exception)
        {
            // A read error is logged and treated as an empty library, and saves are refused until
            // the file can be read again.
            _userTemplatesUnreadable = true;
            System.Diagnostics.Trace.TraceWarning($"读取自定义页面模板失败，异常：{exception}");
            return Array.Empty<DiyLayoutPersistenceTab>();
        }
    }

    private void SaveUserTemplateTabs(IEnumerable<DiyLayoutPersistenceTab> templates)
    {
        try
        {
            // Thrown inside the try so it is logged like any other write failure before being
            // rethrown to the caller.
            if (_userTemplatesUnreadable)
            {
                throw new InvalidOperationException("自定义页面模板文件无法读取，未写入。");
            }

            var dto = DiyLayoutPersistenceCodec.ToDto(templates);
            JsonHelper.SaveJsonFileAllType(dto, _configuration.GetTemplatePath(), DiyLayoutPersistenceCodec.JsonOptions);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning($"保存自定义页面模板失败，异常：{exception}");
            throw;
        }
    }

    private static DiyLayoutNode CloneStaticContent(DiyLayoutNode source)
    {
        var clone = DiyLayoutCloneHelper.CloneNode(source);
        // Binding id, binding token and the regenerate flag are cleared on every tab of every
        // container, which leaves only static content.
        foreach (var container in clone.EnumerateContainers())
        {
            foreach (var tab in container.Tabs)
            {
                tab.AutomationBindingId = null;
                tab.AutomationBindingToken = null;
                tab.CanRegenerate = false;
            }
        }

        return clone;
    }
}
