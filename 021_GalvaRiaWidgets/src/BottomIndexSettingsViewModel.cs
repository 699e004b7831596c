/*
 * Holds the editable selection for the bottom index area: a capped, ordered list of selected
 * items, plus the chosen category's items that are not yet selected. Add, Remove and
 * ResetToDefault each rebuild the available list and the count display. Each edit first clears any
 * error, and a failed check sets a new one. Property setters raise PropertyChanged only when a
 * value actually changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets;

// 底部区配置编辑态，Widget 只提交快照给底部区视图立即刷新
internal sealed class BottomIndexSettingsViewModel : INotifyPropertyChanged
{
    private readonly int _maxSelectedCount;
    private readonly IReadOnlyList<BottomIndexSelectionItem> _defaultItems;
    private readonly ObservableCollection<BottomIndexSelectionItem> _availableItems = [];
    private readonly ObservableCollection<BottomIndexSelectionItem> _selectedItems;
    private BottomIndexPresetCategory? _selectedCategory;
    private string _countText = string.Empty;
    private string _countBrushKey = "Brush.TextSecondary";
    private string _errorMessage = string.Empty;
    private bool _hasError;

    public BottomIndexSettingsViewModel(IReadOnlyList<BottomIndexSelectionItem> currentItems, IReadOnlyList<BottomIndexSelectionItem> defaultItems, int maxSelectedCount)
    {
        // Copies the current items into its own collection. The available list stays empty until
        // SetCategory is called.
        _selectedItems = new(currentItems);
        _defaultItems = defaultItems;
        _maxSelectedCount = maxSelectedCount;
        UpdateSelectionStatus();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<BottomIndexSelectionItem> AvailableItems => _availableItems;

    public ObservableCollection<BottomIndexSelectionItem> SelectedItems => _selectedItems;

    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }

    public string CountBrushKey
    {
        get => _countBrushKey;
        private set => SetProperty(ref _countBrushKey, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public void SetCategory(BottomIndexPresetCategory? category)
    {
        _selectedCategory = category;
        RefreshAvailableItems();
    }

    public bool Add(BottomIndexSelectionItem item)
    {
        ClearError();
        // Duplicates are judged by Security alone, so the same security under another name or
        // display code is rejected. This check runs before the cap check.
        if (_selectedItems.Any(existing => existing.Security == item.Security))
        {
            ShowError("该合约已在当前显示列表中。");
            return false;
        }
        if (_selectedItems.Count >= _maxSelectedCount)
        {
            ShowError($"最多只能显示 {_maxSelectedCount} 个合约。");
            return false;
        }
        _selectedItems.Add(item);
        RefreshAvailableItems();
        UpdateSelectionStatus();
        return true;
    }

    public bool Remove(BottomIndexSelectionItem item)
    {
        ClearError();
        // Removal uses record equality across all four fields, so the item must match exactly.
        if (!_selectedItems.Remove(item)) return false;
        RefreshAvailableItems();
        UpdateSelectionStatus();
        return true;
    }
    
    public bool Move(BottomIndexSelectionItem item, int delta)
    {
        ClearError();
        int currentIndex = _selectedItems.IndexOf(item);
        if (currentIndex < 0) return false;
        // Clamping keeps the target in range. For example, at index 0 with delta -1 the target is
        // 0, which equals the current index, so nothing moves and false is returned.
        int targetIndex = Math.Clamp(currentIndex + delta, 0, _selectedItems.Count - 1);
        if (targetIndex == currentIndex) return false;
        // Membership is unchanged, so the available items and the count do not need refreshing.
        _selectedItems.Move(currentIndex, targetIndex);
        return true;
    }

    public void ResetToDefault()
    {
        ClearError();
        _selectedItems.Clear();
        foreach (var item in _defaultItems)
        {
            _selectedItems.Add(item);
        }
        RefreshAvailableItems();
        UpdateSelectionStatus();
    }

    public bool CanSave()
    {
        // Returns true only for 1 to max items; otherwise it shows the error and returns false.
        if (_selectedItems.Count > 0 && _selectedItems.Count <= _maxSelectedCount) return true;
        ShowError("请至少保留一个底部显示项。");
        return false;
    }

    public IReadOnlyList<BottomIndexSelectionItem> SnapshotSelectedItems()
    {
        // Returns a copy, so later edits do not change a list that was already handed out.
        return _selectedItems.ToList();
    }

    private void RefreshAvailableItems()
    {
        // With no category selected, the available list becomes empty.
        var sourceItems = _selectedCategory?.Items ?? [];
        var availableItems = sourceItems
            .Where(item => _selectedItems.All(existing => existing.Security != item.Security));
        _availableItems.Clear();
        foreach (var item in availableItems)
        {
            _availableItems.Add(item);
        }
    }

    private void UpdateSelectionStatus()
    {
        CountText = $"{_selectedItems.Count}/{_maxSelectedCount}";
        // For example, 3 of 5 gives "3/5" in the secondary brush, and 5 of 5 switches to the
        // active border brush.
        CountBrushKey = _selectedItems.Count < _maxSelectedCount ? "Brush.TextSecondary" : "Brush.BorderActive";
    }

    public void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    private void ClearError()
    {
        ErrorMessage = string.Empty;
        HasError = false;
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An unchanged value raises no event, so repeated ClearError calls stay silent.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }
}
