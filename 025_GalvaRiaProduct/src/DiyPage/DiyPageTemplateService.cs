/*
 * Serves DIY page templates from three sources: a blank entry, two built-in layouts built once
 * into a static list, and user templates stored as JSON in a per-user file. Reads go through
 * GetTemplates, which deep-clones every layout it returns, so callers can edit the results without
 * touching the cached system layouts or the stored file. Every write loads the file for update,
 * changes a list in memory, then rewrites the whole file sorted by name, ignoring case. The load
 * used for writes throws on a bad file, so a failed read never becomes an overwrite with an empty
 * list. Rename and delete raise their events only after the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// DIY 页面模板领域服务：集中管理系统模板、自定义模板、模板缓存与模板持久化。
/// </summary>
internal sealed class DiyPageTemplateService
{
    /// <summary>
    /// 系统模板静态缓存。
    /// </summary>
    private static readonly IReadOnlyList<DiyPageTemplateDefinition> SystemTemplates =
    [
        new("普通交易", DiyPageTemplateSource.System, BuildNormalTradingLayout(), null),
        new("期权看盘", DiyPageTemplateSource.System, BuildOptionWatchLayout(), null)
    ];

    /// <summary>
    /// 用户模板被重命名后的领域事件。
    /// </summary>
    public event Action<string, string>? UserTemplateRenamed;

    /// <summary>
    /// 用户模板被删除后的领域事件。
    /// </summary>
    public event Action<string>? UserTemplateDeleted;

    /// <summary>
    /// 获取模板列表。
    /// </summary>
    public IReadOnlyList<DiyPageTemplateDefinition> GetTemplates(DiyPageTemplateCategory category)
    {
        // The result is ordered blank, then system, then user templates, so a first-match lookup
        // such as TryGetTemplate finds a system template before a user template with the same
        // name.
        var templates = new List<DiyPageTemplateDefinition>();

        // The blank entry is added only for All, never for System or Mine, and a new container is
        // built on each call.
        if (category == DiyPageTemplateCategory.All)
        {
            templates.Add(new DiyPageTemplateDefinition(
                "空白页",
                DiyPageTemplateSource.Blank,
                DiyLayoutNode.CreateContainer(null),
                null));
        }

        if (category is DiyPageTemplateCategory.All or DiyPageTemplateCategory.System)
        {
            // Each static system template is cloned, because handing out the cached roots would
            // let a caller's edit change the built-in layout for the rest of the process.
            templates.AddRange(SystemTemplates.Select(CloneTemplate));
        }

        if (category is DiyPageTemplateCategory.All or DiyPageTemplateCategory.Mine)
        {
            // LoadUserTemplates uses the tolerant loader, so an unreadable file shows up as no
            // user templates instead of failing the whole list.
            templates.AddRange(LoadUserTemplates());
        }

        return templates;
    }

    /// <summary>
    /// 保存当前布局为用户模板。
    /// </summary>
    public void SaveUserTemplate(string templateName, DiyLayoutNode root, string? thumbnailDataBase64 = null)
    {
        // Any stored entry with the same name, ignoring case, is dropped first, so saving "Demo"
        // over "demo" replaces it instead of adding a second entry. Here the name is used as
        // given, without trimming.
        var templates = LoadUserTemplateTabsForUpdate()
            .Where(item => !string.Equals(item.Name, templateName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The root is cloned so later edits to the live layout do not reach the saved template,
        // and the Workspace kind lets the loaders' Workspace filter keep it.
        templates.Add(new DiyLayoutPersistenceTab(
            templateName,
            DiyLayoutCloneHelper.CloneNode(root),
            DiyPageTabKind.Workspace,
            null,
            null,
            thumbnailDataBase64));

        // Sorting before every write keeps the file in name order whatever order the entries were
        // added in.
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 使用当前布局覆盖指定名称的用户模板。
    /// </summary>
    public bool TryOverwriteUserTemplate(string templateName, DiyLayoutNode root, string? thumbnailDataBase64 = null)
    {
        // A blank name, or a name with no stored match, returns false before anything is written.
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabsForUpdate().ToList();
        var index = templates.FindIndex(item =>
            string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        var existing = templates[index];
        // The stored name becomes the trimmed input, so overwriting "demo" with " Demo " also
        // changes the stored spelling to "Demo". A null thumbnail keeps the existing one.
        templates[index] = new DiyLayoutPersistenceTab(
            templateName.Trim(),
            DiyLayoutCloneHelper.CloneNode(root),
            DiyPageTabKind.Workspace,
            null,
            null,
            thumbnailDataBase64 ?? existing.ThumbnailDataBase64);
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// 重命名一个用户模板。
    /// </summary>
    public bool RenameUserTemplate(string originalName, string templateName)
    {
        // Both names must be non-blank; a missing original returns false and leaves the file
        // untouched.
        if (string.IsNullOrWhiteSpace(originalName) || string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabsForUpdate().ToList();
        var index = templates.FindIndex(item =>
            string.Equals(item.Name, originalName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        var existing = templates[index];
        // Only the name changes: the stored layout is cloned into the new entry and its thumbnail
        // is carried over.
        templates[index] = new DiyLayoutPersistenceTab(
            templateName.Trim(),
            DiyLayoutCloneHelper.CloneNode(existing.Root),
            DiyPageTabKind.Workspace,
            null,
            null,
            existing.ThumbnailDataBase64);
        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        // SaveUserTemplateTabs rethrows on failure, so this event fires only after a successful
        // write, with both names trimmed.
        UserTemplateRenamed?.Invoke(originalName.Trim(), templateName.Trim());
        return true;
    }

    /// <summary>
    /// 删除一个用户模板。
    /// </summary>
    public bool DeleteUserTemplate(string templateName)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        var templates = LoadUserTemplateTabsForUpdate().ToList();
        // RemoveAll drops every case-insensitive match, so entries such as "Demo" and "demo" are
        // removed together and counted once as success.
        var removedCount = templates.RemoveAll(item =>
            string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (removedCount <= 0)
        {
            return false;
        }

        SaveUserTemplateTabs(templates.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));
        // As with rename, the event fires only after the rewritten file has been saved.
        UserTemplateDeleted?.Invoke(templateName.Trim());
        return true;
    }

    /// <summary>
    /// 判断模板名是否已存在。
    /// </summary>
    public bool HasTemplateName(string templateName)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        // Both system and user names count, so a user name equal to a built-in name is reported as
        // taken; the blank entry is skipped through IsBlank. The check loads and clones every
        // template just to compare names.
        return GetTemplates(DiyPageTemplateCategory.All)
            .Where(item => !item.IsBlank)
            .Any(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 尝试获取指定模板。
    /// </summary>
    public bool TryGetTemplate(string templateName, DiyPageTemplateCategory category, out DiyPageTemplateDefinition? template)
    {
        // The out value is cleared first, so every false return leaves it null.
        template = null;
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        // The category limits which sources are searched; for example, Mine looks only at the user
        // file.
        template = GetTemplates(category)
            .Where(item => !item.IsBlank)
            .FirstOrDefault(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
        return template is not null;
    }

    /// <summary>
    /// 判断是否存在自定义模板。
    /// </summary>
    public bool HasUserTemplate(string templateName)
    {
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return false;
        }

        // Only the user file is checked, through the tolerant loader, so a read failure answers
        // false.
        return LoadUserTemplateTabs()
            .Any(item => string.Equals(item.Name, templateName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 读取自定义模板。
    /// </summary>
    private IReadOnlyList<DiyPageTemplateDefinition> LoadUserTemplates()
    {
        // Every stored root is cloned and tagged as a User source.
        return LoadUserTemplateTabs()
            .Select(item => new DiyPageTemplateDefinition(
                item.Name,
                DiyPageTemplateSource.User,
                DiyLayoutCloneHelper.CloneNode(item.Root),
                item.ThumbnailDataBase64))
            .ToArray();
    }

    /// <summary>
    /// 克隆模板对象。
    /// </summary>
    private static DiyPageTemplateDefinition CloneTemplate(DiyPageTemplateDefinition template)
    {
        // Only the root is deep-cloned; the name, source and thumbnail are carried into the new
        // definition.
        return new DiyPageTemplateDefinition(
            template.Name,
            template.Source,
            DiyLayoutCloneHelper.CloneNode(template.Root),
            template.ThumbnailDataBase64);
    }

    /// <summary>
    /// 读取已保存的用户模板页。
    /// </summary>
    private static IReadOnlyList<DiyLayoutPersistenceTab> LoadUserTemplateTabs()
    {
        try
        {
            // The path comes from the current user's storage identity; a failure there, in the
            // file read or in decoding, lands in the catch below.
            var filePath = AppPaths.GetDiyPageTemplatePath(CurrentUserStorageIdentity.Require(nameof(DiyPageTemplateService)));
            if (!File.Exists(filePath))
            {
                return Array.Empty<DiyLayoutPersistenceTab>();
            }

            var json = File.ReadAllText(filePath);
            // Only Workspace tabs are returned; entries of any other kind in the file are ignored.
            return DiyLayoutPersistenceCodec.DecodeTabs(json)
                .Where(item => item.Kind == DiyPageTabKind.Workspace)
                .ToArray();
        }
        catch (Exception ex)
        {
            // Every exception is logged and turned into an empty list, so list callers keep
            // working on a bad file.
            System.Diagnostics.Trace.TraceWarning($"读取自定义页面模板失败，异常：{ex}");
            return Array.Empty<DiyLayoutPersistenceTab>();
        }
    }

    /// <summary>
    /// 读取用户模板页以便修改；读取或解析失败时抛出异常，避免覆盖已有文件。
    /// </summary>
    private static IReadOnlyList<DiyLayoutPersistenceTab> LoadUserTemplateTabsForUpdate()
    {
        // There is deliberately no catch here: a read or decode failure propagates, so the caller
        // stops before SaveUserTemplateTabs can rewrite the file from an empty list. A missing
        // file counts as empty, which is how the first save starts.
        var filePath = AppPaths.GetDiyPageTemplatePath(CurrentUserStorageIdentity.Require(nameof(DiyPageTemplateService)));
        if (!File.Exists(filePath))
        {
            return Array.Empty<DiyLayoutPersistenceTab>();
        }

        // Because non-Workspace entries are filtered out here, the next write leaves only
        // Workspace entries in the file.
        return DiyLayoutPersistenceCodec.DecodeTabs(File.ReadAllText(filePath))
            .Where(item => item.Kind == DiyPageTabKind.Workspace)
            .ToArray();
    }

    /// <summary>
    /// 保存自定义页面模板文件。
    /// </summary>
    private static void SaveUserTemplateTabs(IEnumerable<DiyLayoutPersistenceTab> templates)
    {
        try
        {
            // The whole list is written in one call; the DTO conversion and the path lookup are
            // inside the try, so their failures are logged as well.
            JsonHelper.SaveJsonFileAllType(
                DiyLayoutPersistenceCodec.ToDto(templates),
                AppPaths.GetDiyPageTemplatePath(CurrentUserStorageIdentity.Require(nameof(DiyPageTemplateService))),
                DiyLayoutPersistenceCodec.JsonOptions);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"保存自定义页面模板失败，异常：{ex}");
            // The rethrow keeps the write methods from raising events or returning true after a
            // failed save.
            throw;
        }
    }

    /// <summary>
    /// 构建普通交易模板。
    /// </summary>
    private static DiyLayoutNode BuildNormalTradingLayout()
    {
        // Two chart containers are split together, the second given the "1d" period key; the root
        // at the end splits this pair against merged, which itself splits leftColumn against
        // rightColumn.
        var profitChart = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表"),
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表", CreateComboChartWidgetConfigJson("1d")),
            0.5);
        // This is the only multi-tab container in the built-in layouts: both tabs share one
        // container, and the first tab is active.
        var orderbookPane = CreateSystemTemplateTabbedContainer(
            (WidgetKeys.FuturesBidAskBoard, "买卖盘"),
            (WidgetKeys.PriceVolumeStatistics, "价量统计"));

        var leftColumn = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Vertical,
                CreateSystemTemplateContainer(WidgetKeys.SecurityHeader, "盘口"),
                orderbookPane,
                0.49086305425948384),
            DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Vertical,
                CreateSystemTemplateContainer(TradeWidgetKeys.AccountOverview, "账户总览"),
                CreateSystemTemplateContainer(WidgetKeys.FuturesMainInvest, "交易下单"),
                0.49086305425948384),
            0.4951632406287787);

        var rightColumn = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            CreateSystemTemplateContainer(WidgetKeys.FuturePosition, "持仓"),
            CreateSystemTemplateContainer(WidgetKeys.FuturesOrderList, "委托"),
            0.47261693376442);

        var merged = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            leftColumn,
            rightColumn,
            0.5110007546807133);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            profitChart,
            merged,
            0.4366101694915254);
    }

    private static DiyLayoutNode BuildOptionWatchLayout()
    {
        var optionQuote = CreateSystemTemplateContainer(WidgetKeys.OptionTQuote, "期权");
        // Tabs[0] always exists because CreateSystemTemplateContainer adds exactly one tab; its
        // widget config is replaced with raw JSON after the container is built.
        optionQuote.Tabs[0].WidgetConfigJson =
            "{\"SelectionRole\":3,\"RowDoubleClickBehavior\":0,\"LinkedSecurityNoOptionText\":null}";

        var buyPane = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表"),
            CreateSystemTemplateContainer(WidgetKeys.OptionBuyProfitChart, "买入收益图"),
            0.5633928571428571);
        // SecondChild is the second argument to the split, the buy profit chart container, whose
        // single tab gets its own JSON config.
        buyPane.SecondChild!.Tabs[0].WidgetConfigJson =
            "{\"BuyDetailsExpanded\":false,\"SellDetailsExpanded\":false}";

        var quotePane = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            CreateSystemTemplateContainer(WidgetKeys.SecurityHeader, "盘口"),
            CreateSystemTemplateContainer(WidgetKeys.FuturesBidAskBoard, "买卖盘"),
            0.5);
        var sharesPane = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表", CreateComboChartWidgetConfigJson("1d")),
            quotePane,
            0.5633928571428571);

        var rightPane = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            buyPane,
            sharesPane,
            0.5);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            optionQuote,
            rightPane,
            0.4277966101694915);
    }

    private static DiyLayoutNode CreateSystemTemplateContainer(string widgetKey, string title, string? widgetConfigJson = null)
    {
        // Every tab in a built-in layout gets group "1", StockSymbol type, security link on and
        // time link off, both in the tab initializer and again across all tabs here.
        var container = DiyLayoutNode.CreateContainer();
        container.Tabs.Add(CreateSystemTemplateTab(widgetKey, title, widgetConfigJson));
        container.ActiveTabIndex = 0;
        container.ApplyGroupSettingsToAllTabs("1", WidgetGroupType.StockSymbol, true, false);
        return container;
    }

    private static DiyLayoutNode CreateSystemTemplateTabbedContainer(params (string WidgetKey, string Title)[] tabs)
    {
        var container = DiyLayoutNode.CreateContainer();
        foreach (var tab in tabs)
        {
            container.Tabs.Add(CreateSystemTemplateTab(tab.WidgetKey, tab.Title));
        }

        container.ActiveTabIndex = 0;
        container.ApplyGroupSettingsToAllTabs("1", WidgetGroupType.StockSymbol, true, false);
        return container;
    }

    private static DiyPanelTabEntry CreateSystemTemplateTab(string widgetKey, string title, string? widgetConfigJson = null)
    {
        // Group settings are set on the tab as well, so a tab built here carries them even before
        // the container applies its own.
        return new DiyPanelTabEntry(widgetKey, title)
        {
            GroupName = "1",
            GroupType = WidgetGroupType.StockSymbol,
            IsLinkSecurity = true,
            IsLinkTime = false,
            WidgetConfigJson = widgetConfigJson
        };
    }

    /// <summary>
    /// Builds an object with the single key initialPeriodKey; for example, "1d" yields that key
    /// mapped to "1d".
    /// </summary>
    private static string CreateComboChartWidgetConfigJson(string initialPeriodKey)
    {
        return JsonHelper.SerializeObjectByModel(
            new Dictionary<string, object?>
            {
                ["initialPeriodKey"] = initialPeriodKey
            },
            null);
    }
}
