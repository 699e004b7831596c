/*
 * Builds a horizontal row of dropdowns, one per supplied filter, each seeded with the item
 * selectedOf returns for that filter's id. Every dropdown reports picks to HandleSelected. When a
 * non-null item is chosen, HandleSelected clears every other dropdown and then forwards the pick
 * to the caller's callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 沪深京筛选栏：下拉按钮行列表，选中某一筛选项时清除其它筛选项。
/// </summary>
internal sealed class HushenjingFilterBar : FxStackPanel
{
    private readonly Action<HushenjingFilter, HushenjingFilterItem?> _onSelected;
    /// <summary>
    /// Mirrors the dropdowns added to Children so HandleSelected can walk them to clear the others.
    /// </summary>
    private readonly List<HushenjingFilterDropdown> _dropdowns = new();

    internal HushenjingFilterBar(
        IReadOnlyList<HushenjingFilter> filters,
        Func<HushenjingFilter, Task<IReadOnlyList<HushenjingFilterItem>>> loadItems,
        Func<string, HushenjingFilterItem?> selectedOf,
        Action<HushenjingFilter, HushenjingFilterItem?> onSelected,
        Func<HushenjingFilterItem, Task<IReadOnlyList<HushenjingFilterItem>>> loadIndustrySubItems)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(0, 0, 8, 0);
        _onSelected = onSelected;

        foreach (HushenjingFilter filter in filters)
        {
            HushenjingFilterItem? initial = selectedOf(filter.Id);
            // Only a filter whose id is exactly "industry" (ordinal, case-sensitive) gets
            // loadIndustrySubItems; every other filter receives null.
            HushenjingFilterDropdown dropdown = new(
                filter,
                loadItems,
                initial,
                string.Equals(filter.Id, "industry", StringComparison.Ordinal)
                    ? loadIndustrySubItems
                    : null,
                HandleSelected);
            _dropdowns.Add(dropdown);
            Children.Add(dropdown);
        }
    }

    /// <summary>
    /// A null item, meaning a cleared selection, leaves the other dropdowns untouched but is still
    /// forwarded to _onSelected.
    /// </summary>
    private void HandleSelected(HushenjingFilter filter, HushenjingFilterItem? item)
    {
        // 选中某一筛选项时清除其它筛选项，保持互斥。
        if (item != null)
        {
            foreach (HushenjingFilterDropdown dropdown in _dropdowns)
            {
                // Dropdowns are matched by id, so filters sharing an id would not clear each
                // other.
                if (!string.Equals(dropdown.FilterId, filter.Id, StringComparison.Ordinal))
                {
                    dropdown.SetSelected(null);
                }
            }
        }

        _onSelected(filter, item);
    }
}
