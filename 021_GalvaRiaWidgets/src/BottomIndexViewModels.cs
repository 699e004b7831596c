/*
 * Turns quote fields for the configured bottom-bar indices into bindable display state.
 * BottomIndexPresenterCollection holds one BottomIndexItemPresenter per spec and routes each
 * incoming field dictionary by Security. Each presenter builds view data through
 * BottomIndexItemViewDataFactory and keeps earlier values where the new data only has
 * placeholders. It then pushes the result into a BottomIndexItemViewModel, whose change
 * notifications drive the control. Apply ignores securities that Rebuild did not add, and until
 * data arrives an item shows its configured name with "--" values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// The configured name is what placeholders display and the first fallback when a quote carries no
/// name.
/// </summary>
internal readonly record struct BottomIndexSpec(Security Security, string Name);

internal readonly record struct BottomIndexItemViewData(
    string Name,
    string LatestText,
    string RiseText,
    string LatestBrushKey,
    string RiseBrushKey);

internal static class BottomIndexItemViewDataFactory
{
    /// <summary>
    /// "--" marks a missing value. The presenter and the view model detect absent data by exact
    /// string equality against it.
    /// </summary>
    internal const string PlaceholderText = "--";

    public static BottomIndexItemViewData CreatePlaceholder(BottomIndexSpec spec)
    {
        return new BottomIndexItemViewData(spec.Name, PlaceholderText, PlaceholderText, "Brush.TextSecondary", "Brush.TextSecondary");
    }

    /// <summary>
    /// Both texts come from the shared field formatter. The color keys are computed from the same
    /// fields plus the formatted text, so a value and its color are derived together.
    /// </summary>
    public static BottomIndexItemViewData Create(
        Security security,
        string fallbackName,
        Dictionary<QuoteField, object?> fields)
    {
        string latestText = FieldTextConverter.Convert(security, QuoteFields.latest, fields, FieldValueFormat.Price);
        string riseText = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueFormat.Percentage);
        return new BottomIndexItemViewData(
            ResolveDisplayName(fallbackName, fields),
            latestText,
            riseText,
            FieldColorKeyConverter.Convert(security, QuoteFields.latest, fields, FieldValueColor.Latest, latestText, false),
            FieldColorKeyConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueColor.Rise, riseText, false));
    }

    /// <summary>
    /// Uses the quote's security_name unless it is absent, null, blank or itself "--"; in any of
    /// those cases the fallback name is returned.
    /// </summary>
    private static string ResolveDisplayName(string stableFallbackName, Dictionary<QuoteField, object?> fields)
    {
        if (!fields.TryGetValue(QuoteFields.security_name, out object? nameValue) || nameValue == null)
        {
            return stableFallbackName;
        }

        string name = nameValue.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) || name == PlaceholderText ? stableFallbackName : name;
    }
}

internal sealed class BottomIndexItemPresenter
{
    private readonly BottomIndexSpec _spec;
    private readonly BottomIndexItemControl _control;
    private readonly BottomIndexItemViewModel _viewModel;

    public BottomIndexItemPresenter(BottomIndexSpec spec)
    {
        _spec = spec;
        _viewModel = new BottomIndexItemViewModel(BottomIndexItemViewDataFactory.CreatePlaceholder(spec));
        _control = new BottomIndexItemControl(spec, _viewModel);
    }

    public Security Security => _spec.Security;

    public string DisplayName => _spec.Name;

    public BottomIndexItemControl Control => _control;

    public void Reset()
    {
        _viewModel.Update(BottomIndexItemViewDataFactory.CreatePlaceholder(_spec));
    }

    public bool Apply(Dictionary<QuoteField, object?> fields)
    {
        // Falls back to the currently shown name, or to the security code if that is blank, so a
        // quote without a name keeps the last displayed one.
        string fallbackName = string.IsNullOrWhiteSpace(_viewModel.Name) ? _spec.Security.Code.ToString() : _viewModel.Name;
        BottomIndexItemViewData viewData = BottomIndexItemViewDataFactory.Create(_spec.Security, fallbackName, fields);
        return _viewModel.Update(KeepPreviousValuesWhenMissing(viewData));
    }

    /// <summary>
    /// Example: shown latest is "3050.12", incoming latest is "--" and incoming rise is "+0.50%".
    /// The result keeps "3050.12" with its old brush key and takes the new rise text and brush.
    /// Text and brush move together so a kept value keeps its color.
    /// </summary>
    private BottomIndexItemViewData KeepPreviousValuesWhenMissing(BottomIndexItemViewData viewData)
    {
        bool keepLatest = ShouldKeepPreviousValue(viewData.LatestText, _viewModel.LatestText);
        bool keepRise = ShouldKeepPreviousValue(viewData.RiseText, _viewModel.RiseText);
        return new BottomIndexItemViewData(
            viewData.Name,
            keepLatest ? _viewModel.LatestText : viewData.LatestText,
            keepRise ? _viewModel.RiseText : viewData.RiseText,
            keepLatest ? _viewModel.LatestBrushKey : viewData.LatestBrushKey,
            keepRise ? _viewModel.RiseBrushKey : viewData.RiseBrushKey);
    }

    /// <summary>
    /// Only a real value is protected: if the current text is already "--", the incoming
    /// placeholder is taken. Reset is what returns an item to placeholders.
    /// </summary>
    private static bool ShouldKeepPreviousValue(string incomingText, string currentText)
    {
        return incomingText == BottomIndexItemViewDataFactory.PlaceholderText && currentText != BottomIndexItemViewDataFactory.PlaceholderText;
    }
}

internal sealed class BottomIndexPresenterCollection
{
    private readonly List<BottomIndexItemPresenter> _items = new();
    private readonly Dictionary<Security, BottomIndexItemPresenter> _itemsBySecurity = new();

    public IReadOnlyList<BottomIndexItemPresenter> Items => _items;

    /// <summary>
    /// Replaces every presenter, so earlier controls and values are dropped. If two specs share a
    /// Security, both appear in Items, but the lookup maps to the later one and only it receives
    /// quotes.
    /// </summary>
    public void Rebuild(IReadOnlyList<BottomIndexSpec> specs)
    {
        _items.Clear();
        _itemsBySecurity.Clear();
        foreach (BottomIndexSpec spec in specs)
        {
            BottomIndexItemPresenter presenter = new(spec);
            _items.Add(presenter);
            _itemsBySecurity[spec.Security] = presenter;
        }
    }

    public void ResetAll()
    {
        foreach (BottomIndexItemPresenter item in _items)
        {
            item.Reset();
        }
    }

    public bool Apply(Security security, Dictionary<QuoteField, object?> fields)
    {
        // Returns false for an unknown security, or when the presenter reports no counted change.
        return _itemsBySecurity.TryGetValue(security, out BottomIndexItemPresenter? presenter) && presenter.Apply(fields);
    }
}

internal sealed class BottomIndexItemViewModel : INotifyPropertyChanged
{
    private string _name;
    private string _latestText;
    private string _riseText;
    private string _latestBrushKey;
    private string _riseBrushKey;
    /// <summary>
    /// True while both the latest and the rise text are "--".
    /// </summary>
    private bool _isPlaceholder;

    public BottomIndexItemViewModel(BottomIndexItemViewData viewData)
    {
        _name = viewData.Name;
        _latestText = viewData.LatestText;
        _riseText = viewData.RiseText;
        _latestBrushKey = viewData.LatestBrushKey;
        _riseBrushKey = viewData.RiseBrushKey;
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

    public string RiseText
    {
        get => _riseText;
        private set => SetProperty(ref _riseText, value);
    }

    public string LatestBrushKey
    {
        get => _latestBrushKey;
        private set => SetProperty(ref _latestBrushKey, value);
    }

    public string RiseBrushKey
    {
        get => _riseBrushKey;
        private set => SetProperty(ref _riseBrushKey, value);
    }

    /// <summary>
    /// Every property is updated and raises a notification when it changes. The return value is
    /// true only when the placeholder state flips or the name changes, so a new price alone returns
    /// false. Names are passed explicitly because CallerMemberName here would supply "Update".
    /// </summary>
    public bool Update(BottomIndexItemViewData viewData)
    {
        bool wasPlaceholder = _isPlaceholder;
        bool isPlaceholder = IsPlaceholder(viewData);
        _isPlaceholder = isPlaceholder;
        bool changed = wasPlaceholder != isPlaceholder;
        changed |= SetProperty(ref _name, viewData.Name, nameof(Name));
        SetProperty(ref _latestText, viewData.LatestText, nameof(LatestText));
        SetProperty(ref _riseText, viewData.RiseText, nameof(RiseText));
        SetProperty(ref _latestBrushKey, viewData.LatestBrushKey, nameof(LatestBrushKey));
        SetProperty(ref _riseBrushKey, viewData.RiseBrushKey, nameof(RiseBrushKey));
        return changed;
    }

    private static bool IsPlaceholder(BottomIndexItemViewData viewData)
    {
        return string.Equals(viewData.LatestText, BottomIndexItemViewDataFactory.PlaceholderText, StringComparison.Ordinal)
            && string.Equals(viewData.RiseText, BottomIndexItemViewDataFactory.PlaceholderText, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses ordinal comparison, so an identical value raises no event, and the result tells the
    /// caller whether anything changed.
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
