/*
 * Models one list entry as observable key, name, displayed and pinned values; pinning turns off
 * CanModify and CanDrag, and Clone copies all four values into a new node.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

public partial class ListItemNode : ObservableObject {
    [ObservableProperty]
    private string _key = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isDisplayed;

    [ObservableProperty]
    private bool _isPinned;

    public bool CanModify => !IsPinned;

    public bool CanDrag => !IsPinned;

    public ListItemNode Clone() {
        return new ListItemNode {
            Key = Key,
            Name = Name,
            IsDisplayed = IsDisplayed,
            IsPinned = IsPinned
        };
    }

    /// <summary>
    /// The computed flags raise no change notices of their own, so bindings refresh them only here.
    /// </summary>
    partial void OnIsPinnedChanged(bool value) {
        OnPropertyChanged(nameof(CanModify));
        OnPropertyChanged(nameof(CanDrag));
    }
}
