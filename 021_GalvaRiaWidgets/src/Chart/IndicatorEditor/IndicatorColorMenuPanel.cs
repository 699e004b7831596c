/*
 * Builds a popup panel for picking one of 80 fixed palette colors, setting an opacity from 0 to
 * 100 with a slider, and inserting the result as a color formula string. The constructor creates
 * the shared preview brush, opacity text and slider. BuildContent then lays out four grid rows,
 * and UpdateSelection and UpdateOpacityText bring the preview and label in line with the defaults.
 * Swatch presses and slider changes both lead to UpdatePreview, which joins the selected palette
 * color with an alpha from CalculateAlpha. The insert button formats the current choice, passes it
 * to the insertFormula callback, then calls closeParentMenu.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标公式编辑器颜色菜单内容。它只拥有通达信约定的 10x8 固定调色板、颜色不透明度和插入动作；
/// 菜单开关、点击时机和公式编辑留在右键菜单与主编辑器。
/// </summary>
internal sealed class IndicatorColorMenuPanel : FxBorder
{
    private const double PanelWidth = 296d;
    private const double PanelContentHeight = 431d;
    private const double SwatchSlotSize = 26d;
    private const double SwatchSize = 20d;
    /// <summary>
    /// Palette index selected at construction. With 10 columns, 56 is row 5, column 6, both counted
    /// from zero.
    /// </summary>
    private const int DefaultSelectedIndex = 56;

    /// <summary>
    /// Used both to lay out swatch rows and to turn a row and column into a palette index.
    /// BuildPalette makes PaletteHexValues.Count / PaletteColumnCount rows, so 80 entries give 8
    /// rows, and a leftover partial row would get no swatches.
    /// </summary>
    internal const int PaletteColumnCount = 10;

    /// <summary>
    /// Entries are RRGGBB with no leading '#', and OnInsertColor copies them into the formula as
    /// they are. Some values appear twice. Each copy is its own index, and selection is tracked by
    /// index, so only the pressed slot is highlighted.
    /// </summary>
    internal static IReadOnlyList<string> PaletteHexValues { get; } = Array.AsReadOnly(
    [
        "FF2436", "FF5619", "FF9500", "07AB4B", "00C6D1", "199FFF", "4433FF", "B341D9", "EF39B2", "9899A0",
        "FFE5E8", "FFECE5", "FFEACC", "99E5B9", "9EFAFF", "B3DFFF", "E8E5FF", "F6EAFB", "FDE7F6", "FFFFFF",
        "FFBDC2", "FFC7B2", "FFD599", "67E49B", "6BF7FF", "80C9FF", "D0CCFF", "E5BFF2", "FAC6E9", "F4F4F6",
        "FF8A93", "FFA180", "FFBF66", "36E27E", "38F5FF", "4DB4FF", "A299FF", "D495EA", "F797D7", "9899A0",
        "FF5765", "FF7C4D", "FFAA33", "17CF63", "05F2FF", "4DB4FF", "7366FF", "C46BE1", "F368C4", "65666C",
        "FF2436", "FF5619", "FF9500", "07AB4B", "00C6D1", "199FFF", "4433FF", "B341D9", "EF39B2", "323235",
        "F00014", "E53D00", "CC7700", "037C35", "00969E", "0086E5", "1500FF", "9926BF", "E2129D", "121316",
        "BD0010", "B22F00", "995900", "024B20", "00656B", "0068B2", "1100CC", "771E95", "B30E7C", "000000"
    ]);

    /// <summary>
    /// Parsed once at type initialization with a '#' prefix, so entry i here matches
    /// PaletteHexValues[i]. UpdatePreview reads RGB from this array, while OnInsertColor reads the
    /// string list.
    /// </summary>
    private static readonly Color[] PaletteColors = PaletteHexValues
        .Select(hex => Avalonia.Media.Color.Parse("#" + hex))
        .ToArray();

    private readonly Action<string> _insertFormula;
    private readonly Action _closeParentMenu;
    private readonly FxBorder _previewFill;
    private readonly FxBorder _previewLine;
    /// <summary>
    /// One brush is shared by both preview borders, so setting its Color in UpdatePreview changes
    /// the fill and the line together.
    /// </summary>
    private readonly SolidColorBrush _previewBrush = new();
    private readonly FxTextBlock _opacityText;
    private readonly FxSlider _opacitySlider;
    /// <summary>
    /// Slot borders are stored in palette order, so a list position equals a palette index.
    /// UpdateSelection relies on this when it picks which slot gets the active border.
    /// </summary>
    private readonly List<FxBorder> _swatches = [];
    private int _selectedIndex = DefaultSelectedIndex;

    public IndicatorColorMenuPanel(Action<string> insertFormula, Action closeParentMenu)
    {
        ArgumentNullException.ThrowIfNull(insertFormula);
        ArgumentNullException.ThrowIfNull(closeParentMenu);

        _insertFormula = insertFormula;
        _closeParentMenu = closeParentMenu;
        Width = PanelWidth;
        Height = PanelContentHeight;
        Margin = new Thickness(0, 2);

        _previewFill = new FxBorder
        {
            Width = 40,
            Height = 24,
            Background = _previewBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        _previewFill.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);

        _previewLine = new FxBorder
        {
            Width = 40,
            Height = 2,
            Background = _previewBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        _opacityText = new FxTextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        _opacityText.SetFontSizeKey(FontKeys.Smaller);
        _opacityText.SetForegroundKey("Brush.TextPrimary");

        _opacitySlider = new FxSlider
        {
            Minimum = 0,
            Maximum = 100,
            Value = 100,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Fires for every slider property change; OnOpacityChanged keeps only Value changes.
        _opacitySlider.PropertyChanged += OnOpacityChanged;

        // Must run before UpdateSelection, because UpdateSelection walks _swatches, which
        // BuildPalette fills.
        Child = BuildContent();
        UpdateSelection(DefaultSelectedIndex);
        UpdateOpacityText();
    }

    private Control BuildContent()
    {
        // Row heights 52, 266, 65 and 48 add up to 431, the panel height. The rows hold the
        // preview, the palette, the opacity controls and the insert button.
        var layout = new FxGrid
        {
            RowDefinitions = new RowDefinitions("52,266,65,48"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var previewFrame = new FxBorder
        {
            Width = 100,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { _previewFill, _previewLine }
            }
        };
        previewFrame.SetBackgroundKey("Brush.SurfaceQuaternary");
        previewFrame.SetBorderBrushKey("Brush.Border04");
        previewFrame.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        previewFrame.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

        layout.Children.Add(new FxBorder
        {
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = previewFrame
        });

        layout.Children.Add(new FxBorder
        {
            Padding = new Thickness(9, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = BuildPalette(),
            [Grid.RowProperty] = 1
        });

        layout.Children.Add(new FxBorder
        {
            Padding = new Thickness(12, 2, 12, 11),
            Child = BuildOpacitySection(),
            [Grid.RowProperty] = 2
        });

        layout.Children.Add(new FxBorder
        {
            Padding = new Thickness(12, 8),
            Child = BuildInsertButton(),
            [Grid.RowProperty] = 3
        });

        return layout;
    }

    private Control BuildPalette()
    {
        var root = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // With 80 entries and 10 columns this makes 8 rows.
        for (var row = 0; row < PaletteHexValues.Count / PaletteColumnCount; row++)
        {
            var rowPanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            for (var column = 0; column < PaletteColumnCount; column++)
            {
                // For example, row 2, column 3 gives index 23.
                var paletteIndex = row * PaletteColumnCount + column;
                var swatch = new FxBorder
                {
                    Width = SwatchSize,
                    Height = SwatchSize,
                    Background = new SolidColorBrush(PaletteColors[paletteIndex]),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                swatch.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);

                // The 26-pixel slot is larger than the 20-pixel swatch, so its border can ring the
                // color without covering it. Tag stores the palette index that OnSwatchPressed
                // reads back.
                var target = new FxBorder
                {
                    Width = SwatchSlotSize,
                    Height = SwatchSlotSize,
                    Tag = paletteIndex,
                    Child = swatch,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                target.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
                target.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
                target.SetBorderBrushKey("Brush.Transparent");
                target.PointerPressed += OnSwatchPressed;
                _swatches.Add(target);
                rowPanel.Children.Add(target);
            }

            root.Children.Add(rowPanel);
        }

        return root;
    }

    private Control BuildOpacitySection()
    {
        var root = new FxGrid
        {
            RowDefinitions = new RowDefinitions("20,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var label = new FxTextBlock
        {
            Text = "透明度",
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextSecondary");
        root.Children.Add(label);

        var controls = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,52"),
            ColumnSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        controls.Children.Add(_opacitySlider);

        var opacityFrame = new FxBorder
        {
            Height = 24,
            Child = _opacityText,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1
        };
        opacityFrame.SetBackgroundKey("Brush.SurfaceQuaternary");
        opacityFrame.SetBorderBrushKey("Brush.Border04");
        opacityFrame.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        opacityFrame.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        controls.Children.Add(opacityFrame);
        controls[Grid.RowProperty] = 1;
        root.Children.Add(controls);

        return root;
    }

    private FxButton BuildInsertButton()
    {
        var button = new FxButton
        {
            Content = "插入颜色",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        button.SetBackgroundKey("Brush.SurfaceButtonBrand10");
        button.SetForegroundKey("Brush.TextBrand");
        button.Click += OnInsertColor;
        return button;
    }

    private void OnSwatchPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only slots tagged with an int are handled. Marking the event handled stops the press
        // from routing further up to parent controls.
        if (sender is FxBorder { Tag: int index })
        {
            UpdateSelection(index);
            e.Handled = true;
        }
    }

    private void UpdateSelection(int index)
    {
        // An out-of-range index is ignored, so the previous selection, highlight and preview stay
        // as they were.
        if (index < 0 || index >= PaletteHexValues.Count)
            return;

        _selectedIndex = index;
        for (var i = 0; i < _swatches.Count; i++)
        {
            _swatches[i].SetBorderBrushKey(i == index ? "Brush.BorderActive" : "Brush.Transparent");
        }

        UpdatePreview();
    }

    private void OnOpacityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Changes to any other slider property, such as layout or styling, do not touch the
        // preview.
        if (e.Property != RangeBase.ValueProperty)
            return;

        UpdatePreview();
        UpdateOpacityText();
    }

    private void UpdatePreview()
    {
        // Always a valid index, since it starts at 56 and UpdateSelection only stores in-range
        // values.
        var paletteColor = PaletteColors[_selectedIndex];
        _previewBrush.Color = Avalonia.Media.Color.FromArgb(
            CalculateAlpha(_opacitySlider.Value),
            paletteColor.R,
            paletteColor.G,
            paletteColor.B);
    }

    private void UpdateOpacityText()
    {
        // Shows the slider value rounded to a whole percent, so 62.5 becomes "63 %". Invariant
        // culture keeps the digits the same in every locale.
        _opacityText.Text = Math.Round(_opacitySlider.Value, MidpointRounding.AwayFromZero)
            .ToString(CultureInfo.InvariantCulture) + " %";
    }

    private void OnInsertColor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var alpha = CalculateAlpha(_opacitySlider.Value);
        var hex = PaletteHexValues[_selectedIndex];
        // At full opacity the formula is COLOR plus the six hex digits. Otherwise the alpha goes
        // in front as two uppercase hex digits: opacity 50 gives alpha 128, so the formula is
        // "COLOR80" followed by the hex.
        var formula = alpha == 255
            ? $"COLOR{hex}"
            : $"COLOR{alpha:X2}{hex}";

        // The formula is inserted first, and only then is the parent menu closed.
        _insertFormula(formula);
        _closeParentMenu();
    }

    /// <summary>
    /// Maps a percent to a byte by computing 255 * opacity / 100, rounding away from zero and
    /// clamping to 0..255. Worked values: 100 gives 255, 50 gives 127.5 and rounds to 128, 40 gives
    /// 102, and 0 gives 0.
    /// </summary>
    private static byte CalculateAlpha(double opacity)
        => (byte)Math.Clamp(Math.Round(255 * opacity / 100, MidpointRounding.AwayFromZero), 0, 255);
}
