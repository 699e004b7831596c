using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings;

/// <summary>A line style chosen in a line-style setting item.</summary>
/// <param name="BrushKey">Brush key or #colour of the line.</param>
/// <param name="Opacity">Opacity from 0 to 1.</param>
/// <param name="Width">Line width in pixels.</param>
/// <param name="DashStyle">Dash style.</param>
public sealed record LineStyleSettingValue(string? BrushKey, double Opacity, double Width, DrawingDashStyle DashStyle);

/// <summary>
/// 设置页通用控件：设置行、分隔线、开关、主下拉框、颜色/线型选择项与整数输入约束。
/// Every control takes its colours and sizes from theme keys, so all settings pages look alike.
/// </summary>
public static class SettingsControlFactory
{
    private const double SwatchPreviewSize = 18;
    private static readonly double[] LineWidths = [1, 2, 3, 4];

    /// <summary>A row with the title on the left and the option control on the right.</summary>
    public static Control CreateSettingRow(string title, Control option, double rowHeight)
    {
        var row = new DockPanel { Height = rowHeight, LastChildFill = false };
        var label = new FxTextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextPrimary");
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        option.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(option, Dock.Right);
        row.Children.Add(option);
        return row;
    }

    /// <summary>A full-width horizontal line of the given height.</summary>
    public static Control CreateDivider(double height)
    {
        var divider = new FxBorder { Height = height, HorizontalAlignment = HorizontalAlignment.Stretch };
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    /// <summary>A small switch that calls <paramref name="onChanged"/> whenever it is toggled.</summary>
    public static FxSwitch CreateSwitch(double width, double height, Action onChanged)
    {
        var toggle = new FxSwitch
        {
            Width = width,
            Height = height,
            MinWidth = 0,
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.IsCheckedChanged += (_, _) => onChanged();
        return toggle;
    }

    /// <summary>
    /// The settings-page drop-down: filled with <paramref name="items"/>, showing
    /// <paramref name="selectedItem"/> (null selects nothing), with a drop-down
    /// <paramref name="dropDownWidth"/> wide.
    /// </summary>
    public static FxComboBox CreatePrimaryComboBox(IEnumerable items, object? selectedItem, double dropDownWidth)
    {
        var comboBox = new FxComboBox
        {
            Variant = FxComboBoxVariant.PrimaryMedium,
            Size = GalvaRiaControlSize.Small,
            ItemsSource = items,
            VerticalAlignment = VerticalAlignment.Center,
            DropDownWidth = dropDownWidth
        };
        ApplySettingsComboBoxPopupStyle(comboBox);
        if (selectedItem is not null)
        {
            comboBox.SelectedItem = selectedItem;
        }

        return comboBox;
    }

    /// <summary>Text choices, e.g. a collection expression of labels.</summary>
    public static FxComboBox CreatePrimaryComboBox(IReadOnlyList<string> items, object? selectedItem, double dropDownWidth)
    {
        return CreatePrimaryComboBox((IEnumerable)items, selectedItem, dropDownWidth);
    }

    /// <summary>The drop-down surface shared by settings combo boxes.</summary>
    public static void ApplySettingsComboBoxPopupStyle(FxComboBox comboBox)
    {
        comboBox.SetDropDownBackgroundKey("Brush.SurfaceTertiary");
        comboBox.SetDropDownBorderBrushKey("Brush.Border04");
        comboBox.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        comboBox.SetDropDownCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
    }

    /// <summary>
    /// Colour swatch with opacity: <paramref name="getColor"/> and <paramref name="getOpacity"/>
    /// are read when it is built, and a pick reports the brush key (or #colour) and opacity.
    /// </summary>
    public static Control CreateColorOpacitySettingItem(
        Func<string?> getColor,
        Func<double> getOpacity,
        Action<string, double> onChanged,
        bool showOpacitySlider = true)
    {
        ColorSwatchSelector? selector = null;
        selector = new ColorSwatchSelector(
            showOpacitySlider: showOpacitySlider,
            onSelectionChanged: _ => Report(),
            onOpacityChanged: _ => Report())
        {
            PreviewSize = SwatchPreviewSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        var color = getColor();
        if (!string.IsNullOrWhiteSpace(color) && color.StartsWith('#'))
        {
            selector.SetSelectedHex(color);
        }
        else
        {
            selector.SetSelectedKey(color);
        }

        selector.SwatchOpacity = getOpacity();
        return selector;

        void Report()
        {
            var picked = selector?.SelectedBrushKey;
            if (!string.IsNullOrWhiteSpace(picked))
            {
                onChanged(picked, selector!.SwatchOpacity);
            }
        }
    }

    /// <summary>The drawing-panel colour item: a colour swatch with an opacity slider.</summary>
    public static Control CreateDrawingColorOpacitySettingItem(
        Func<string?> getColor,
        Func<double> getOpacity,
        Action<string, double> onChanged)
    {
        return CreateColorOpacitySettingItem(getColor, getOpacity, onChanged, showOpacitySlider: true);
    }

    /// <summary>Closes the flyout of a colour item built here, if it is open.</summary>
    public static void CloseStyleSettingPopup(Control? item)
    {
        if (item is Button { Flyout: { } flyout })
        {
            flyout.Hide();
        }
    }

    /// <summary>
    /// A line preview that opens colour, width and dash choices; every change reports the whole
    /// style. The getters are read again on each redraw.
    /// </summary>
    public static Control CreateLineStyleSettingItem(
        Func<string?> getBrushKey,
        Func<double> getOpacity,
        Func<double> getWidth,
        Func<DrawingDashStyle> getDashStyle,
        Action<LineStyleSettingValue> onChanged)
    {
        var preview = new LineStylePreview(getBrushKey, getOpacity, getWidth, getDashStyle)
        {
            Width = 72,
            Height = 20,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        void Report(string? brushKey, double opacity, double width, DrawingDashStyle dash)
        {
            onChanged(new LineStyleSettingValue(brushKey, opacity, width, dash));
            preview.InvalidateVisual();
        }

        var color = CreateColorOpacitySettingItem(
            getBrushKey,
            getOpacity,
            (key, opacity) => Report(key, opacity, getWidth(), getDashStyle()),
            showOpacitySlider: true);
        var widths = CreatePrimaryComboBox(LineWidths.Select(w => w.ToString(CultureInfo.InvariantCulture) + "px").ToArray(), null, 96);
        widths.SelectedIndex = Math.Max(0, Array.IndexOf(LineWidths, Math.Round(getWidth())));
        widths.SelectionChanged += (_, _) =>
        {
            if (widths.SelectedIndex >= 0)
            {
                Report(getBrushKey(), getOpacity(), LineWidths[widths.SelectedIndex], getDashStyle());
            }
        };
        var dashes = CreatePrimaryComboBox(new[] { "实线", "虚线", "点线" }, null, 96);
        dashes.SelectedIndex = (int)getDashStyle();
        dashes.SelectionChanged += (_, _) =>
        {
            if (dashes.SelectedIndex >= 0)
            {
                Report(getBrushKey(), getOpacity(), getWidth(), (DrawingDashStyle)dashes.SelectedIndex);
            }
        };

        var editor = new StackPanel { Orientation = Orientation.Vertical };
        editor.SetSpacingMetric(ComponentMetricKeys.GapSm);
        editor.Children.Add(color);
        editor.Children.Add(widths);
        editor.Children.Add(dashes);
        FlyoutBase.SetAttachedFlyout(preview, new Flyout { Content = editor });
        preview.PointerPressed += (_, e) =>
        {
            FlyoutBase.ShowAttachedFlyout(preview);
            e.Handled = true;
        };
        return preview;
    }

    /// <summary>
    /// Keeps a text box to whole numbers between <paramref name="min"/> and
    /// <paramref name="max"/>: non-digits are refused as they are typed, and the text is corrected
    /// when the box loses focus.
    /// </summary>
    public static void AttachBoundedIntegerBehavior(TextBox input, int min, int max)
    {
        input.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsAsciiDigit))
            {
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        input.LostFocus += (_, _) =>
        {
            var value = ParseBoundedInteger(input.Text, min, min, max);
            input.Text = value.ToString(CultureInfo.InvariantCulture);
        };
    }

    /// <summary>Parses a whole number clamped to [min, max]; text that does not parse gives <paramref name="fallback"/>.</summary>
    public static int ParseBoundedInteger(string? text, int fallback, int min, int max)
    {
        if (!long.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return (int)Math.Clamp(value, min, max);
    }

    /// <summary>Draws a horizontal sample of the current line style.</summary>
    /// <summary>
    /// Width and dash choices of a line, each drawn as a sample stroke; the current choice is
    /// highlighted and a click applies it. Dash choices appear only when
    /// <paramref name="allowDashStyle"/> is set. With <paramref name="showColorSection"/> the samples
    /// use the line's own colour and opacity, otherwise the primary text colour.
    /// </summary>
    public static Control CreateLineStrokeOptionsPanel(
        Func<double> getWidth,
        Action<double> applyWidth,
        Func<DrawingDashStyle> getDashStyle,
        Action<DrawingDashStyle> applyDashStyle,
        bool allowDashStyle,
        Func<string?> getColorKey,
        Func<double> getOpacity,
        bool showColorSection = false)
    {
        Func<string?> sampleBrushKey = showColorSection ? getColorKey : () => "Brush.TextPrimary";
        Func<double> sampleOpacity = showColorSection ? getOpacity : () => 1d;
        var panel = new StackPanel { Orientation = Orientation.Vertical, MinWidth = 120 };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        var options = new List<(Border Option, Func<bool> IsCurrent)>();

        void RefreshSelection()
        {
            foreach (var (option, isCurrent) in options)
            {
                option.SetBackgroundKey(isCurrent() ? "Brush.Interactive.PressedSurface" : "Brush.Transparent");
            }
        }

        void AddOption(Func<double> width, Func<DrawingDashStyle> dash, Func<bool> isCurrent, Action apply)
        {
            var option = new Border
            {
                Height = 24,
                Padding = new Thickness(8, 0),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new LineStylePreview(sampleBrushKey, sampleOpacity, width, dash) { Height = 24, Width = 96 }
            };
            option.PointerPressed += (_, e) =>
            {
                apply();
                RefreshSelection();
                e.Handled = true;
            };
            options.Add((option, isCurrent));
            panel.Children.Add(option);
        }

        foreach (var width in LineWidths)
        {
            AddOption(() => width, getDashStyle, () => Math.Abs(getWidth() - width) < 0.01, () => applyWidth(width));
        }

        if (allowDashStyle)
        {
            foreach (var dash in new[] { DrawingDashStyle.Solid, DrawingDashStyle.Dotted1, DrawingDashStyle.Dotted2 })
            {
                AddOption(getWidth, () => dash, () => getDashStyle() == dash, () => applyDashStyle(dash));
            }
        }

        RefreshSelection();
        return panel;
    }

    private sealed class LineStylePreview(
        Func<string?> getBrushKey,
        Func<double> getOpacity,
        Func<double> getWidth,
        Func<DrawingDashStyle> getDashStyle) : Control
    {
        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var key = getBrushKey() ?? "Brush.DataTrendLine";
            IBrush brush = key.StartsWith('#') && Color.TryParse(key, out var color)
                ? new SolidColorBrush(color)
                : Themes.Brushes[key];
            var pen = new Pen(brush, Math.Max(1, getWidth()))
            {
                DashStyle = getDashStyle() switch
                {
                    DrawingDashStyle.Dotted1 => new DashStyle(new double[] { 4, 3 }, 0),
                    DrawingDashStyle.Dotted2 => new DashStyle(new double[] { 1, 2 }, 0),
                    _ => null
                }
            };
            double y = Bounds.Height / 2;
            using (context.PushOpacity(Math.Clamp(getOpacity(), 0, 1)))
            {
                context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
            }
        }
    }
}
