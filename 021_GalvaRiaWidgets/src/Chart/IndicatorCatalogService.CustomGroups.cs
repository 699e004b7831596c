using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// The custom indicator group layout: building it from parts, fitting it to the catalogue's items,
/// checking a requested layout and storing an indicator's new group.
/// </summary>
public sealed partial class IndicatorCatalogService
{
    private static IndicatorCustomGroupLayout CreateCustomGroupLayout(
        IReadOnlyList<string> groupNames,
        IReadOnlyDictionary<string, IReadOnlyList<string>> indicatorIdsByGroup)
    {
        var ids = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var groupName in groupNames)
        {
            ids[groupName] = indicatorIdsByGroup.TryGetValue(groupName, out var groupIds)
                ? groupIds.ToArray()
                : Array.Empty<string>();
        }
        return new IndicatorCustomGroupLayout(groupNames.ToArray(), ids);
    }

    /// <summary>
    /// Fits the stored layout to the visible editable custom indicators: the default group comes
    /// first, then the stored groups, then any category an indicator names that the layout lacks.
    /// Each indicator sits once, in its category's group (the default group when blank), in the
    /// stored order first and then in catalogue order; ids of other indicators are dropped.
    /// </summary>
    private static IndicatorCustomGroupLayout BuildCustomIndicatorGroupLayout(
        IReadOnlyList<IndicatorCatalogItem> items,
        IndicatorCustomGroupLayout layout)
    {
        var customItems = items.Where(item => IsVisibleCustomIndicatorItem(item) && item.IsEditable).ToList();
        var groupNames = new List<string>();
        foreach (var name in layout.GroupNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && FindGroupName(groupNames, name) is null)
                groupNames.Add(name);
        }
        EnsureDefaultGroupFirst(groupNames);

        string GroupOf(IndicatorCatalogItem item)
        {
            var category = item.Category?.Trim();
            if (string.IsNullOrEmpty(category))
                return DefaultIndicatorCategory;
            var existing = FindGroupName(groupNames, category);
            if (existing is null)
            {
                groupNames.Add(category);
                existing = category;
            }
            return existing;
        }

        var groupByIndicatorId = customItems
            .GroupBy(item => item.IndicatorId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => GroupOf(group.First()), StringComparer.Ordinal);
        var idsByGroup = groupNames.ToDictionary(name => name, _ => new List<string>(), StringComparer.Ordinal);
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (storedGroup, storedIds) in layout.IndicatorIdsByGroup)
        {
            foreach (var indicatorId in storedIds)
            {
                if (groupByIndicatorId.TryGetValue(indicatorId, out var group) &&
                    string.Equals(FindGroupName(groupNames, storedGroup), group, StringComparison.Ordinal) &&
                    placed.Add(indicatorId))
                {
                    idsByGroup[group].Add(indicatorId);
                }
            }
        }
        foreach (var item in customItems)
        {
            if (placed.Add(item.IndicatorId))
                idsByGroup[groupByIndicatorId[item.IndicatorId]].Add(item.IndicatorId);
        }

        return CreateCustomGroupLayout(groupNames,
            idsByGroup.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Accepts a requested layout only when every name is a valid group name, no name repeats
    /// (ignoring case) and no indicator is listed twice. The default group is kept first.
    /// </summary>
    private static bool TryBuildRequestedCustomGroupLayout(
        IndicatorCatalogSnapshot snapshot,
        IEnumerable<string> groupNames,
        IReadOnlyDictionary<string, IReadOnlyList<string>> indicatorIdsByGroup,
        out IndicatorCustomGroupLayout requestedLayout,
        out Dictionary<string, string> targetGroupByIndicatorId)
    {
        requestedLayout = IndicatorCustomGroupLayout.Empty;
        targetGroupByIndicatorId = new Dictionary<string, string>(StringComparer.Ordinal);
        if (groupNames is null || indicatorIdsByGroup is null)
            return false;

        var names = new List<string>();
        foreach (var rawName in groupNames)
        {
            var name = rawName?.Trim() ?? string.Empty;
            if (!IsValidCustomGroupName(name) || FindGroupName(names, name) is not null)
                return false;
            names.Add(string.Equals(name, DefaultIndicatorCategory, StringComparison.OrdinalIgnoreCase) ? DefaultIndicatorCategory : name);
        }
        EnsureDefaultGroupFirst(names);

        var ids = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var name in names)
            ids[name] = Array.Empty<string>();
        foreach (var (rawGroup, rawIds) in indicatorIdsByGroup)
        {
            var group = FindGroupName(names, rawGroup?.Trim() ?? string.Empty);
            if (group is null)
                return false;
            var groupIds = new List<string>();
            foreach (var rawId in rawIds ?? [])
            {
                var indicatorId = rawId?.Trim() ?? string.Empty;
                if (indicatorId.Length == 0 || !targetGroupByIndicatorId.TryAdd(indicatorId, group))
                    return false;
                groupIds.Add(indicatorId);
            }
            ids[group] = groupIds;
        }

        requestedLayout = CreateCustomGroupLayout(names, ids);
        return true;
    }

    /// <summary>
    /// Stores the indicator's new group in its local model file. Cloud-synced indicators keep their
    /// group in the layout only, which the caller saves next.
    /// </summary>
    private async Task<bool> SaveCustomIndicatorCategoryAsync(
        IndicatorCatalogItem item,
        string category,
        string accountOrUserName,
        CancellationToken cancellationToken)
    {
        var model = IndicatorConfig.GetIndicatorById(item.IndicatorId);
        if (model is null || item.IsCloudSynced)
            return true;

        var updated = model.ShallowCopy();
        updated.Category = category;
        try
        {
            await PersistEditorModelAsync(updated, AppPaths.GetCustomIndicatorDir(accountOrUserName), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 保存指标分组失败: indicator={item.IndicatorId}, error={ex.Message}");
            return false;
        }
        IndicatorConfig.RegisterUserModel(updated);
        return true;
    }
}
