/*
 * Static factory helpers that build the shared pieces of the login settings pages: titles,
 * descriptions, labeled input rows, a proxy type picker, titled sections and footer button rows.
 * Each helper returns a new control whose brushes, font sizes and spacing are set by resource keys
 * or metric expressions rather than literal values. Callers put a page together by nesting these
 * pieces, for example wrapping BuildLabeledRow grids in CreateSection or CreateVerticalGroup.
 */
namespace GalvaRia.Product.LoginBox.Settings;

using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;
using GalvaRia.CompositeControl.Settings;

internal static class LoginSettingsPageBase
{
    internal static readonly string SectionSpacingMetric = ComponentMetricKeys.GapLg;
    /// <summary>
    /// Composite metrics are expression strings that join two metric keys with " + ", so the
    /// resulting gap is the sum of both metrics.
    /// </summary>
    internal static readonly string SectionHeaderGapMetric =
        $"{ComponentMetricKeys.GapMd} + {ComponentMetricKeys.PaddingXs}";
    internal static readonly string ContentPaddingMetric =
        $"{ComponentMetricKeys.GapLg} + {ComponentMetricKeys.GapXs}";

    /// <summary>
    /// Pixel width of the label column in BuildLabeledRow, which keeps labels aligned across rows.
    /// </summary>
    internal const double LabelColumnWidth = 80;
    /// <summary>
    /// Shared by input boxes and the proxy combo box so every field in a row has the same height.
    /// </summary>
    internal const double FieldHeight = 32;
    internal const double ActionButtonWidth = 80;

    internal static FxTextBox CreateInputBox(string watermark)
    {
        // Setting Height, MinHeight and MaxHeight to the same value pins the box at 32 pixels so
        // the layout can neither stretch nor shrink it.
        var box = new FxTextBox
        {
            Watermark = watermark,
            Height = FieldHeight,
            MinHeight = FieldHeight,
            MaxHeight = FieldHeight,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        ApplyFieldSurface(box);
        return box;
    }

    internal static FxTextBlock CreatePageTitle(string text)
    {
        var title = new FxTextBlock
        {
            Text = text,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        };
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");
        return title;
    }

    internal static FxTextBlock CreatePageDescription(string text)
    {
        var description = new FxTextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        description.SetFontSizeKey(FontKeys.Smaller);
        description.SetForegroundKey("Brush.TextTertiary");
        return description;
    }

    /// <summary>
    /// Puts the label in the fixed 80-pixel column and the field in the star column, which takes
    /// all remaining width.
    /// </summary>
    internal static Grid BuildLabeledRow(string label, Control field)
    {
        var grid = CreateFormGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(LabelColumnWidth, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        grid.AddElement(CreateFieldLabel(label), 0, 0);
        grid.AddElement(field, 1, 0);
        return grid;
    }

    /// <summary>
    /// Gives the grid a single auto-sized row; callers add their own columns.
    /// </summary>
    internal static Grid CreateFormGrid()
    {
        var grid = new FxGrid();
        grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Auto));
        grid.SetColumnSpacingMetric(ComponentMetricKeys.GapMd);
        return grid;
    }

    internal static FxTextBlock CreateFieldLabel(string text)
    {
        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetForegroundKey("Brush.TextPrimary");
        label.SetFontSizeKey(FontKeys.Small);
        return label;
    }

    internal static ComboBox CreateProxyTypeComboBox()
    {
        // The first option is selected below, so a new picker starts on index 0.
        var comboBox = SettingsControlFactory.CreatePrimaryComboBox(
            new[]
            {
                "不使用代理",
                "使用系统代理",
                "HTTP 代理",
                "SOCKS5 代理",
            },
            null,
            136);
        // Width is set after the factory call, so 140 is the final width no matter what the
        // factory applies.
        comboBox.Width = 140;
        comboBox.Height = FieldHeight;
        comboBox.MinHeight = FieldHeight;
        comboBox.MaxHeight = FieldHeight;
        comboBox.HorizontalAlignment = HorizontalAlignment.Left;
        comboBox.SelectedIndex = 0;
        return comboBox;
    }

    /// <summary>
    /// The section spacing applies between every child, not only below the header; with no children
    /// the section holds just the header.
    /// </summary>
    internal static FxStackPanel CreateSection(string title, params Control[] children)
    {
        var section = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };
        section.SetSpacingMetric(SectionHeaderGapMetric);
        section.Children.Add(CreateSectionHeader(title));
        foreach (var child in children)
        {
            section.Children.Add(child);
        }

        return section;
    }

    internal static Control CreateSectionHeader(string title)
    {
        // The 3-pixel accent bar fills the header's first column, which is also 3 wide.
        var accent = new FxBorder
        {
            Width = 3,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        accent.SetBackgroundKey("Brush.BorderActive");

        var text = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        };
        text.SetFontSizeKey(FontKeys.Smaller);
        text.SetForegroundKey("Brush.TextPrimary");

        // Fixed height 18 (8 + 10) leaves room around the 14-pixel accent bar, which is centered
        // vertically.
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("3,*"),
            Height = 8 + 10,
        };
        header.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        header.AddElement(accent, 0, 0);
        header.AddElement(text, 1, 0);
        return header;
    }

    internal static FxStackPanel CreateVerticalGroup()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        return panel;
    }

    internal static FxStackPanel CreateFooterPanel()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        return panel;
    }

    private static void ApplyFieldSurface(TextBox box)
    {
        box.SetBackgroundKey("Brush.SurfaceQuinary");
        box.SetForegroundKey("Brush.TextPrimary");
        box.SetBorderBrushKey("Brush.Border12");
        box.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        // The radius metric is evaluated to a number once, here, and used for all four corners.
        box.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression());
    }
}
