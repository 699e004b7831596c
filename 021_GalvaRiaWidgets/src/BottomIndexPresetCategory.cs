/*
 * Names a preset group of selectable bottom items; lists show the group by its name.
 */
namespace GalvaRia.Widgets;

// 底部合约可选大类，例如主要或中证500
internal sealed record BottomIndexPresetCategory(
    string Name,
    IReadOnlyList<BottomIndexSelectionItem> Items,
    string? Source = null,
    string? Tag = null)
{
    public override string ToString()
    {
        return Name;
    }
}
