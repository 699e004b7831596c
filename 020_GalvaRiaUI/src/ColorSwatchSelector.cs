/*
 * Shows a small preview square as a button whose flyout lists one clickable color square per entry
 * in BrushKeys, with an optional 0–100 opacity slider below. Colors come from a caller-supplied
 * resolver or the theme brush table and are re-resolved whenever the control is attached or theme
 * tokens change. The selected index, the has-selection flag and the opacity are shared by the
 * swatches, the slider, the preview and the public getters and setters, and each change flows
 * through UpdatePreview. Changing BrushKeys, ShowOpacitySlider or PreviewSize rebuilds or resizes
 * the matching visuals through class handlers registered in the static constructor.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;

namespace GalvaRia.UI;

/// <summary>
/// Button-triggered color swatch picker with flyout grid.
/// Optional: ShowOpacitySlider="True" PreviewSize="26"
/// </summary>
public class ColorSwatchSelector : Button
{
    private const double SwatchSize = 18;
    private const double SwatchSpacing = 5;
    private static readonly ControlTheme FlatFlyoutPresenterTheme = CreateFlatFlyoutPresenterTheme();
    private static readonly Color SelectedBorderColor = Color.FromRgb(147, 86, 255);
    private static readonly SolidColorBrush SelectedBorderBrush = new(SelectedBorderColor, 1);
    private static readonly SolidColorBrush NormalBorderBrush = new(Colors.Transparent);

    /// <summary>
    /// Holds the swatch borders in the same order as BrushKeys, so a swatch's position doubles as
    /// its key index; selection and theme refresh both rely on that alignment.
    /// </summary>
    private readonly List<Border> _swatches = [];
    private readonly SolidColorBrush _selectedPreviewBrush = new();
    private WrapPanel _swatchRow = null!;
    private FxSlider _opacitySlider = null!;
    private TextBlock _opacityText = null!;
    private readonly Border _selectedPreview;
    private Border _flyoutSurface;
    private readonly Action<int>? _onSelectionChanged;
    private readonly Action<double>? _onOpacityChanged;
    private readonly Func<string, Color>? _colorResolver;
    private bool _themeBindingRegistered;
    /// <summary>
    /// Starts true with index 0, so a new control shows the first key as selected until
    /// ClearSelection or another choice changes it.
    /// </summary>
    private bool _hasSelection = true;
    private string? _unselectedPreviewColorValue;
    /// <summary>
    /// Becomes -1 after ClearSelection; the getters then return null or Transparent through
    /// _hasSelection rather than reading this index.
    /// </summary>
    private int _selectedIndex;
    private double _opacity = 1.0;

    public static readonly StyledProperty<IReadOnlyList<string>> BrushKeysProperty =
        AvaloniaProperty.Register<ColorSwatchSelector, IReadOnlyList<string>>(nameof(BrushKeys), Array.Empty<string>());

    public static readonly StyledProperty<bool> ShowOpacitySliderProperty =
        AvaloniaProperty.Register<ColorSwatchSelector, bool>(nameof(ShowOpacitySlider));

    public static readonly StyledProperty<double> PreviewSizeProperty =
        AvaloniaProperty.Register<ColorSwatchSelector, double>(nameof(PreviewSize), SwatchSize);

    public IReadOnlyList<string> BrushKeys
    {
        get => GetValue(BrushKeysProperty);
        set => SetValue(BrushKeysProperty, value);
    }

    public bool ShowOpacitySlider
    {
        get => GetValue(ShowOpacitySliderProperty);
        set => SetValue(ShowOpacitySliderProperty, value);
    }

    public double PreviewSize
    {
        get => GetValue(PreviewSizeProperty);
        set => SetValue(PreviewSizeProperty, value);
    }

    public int SelectedIndex => _selectedIndex;

    public string? SelectedBrushKey
    {
        get
        {
            if (!_hasSelection)
                return null;

            var keys = BrushKeys;
            if (keys is null || _selectedIndex < 0 || _selectedIndex >= keys.Count)
                return null;
            return keys[_selectedIndex];
        }
    }

    public double SwatchOpacity
    {
        get => _opacity;
        set
        {
            // Out-of-range input is clamped, so 1.7 becomes 1.0. When the slider exists, assigning
            // its Value raises the slider's change handler, which also invokes the opacity
            // callback if the value differs.
            _opacity = Math.Clamp(value, 0.0, 1.0);
            if (_opacitySlider is not null)
                _opacitySlider.Value = _opacity * 100.0;
            if (_opacityText is not null)
                _opacityText.Text = $"{(int)(_opacity * 100)}%";
            UpdatePreview();
        }
    }

    public string? SelectedHex
    {
        get
        {
            if (!_hasSelection)
                return null;

            var c = SelectedColorWithOpacity;
            // Produces #AARRGGBB; for example, opacity 0.5 gives alpha (byte)127.5 = 127, written
            // as 7F.
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }

    static ColorSwatchSelector()
    {
        // Must run before any instance is built, because the optional-argument constructor falls
        // back to this list.
        AllRawBrushKeys = BuildAllRawBrushKeys();

        BrushKeysProperty.Changed.AddClassHandler<ColorSwatchSelector>((selector, _) => selector.RebuildSwatches());
        ShowOpacitySliderProperty.Changed.AddClassHandler<ColorSwatchSelector>((selector, _) => selector.RebuildFlyoutContent());
        PreviewSizeProperty.Changed.AddClassHandler<ColorSwatchSelector>((selector, _) => selector.ApplyPreviewSize());
    }

    public static IReadOnlyList<string> AllRawBrushKeys { get; }

    /// <summary>
    /// Builds 161 keys in total: 13 base names times 10 shades, then Gray0 to Gray10 (11 keys),
    /// White1 to White10 and Black1 to Black10.
    /// </summary>
    private static IReadOnlyList<string> BuildAllRawBrushKeys()
    {
        var keys = new List<string>();

        foreach (var baseName in new[] { "Primary", "Green", "Red", "Purple", "Yellow", "DarkBlue", "Cyan", "Orange", "Pink", "Emerald", "Crimson", "Cobalt", "BrandBlue" })
        {
            for (int i = 1; i <= 10; i++)
                keys.Add($"Brush.{baseName}{i}");
        }

        for (int i = 0; i <= 10; i++)
            keys.Add($"Brush.Gray{i}");

        for (int i = 1; i <= 10; i++)
            keys.Add($"Brush.White{i}");

        for (int i = 1; i <= 10; i++)
            keys.Add($"Brush.Black{i}");

        return keys;
    }

    public ColorSwatchSelector()
    {
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        BorderThickness = new Thickness(0);
        MinWidth = 0;
        MinHeight = 0;
        // The preview must exist before RebuildFlyoutContent below, because that call ends in
        // UpdatePreview, which writes to this border.
        _selectedPreview = new Border
        {
            Width = PreviewSize,
            Height = PreviewSize,
            CornerRadius = new CornerRadius(2),
            BorderBrush = Themes.Brushes["Brush.Border12"]!,
            Background = _selectedPreviewBrush,
            BorderThickness = new Thickness(1),
        };
        Content = _selectedPreview;

        _flyoutSurface = new Border();
        var flyout = new Flyout
        {
            Content = _flyoutSurface,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
        };
        Flyout = flyout;
        // Creates the swatch panel; swatches cannot exist before it, because BuildSwatches returns
        // early while _swatchRow is null.
        RebuildFlyoutContent();
    }

    private void ApplyPreviewSize()
    {
        var size = Math.Max(0, PreviewSize);
        _selectedPreview.Width = size;
        _selectedPreview.Height = size;
    }

    private static ControlTheme CreateFlatFlyoutPresenterTheme()
    {
        var theme = new ControlTheme(typeof(FlyoutPresenter));
        theme.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        theme.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        theme.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
        theme.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        theme.Setters.Add(new Setter(CornerRadiusProperty, new CornerRadius(0)));
        return theme;
    }

    public ColorSwatchSelector(
        IReadOnlyList<string>? brushKeys = null,
        bool showOpacitySlider = false,
        Action<int>? onSelectionChanged = null,
        Action<double>? onOpacityChanged = null,
        Func<string, Color>? colorResolver = null
    ) : this()
    {
        // Set before BrushKeys, so that the rebuild triggered by the BrushKeys change already
        // resolves colors through the supplied resolver.
        _colorResolver = colorResolver;
        BrushKeys = brushKeys ?? AllRawBrushKeys;
        ShowOpacitySlider = showOpacitySlider;
        _onSelectionChanged = onSelectionChanged;
        _onOpacityChanged = onOpacityChanged;

        // Builds the swatches explicitly as well, because the property change handlers only run
        // when the assigned value differs from the current one.
        BuildSwatches();
        UpdatePreview();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The flag keeps theme-token binding to a single registration across repeated attach and
        // detach cycles, while colors are still refreshed on every attach.
        if (!_themeBindingRegistered)
        {
            _themeBindingRegistered = true;
            this.BindThemeTokens(RefreshThemeBrushes);
        }

        RefreshThemeBrushes();
    }

    private void RebuildFlyoutContent()
    {
        // Guards against the ShowOpacitySlider change handler firing before the constructor has
        // created the flyout surface.
        if (_flyoutSurface is null)
            return;

        _flyoutSurface.Background = Themes.Brushes["Brush.SurfaceTertiary"];
        _flyoutSurface.Child = BuildFlyoutContent();
        BuildSwatches();
        UpdatePreview();
    }

    private Control BuildFlyoutContent()
    {
        // Cleared first so that, when the slider is hidden, the opacity setter and the slider
        // handler see no stale controls from an earlier build.
        _opacitySlider = null!;
        _opacityText = null!;

        _swatchRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Width = 240,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Control root = new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 8,
            Children =
            {
                new ScrollViewer { Content = _swatchRow, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };

        if (ShowOpacitySlider)
        {
            _opacityText = new TextBlock
            {
                Text = $"{(int)(_opacity * 100)}%",
                Foreground = Themes.Brushes["Brush.TextPrimary"],
                Width = 38,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };

            _opacityText.SetFontSizeKey(FontKeys.Smaller);

            _opacitySlider = new FxSlider
            {
                Minimum = 0,
                Maximum = 100,
                Value = _opacity * 100,
                Width = 100,
            };

            // Reacts only to changes of the slider's Value; this path updates the stored opacity
            // and the preview, then notifies the caller with a fraction from 0 to 1.
            _opacitySlider.PropertyChanged += (s, e) =>
            {
                if (e.Property != RangeBase.ValueProperty)
                    return;

                // Converts the slider's 0–100 scale to a fraction; a value of 40 becomes 0.4.
                _opacity = _opacitySlider!.Value / 100.0;
                if (_opacityText is not null)
                    _opacityText.Text = $"{(int)_opacitySlider!.Value}%";
                UpdatePreview();
                _onOpacityChanged?.Invoke(_opacity);
            };

            var sliderRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,40"),
                Margin = new Thickness(0, 4, 0, 0),
            };

            sliderRow.Children.Add(_opacitySlider);
            Grid.SetColumn(_opacityText, 1);
            sliderRow.Children.Add(_opacityText);

            ((StackPanel)root).Children.Add(sliderRow);
        }

        return root;
    }

    private void RebuildSwatches()
    {
        BuildSwatches();
        UpdatePreview();
    }

    private void BuildSwatches()
    {
        _swatches.Clear();
        // Clearing the list before this check keeps _swatches empty while no panel exists, so
        // SelectSwatch rejects every index until the panel is built.
        if (_swatchRow is null)
            return;

        _swatchRow.Children.Clear();

        var keys = BrushKeys;
        if (keys is null || keys.Count == 0)
            return;

        for (int i = 0; i < keys.Count; i++)
        {
            // Copies the loop variable so each PointerPressed handler selects its own index.
            var idx = i;
            var key = keys[i];
            Color color = ResolveColor(key);

            var swatch = new Border
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Margin = new Thickness(0, 0, SwatchSpacing, SwatchSpacing),
                CornerRadius = new CornerRadius(2),
                Background = CreateSolidBrush(color),
                BorderBrush = idx == _selectedIndex ? Themes.Brushes["Brush.BorderBrand"]! : NormalBorderBrush,
                BorderThickness = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Marks the press as handled and closes the flyout, so a single click both picks the
            // color and dismisses the picker.
            swatch.PointerPressed += (_, e) =>
            {
                SelectSwatch(idx);
                e.Handled = true;
                Flyout!.Hide();
            };

            _swatches.Add(swatch);
            _swatchRow.Children.Add(swatch);
        }
    }

    private void SelectSwatch(int index)
    {
        // Checks against the swatches that were built rather than against BrushKeys, so indices
        // cannot be selected before the swatches exist.
        if (index < 0 || index >= _swatches.Count)
            return;

        _hasSelection = true;
        _selectedIndex = index;
        for (int i = 0; i < _swatches.Count; i++)
        {
            _swatches[i].BorderBrush = i == index ? Themes.Brushes["Brush.BorderBrand"]! : NormalBorderBrush;
        }

        UpdatePreview();
        // The callback runs even when the same index is chosen again.
        _onSelectionChanged?.Invoke(index);
    }

    private void UpdatePreview()
    {
        if (_hasSelection)
        {
            _selectedPreviewBrush.Color = SelectedColorWithOpacity;
            _selectedPreview.BorderBrush = Themes.Brushes["Brush.Border12"]!;
            return;
        }

        // With no selection, the preview shows the value set by SetUnselectedPreview, or the
        // fallback theme color.
        _selectedPreviewBrush.Color = ResolveUnselectedPreviewColor();
        _selectedPreview.BorderBrush = Themes.Brushes["Brush.Border12"]!;
    }

    private void RefreshThemeBrushes()
    {
        if (_flyoutSurface is not null)
            _flyoutSurface.Background = Themes.Brushes["Brush.SurfaceTertiary"];

        _selectedPreview.BorderBrush = Themes.Brushes["Brush.Border12"]!;
        // Updates each existing brush in place from its key, so the swatches follow theme changes
        // without being recreated.
        for (int i = 0; i < _swatches.Count; i++)
        {
            if (_swatches[i].Background is SolidColorBrush swatchBrush)
            {
                var keys = BrushKeys;
                if (keys is not null && keys.Count > 0 && i < keys.Count)
                    swatchBrush.Color = ResolveColor(keys[i]);
            }

            _swatches[i].BorderBrush = i == _selectedIndex
                ? Themes.Brushes["Brush.BorderBrand"]!
                : NormalBorderBrush;
        }

        UpdatePreview();
    }

    /// <summary>
    /// Returns Gray for an empty key or for a theme entry that is not a solid brush. A supplied
    /// resolver takes precedence over the theme table for every non-empty key.
    /// </summary>
    private Color ResolveColor(string brushKey)
    {
        if (string.IsNullOrEmpty(brushKey))
            return Colors.Gray;

        if (_colorResolver is not null)
            return _colorResolver.Invoke(brushKey);

        if (Themes.Brushes[brushKey] is ISolidColorBrush sb)
            return sb.Color;

        return Colors.Gray;
    }

    private static SolidColorBrush CreateSolidBrush(Color color)
    {
        return new SolidColorBrush(color)
        {
            Opacity = 1.0
        };
    }

    public void SetUnselectedPreview(string? brushKeyOrHex)
    {
        // Blank or whitespace input is stored as null, which makes the preview fall back to the
        // theme color.
        _unselectedPreviewColorValue = string.IsNullOrWhiteSpace(brushKeyOrHex) ? null : brushKeyOrHex;
        UpdatePreview();
    }

    // ---- Public API ----

    public Color SelectedColor
    {
        get
        {
            // Out-of-range indices yield Gray instead, so callers can tell "no selection"
            // (Transparent) from an index that does not match the keys.
            if (!_hasSelection)
                return Colors.Transparent;

            var keys = BrushKeys;
            if (keys is null || _selectedIndex < 0 || _selectedIndex >= keys.Count)
                return Colors.Gray;
            return ResolveColor(keys[_selectedIndex]);
        }
    }

    public Color SelectedColorWithOpacity
    {
        get
        {
            var c = SelectedColor;
            // The alpha comes only from the opacity, not from the resolved color; opacity 0.25
            // gives (byte)63.75 = 63.
            return Color.FromArgb((byte)(_opacity * 255), c.R, c.G, c.B);
        }
    }

    /// <summary>
    /// Looks for an exact match only: it returns the index of the first key whose resolved color
    /// equals the argument, including alpha. It returns 0 when nothing matches or the key list is
    /// empty.
    /// </summary>
    public int FindNearestPreset(Color color)
    {
        var keys = BrushKeys;
        if (keys is null || keys.Count == 0)
            return 0;

        for (int i = 0; i < keys.Count; i++)
        {
            if (ResolveColor(keys[i]) == color)
                return i;
        }

        return 0;
    }

    public void SetSelectedIndex(int index)
    {
        SelectSwatch(index);
    }

    /// <summary>
    /// Clears the swatch selection so no color preset is highlighted.
    /// </summary>
    public void ClearSelection()
    {
        // Only the highlight is cleared; the selection-changed callback is not invoked.
        _hasSelection = false;
        _selectedIndex = -1;
        for (int i = 0; i < _swatches.Count; i++)
        {
            _swatches[i].BorderBrush = NormalBorderBrush;
        }

        UpdatePreview();
    }

    /// <summary>
    /// Selects a swatch by its brush key string.
    /// </summary>
    public void SetSelectedKey(string? brushKey)
    {
        if (string.IsNullOrEmpty(brushKey))
        {
            ClearSelection();
            return;
        }

        var keys = BrushKeys;
        if (keys is null)
            return;

        // An unknown key leaves the current selection unchanged.
        for (int i = 0; i < keys.Count; i++)
        {
            if (keys[i] == brushKey)
            {
                SetSelectedIndex(i);
                return;
            }
        }
    }

    /// <summary>
    /// Selects the matching preset for a hex string, preserving the parsed alpha as opacity.
    /// </summary>
    public void SetSelectedHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            ClearSelection();
            return;
        }

        try
        {
            Color color;
            // A nine-character string whose second character is an uppercase A–F is read here as
            // #AARRGGBB. Any other form goes to Color.Parse.
            if (hex.Length == 9
                && hex[1] is (>= 'A' and <= 'F'))
            {
                var alpha = Convert.ToByte(hex.Substring(1, 2), 16);
                var red = Convert.ToByte(hex.Substring(3, 2), 16);
                var green = Convert.ToByte(hex.Substring(5, 2), 16);
                var blue = Convert.ToByte(hex.Substring(7, 2), 16);
                color = Color.FromArgb(alpha, red, green, blue);
            }
            else
            {
                color = Color.Parse(hex);
            }

            // The parsed alpha becomes the opacity before the preset is matched, so "#80FF0000"
            // sets the opacity to 128/255 ≈ 0.502.
            SwatchOpacity = color.A / 255.0;
            // The alpha is set to opaque before matching, so a match succeeds only if the preset's
            // resolved color is itself fully opaque.
            var rgb = Color.FromRgb(color.R, color.G, color.B);
            SetSelectedIndex(FindNearestPreset(rgb));
        }
        catch
        {
            // Invalid hex — leave selection unchanged
        }
    }

    private static Color ResolveThemeColor(string brushKey, Color fallback)
    {
        return Themes.Brushes[brushKey] is ISolidColorBrush brush
            ? brush.Color
            : fallback;
    }

    private Color ResolveUnselectedPreviewColor()
    {
        if (!string.IsNullOrWhiteSpace(_unselectedPreviewColorValue))
        {
            // A value that does not start with "#" is tried as a theme key first. Anything else,
            // or a key without a solid brush, is then given to Color.Parse.
            if (!_unselectedPreviewColorValue.StartsWith("#", StringComparison.Ordinal) &&
                Themes.Brushes[_unselectedPreviewColorValue] is ISolidColorBrush brush)
            {
                return brush.Color;
            }

            try
            {
                return Color.Parse(_unselectedPreviewColorValue);
            }
            catch
            {
            }
        }

        // Both an unparsable value and no value at all end here.
        return ResolveThemeColor("Brush.SurfaceSecondary", Colors.Transparent);
    }
}
