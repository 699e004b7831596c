/*
 * Pairs a security with its display names and formats the text shown for it in selection lists.
 */
using GalvaRia.Model;

namespace GalvaRia.Widgets;

// 区分底部合约的集成Code和展示Code
internal readonly record struct BottomIndexSelectionItem(
    Security Security,
    string Name,
    string? ShortName = null,
    string? DisplayCode = null)
{
    public override string ToString()
    {
        // Without a DisplayCode the security's code is shown. If the resulting code is blank, only
        // the name is returned.
        string displayCode = DisplayCode ?? Security.Code.ToString();
        return string.IsNullOrWhiteSpace(displayCode) ? Name : $"{Name}  {displayCode}";
    }
}
