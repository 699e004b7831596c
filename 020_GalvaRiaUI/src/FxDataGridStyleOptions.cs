/*
 * Holds a fixed set of visual settings for a data grid: brushes, borders, padding, fonts,
 * alignment and sizes, each set once through an object initializer. Most brush defaults are looked
 * up in Themes.Brushes by key as each instance is built, so an instance holds the theme brushes of
 * that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public sealed class FxDataGridStyleOptions
{
    /// <summary>
    /// Style class name kept internal, so only code in this assembly can refer to it.
    /// </summary>
    internal const string AlternatingRowClass = "fx-alt-row";

    /// <summary>
    /// Builds a new instance on each access, so callers never share one; it differs from plain
    /// construction only in filling in the two brush key strings.
    /// </summary>
    public static FxDataGridStyleOptions Default => new()
    {
        ForegroundBrushKey = "Brush.TextPrimary",
        HeaderForegroundBrushKey = "Brush.TextSecondary"
    };

    public IBrush Background { get; init; } = Themes.Brushes["Brush.SurfaceSecondary"];

    public IBrush Foreground { get; init; } = Themes.Brushes["Brush.TextPrimary"];

    /// <summary>
    /// Empty unless set, as Default does; it is set apart from the resolved Foreground brush, so
    /// the two can disagree.
    /// </summary>
    public string ForegroundBrushKey { get; init; } = string.Empty;

    public IBrush BorderBrush { get; init; } = Brushes.Transparent;

    public Thickness BorderThickness { get; init; } = new(0);

    public IBrush HeaderBackground { get; init; } = Themes.Brushes["Brush.SurfaceSecondary"];

    public IBrush HeaderForeground { get; init; } = Themes.Brushes["Brush.TextSecondary"];

    public string HeaderForegroundBrushKey { get; init; } = string.Empty;

    public IBrush HeaderBorderBrush { get; init; } = Brushes.Transparent;

    public IBrush HeaderHoverBackground { get; init; } = Themes.Brushes["Brush.SurfaceHover"];

    public Thickness HeaderBorderThickness { get; init; } = new(0);

    public Thickness HeaderPadding { get; init; } = new(8, 0, 8, 0);

    public IControlTemplate? HeaderControlTemplate { get; init; }

    public IDataTemplate? HeaderTemplate { get; init; }

    public HorizontalAlignment HeaderHorizontalContentAlignment { get; init; } = HorizontalAlignment.Stretch;

    public DataGridGridLinesVisibility GridLinesVisibility { get; init; } = DataGridGridLinesVisibility.None;

    public IBrush RowBackground { get; init; } = Brushes.Transparent;

    public IBrush AlternatingRowBackground { get; init; } = Themes.Brushes["Brush.SurfaceQuaternary"];

    /// <summary>
    /// Computed for each instance by composing the quaternary surface brush, the same one
    /// AlternatingRowBackground uses, with the hover brush.
    /// </summary>
    public IBrush RowHoverBackground { get; init; } = ThemeBrushComposer.Compose(Themes.Brushes["Brush.SurfaceQuaternary"], Themes.Brushes["Brush.SurfaceHover"]);

    public IBrush SelectedRowBackground { get; init; } = Themes.Brushes["Brush.SurfaceActive"];

    public IBrush CellBorderBrush { get; init; } = Brushes.Transparent;

    public Thickness CellBorderThickness { get; init; } = new(0);

    public Thickness CellPadding { get; init; } = new(8, 0, 8, 0);

    /// <summary>
    /// Font settings are stored as resource key strings from FontKeys rather than as resolved
    /// values, unlike the brush properties.
    /// </summary>
    public string FontFamilyKey { get; init; } = FontKeys.Family;

    public string HeaderFontSizeKey { get; init; } = FontKeys.Smallest;

    public string CellFontSizeKey { get; init; } = FontKeys.Smallest;

    public FontWeight HeaderFontWeight { get; init; } = FontWeight.Normal;

    public FontWeight CellFontWeight { get; init; } = FontWeight.Normal;

    public TextAlignment HeaderTextAlignment { get; init; } = TextAlignment.Center;

    public TextAlignment CellTextAlignment { get; init; } = TextAlignment.Center;

    /// <summary>
    /// Sizes are in Avalonia's device-independent units; rows and headers both default to 24.
    /// </summary>
    public double RowHeight { get; init; } = 24;

    public double HeaderHeight { get; init; } = 24;

    public double MinColumnWidth { get; init; } = 60;

    public bool UseAlternatingRows { get; init; } = true;
}
