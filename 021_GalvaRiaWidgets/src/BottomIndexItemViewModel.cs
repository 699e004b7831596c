/*
 * Bindable state for one strip item: ten string properties that raise PropertyChanged only when a
 * value differs by ordinal comparison. Values change only through Update, which pushes every field
 * and reports a change only on entering or leaving the placeholder state or on a new name. Changes
 * to prices alone still raise events but return false.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexItemViewModel : INotifyPropertyChanged
{
    private string _name;
    private string _latestText;
    private string _riseAmountText;
    private string _riseText;
    private string _turnoverText;
    private string _nameBrushKey;
    private string _latestBrushKey;
    private string _riseAmountBrushKey;
    private string _riseBrushKey;
    private string _turnoverBrushKey;
    private bool _isPlaceholder;

    public BottomIndexItemViewModel(BottomIndexItemViewData viewData)
    {
        _name = viewData.Name;
        _latestText = viewData.LatestText;
        _riseAmountText = viewData.RiseAmountText;
        _riseText = viewData.RiseText;
        _turnoverText = viewData.TurnoverText;
        _nameBrushKey = viewData.NameBrushKey;
        _latestBrushKey = viewData.LatestBrushKey;
        _riseAmountBrushKey = viewData.RiseAmountBrushKey;
        _riseBrushKey = viewData.RiseBrushKey;
        _turnoverBrushKey = viewData.TurnoverBrushKey;
        // Fields are set directly here, so construction raises no events.
        _isPlaceholder = IsPlaceholder(viewData);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get => _name;
        private set => SetProperty(ref _name, value);
    }

    public string LatestText
    {
        get => _latestText;
        private set => SetProperty(ref _latestText, value);
    }

    public string RiseAmountText
    {
        get => _riseAmountText;
        private set => SetProperty(ref _riseAmountText, value);
    }

    public string RiseText
    {
        get => _riseText;
        private set => SetProperty(ref _riseText, value);
    }

    public string TurnoverText
    {
        get => _turnoverText;
        private set => SetProperty(ref _turnoverText, value);
    }

    public string NameBrushKey
    {
        get => _nameBrushKey;
        private set => SetProperty(ref _nameBrushKey, value);
    }

    public string LatestBrushKey
    {
        get => _latestBrushKey;
        private set => SetProperty(ref _latestBrushKey, value);
    }

    public string RiseAmountBrushKey
    {
        get => _riseAmountBrushKey;
        private set => SetProperty(ref _riseAmountBrushKey, value);
    }

    public string RiseBrushKey
    {
        get => _riseBrushKey;
        private set => SetProperty(ref _riseBrushKey, value);
    }

    public string TurnoverBrushKey
    {
        get => _turnoverBrushKey;
        private set => SetProperty(ref _turnoverBrushKey, value);
    }

    /// <summary>
    /// The placeholder state is computed from the incoming data before any field is set. The return
    /// value therefore ignores price, rise and turnover changes even though those raise
    /// PropertyChanged. Example: going from all "--" to a real latest price returns true, and a
    /// later price change returns false.
    /// </summary>
    public bool Update(BottomIndexItemViewData viewData)
    {
        var wasPlaceholder = _isPlaceholder;
        var isPlaceholder = IsPlaceholder(viewData);
        _isPlaceholder = isPlaceholder;
        var changed = wasPlaceholder != isPlaceholder;
        changed |= SetProperty(ref _name, viewData.Name, nameof(Name));
        SetProperty(ref _latestText, viewData.LatestText, nameof(LatestText));
        SetProperty(ref _riseAmountText, viewData.RiseAmountText, nameof(RiseAmountText));
        SetProperty(ref _riseText, viewData.RiseText, nameof(RiseText));
        SetProperty(ref _turnoverText, viewData.TurnoverText, nameof(TurnoverText));
        SetProperty(ref _nameBrushKey, viewData.NameBrushKey, nameof(NameBrushKey));
        SetProperty(ref _latestBrushKey, viewData.LatestBrushKey, nameof(LatestBrushKey));
        SetProperty(ref _riseAmountBrushKey, viewData.RiseAmountBrushKey, nameof(RiseAmountBrushKey));
        SetProperty(ref _riseBrushKey, viewData.RiseBrushKey, nameof(RiseBrushKey));
        SetProperty(ref _turnoverBrushKey, viewData.TurnoverBrushKey, nameof(TurnoverBrushKey));
        return changed;
    }

    /// <summary>
    /// Latest and rise must both be "--". For a quote strip, rise amount and turnover must be "--"
    /// as well. Otherwise, a non-strip item with "--" latest and rise counts as a placeholder
    /// whatever its turnover shows.
    /// </summary>
    private static bool IsPlaceholder(BottomIndexItemViewData viewData)
    {
        return string.Equals(viewData.LatestText, "--", StringComparison.Ordinal) &&
               string.Equals(viewData.RiseText, "--", StringComparison.Ordinal) &&
               (!viewData.IsQuoteStrip ||
                string.Equals(viewData.RiseAmountText, "--", StringComparison.Ordinal) &&
                string.Equals(viewData.TurnoverText, "--", StringComparison.Ordinal));
    }

    /// <summary>
    /// CallerMemberName supplies the name from the private setters; Update passes nameof
    /// explicitly. Returns whether the field changed.
    /// </summary>
    private bool SetProperty(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
