/*
 * Builds and drives one clickable trade history row. The row is a clipped border around a
 * five-cell grid: time, price, a count host (text plus a small icon), bid and extra. Apply copies
 * a display value into the cells and repaints them. ApplyLayout packs only the visible cells into
 * grid columns and sizes them. Pressing the row reports the index last given to SetRowIndex.
 * Automation name and help text are rebuilt from the stored display and layout.
 */
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;
using GalvaRia.Widgets.TradeHistory;
using Avalonia;
using System;
using System.Linq;

namespace GalvaRia.Widgets;

/// <summary>
/// Selection state, row index, display and layout are kept between calls so that repainting and
/// automation text can be redone without new data.
/// </summary>
internal sealed class TradeHistoryRowPresenter
{
    private readonly FxBorder _root;
    private readonly Grid _grid;
    private readonly FxTextBlock _timeText;
    private readonly FxTextBlock _priceText;
    private readonly FxTextBlock _countText;
    private readonly Image _countIcon;
    private readonly Grid _countHost;
    private readonly FxTextBlock _bidText;
    private readonly FxTextBlock _extraText;
    private readonly Action<int> _pressedHandler;
    private int _rowIndex;
    private bool _isSelected;

    public Border Root => _root;

    private TradeHistoryRowDisplay _display = TradeHistoryRowDisplay.Empty;
    /// <summary>
    /// Stored by ApplyLayout and read only when automation names are built, so those names use the
    /// headers and visibility of the last applied layout.
    /// </summary>
    private TradeHistoryColumnLayout _columnLayout = TradeHistoryColumnLayout.CreateDefault();

    public TradeHistoryRowPresenter(Action<int> pressedHandler)
    {
        _pressedHandler = pressedHandler;
        _root = new FxBorder
        {
            ClipToBounds = true
        };

        _grid = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnSpacing = 8d
        };
        for (int columnIndex = 0; columnIndex < 5; columnIndex++)
        {
            // Five auto-sized columns to start with; ConfigureColumns later rebuilds this list to
            // match the visible cells.
            _grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
        }

        _timeText = CreateCellText(HorizontalAlignment.Left, TextAlignment.Left, true, FontWeight.Normal);
        _priceText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, true, FontWeight.Normal);
        _countText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, true, FontWeight.Normal);
        _bidText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, true, FontWeight.Normal);
        _extraText = CreateCellText(HorizontalAlignment.Stretch, TextAlignment.Center, false, FontWeight.Medium);

        _countIcon = new FxImage
        {
            Width = 12d,
            Height = 12d,
            IsVisible = false,
            Margin = new Thickness(2d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        _countHost = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0d)
        };
        _countHost.Children.Add(_countText);
        _countHost.Children.Add(_countIcon);
        Grid.SetColumn(_countIcon, 1);

        // The order of adding matters: ConfigureColumns reads grid.Children by logical column
        // index, so child 0 must be time and child 4 extra.
        _grid.Children.Add(_timeText);
        _grid.Children.Add(_priceText);
        _grid.Children.Add(_countHost);
        _grid.Children.Add(_bidText);
        _grid.Children.Add(_extraText);

        Grid.SetColumn(_priceText, 1);
        Grid.SetColumn(_countHost, 2);
        Grid.SetColumn(_bidText, 3);
        Grid.SetColumn(_extraText, 4);

        _root.Child = _grid;
        GalvaRiaAutomation.SetControl(
            _root,
            "成交记录",
            "成交明细列表行");
        _root.PointerPressed += Root_PointerPressed;
        // Paints the starting foregrounds from the empty display and the unselected background
        // before any data arrives.
        SetSelected(false);
    }

    /// <summary>
    /// Hidden columns get zero width. Fixed mode, and the time and extra columns in any mode, get
    /// their pixel width. In flexible mode price, count and bid share the leftover space as stars.
    /// Price gets 3* when its layout width is under 52. Example: price width 40 with count and bid
    /// visible gives stars 3, 1 and 1, so price takes three fifths of the shared space.
    /// </summary>
    internal static GridLength ResolveColumnWidth(TradeHistoryColumnLayout layout, int index)
    {
        if (!layout.IsVisible(index))
        {
            return new GridLength(0d);
        }

        if (!layout.UsesFlexibleValueColumns || index is < 1 or > 3)
        {
            return new GridLength(layout.GetWidth(index));
        }

        return new GridLength(
            index == 1 && layout.GetWidth(index) < 52d ? 3d : 1d,
            GridUnitType.Star);
    }

    public void ApplyLayout(TradeHistoryColumnLayout layout, double rowHeight)
    {
        _columnLayout = layout;
        _root.Height = rowHeight;
        ConfigureColumns(_grid, layout);
    }

    /// <summary>
    /// Packs visible cells into consecutive grid columns. Example: if count (logical 2) is hidden,
    /// time, price, bid and extra go to columns 0 to 3, and a fifth definition left over is
    /// removed. Hidden cells are parked in column 0, where they take no space. Definitions are
    /// added when there are too few and trimmed from the end when there are too many, so the count
    /// always equals the number of visible cells.
    /// </summary>
    internal static void ConfigureColumns(Grid grid, TradeHistoryColumnLayout layout)
    {
        var visibleColumnIndex = 0;
        for (int logicalColumnIndex = 0; logicalColumnIndex < 5; logicalColumnIndex++)
        {
            var child = grid.Children[logicalColumnIndex];
            child.IsVisible = layout.IsVisible(logicalColumnIndex);
            Grid.SetColumn(child, child.IsVisible ? visibleColumnIndex : 0);

            if (!child.IsVisible)
            {
                continue;
            }

            if (grid.ColumnDefinitions.Count <= visibleColumnIndex)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            grid.ColumnDefinitions[visibleColumnIndex].Width = ResolveColumnWidth(layout, logicalColumnIndex);
            visibleColumnIndex++;
        }

        while (grid.ColumnDefinitions.Count > visibleColumnIndex)
        {
            grid.ColumnDefinitions.RemoveAt(grid.ColumnDefinitions.Count - 1);
        }

        grid.ColumnSpacing = 8d;
    }

    /// <summary>
    /// Text values are set before RefreshThemeBrushes so colors match the new display's brush keys.
    /// An empty bid is shown as "--". The count icon is hidden and its source cleared on every
    /// call.
    /// </summary>
    public void Apply(TradeHistoryRowDisplay display)
    {
        _display = display;
        _timeText.Text = display.TimeText;
        _priceText.Text = display.PriceText;
        _countText.Text = display.CountText;
        _bidText.Text = string.IsNullOrEmpty(display.BidText) ? "--" : display.BidText;
        _extraText.Text = display.ExtraText;
        RefreshThemeBrushes();
        _countIcon.IsVisible = false;
        _countIcon.Source = null;
    }

    public void UpdateAutomationMetadata(int rowIndex, int totalRows)
    {
        // Record struct equality compares every field, so only a row equal in all fields to the
        // empty display counts as blank and gets raw automation data with no name.
        if (_display == TradeHistoryRowDisplay.Empty)
        {
            GalvaRiaAutomation.SetRaw(_root);
            return;
        }

        GalvaRiaAutomation.SetControl(
            _root,
            BuildAutomationName(rowIndex),
            BuildAutomationHelpText(totalRows));
    }

    /// <summary>
    /// Looks up each brush again from the current theme table, so calling this after a theme change
    /// recolors the row. Direct Foreground values set here win over the foreground key set when the
    /// cell was created.
    /// </summary>
    public void RefreshThemeBrushes()
    {
        _timeText.Foreground = ColorKeyConverter.GetBrush(_display.TimeBrushKey);
        _priceText.Foreground = ColorKeyConverter.GetBrush(_display.PriceBrushKey);
        _countText.Foreground = ColorKeyConverter.GetBrush(_display.CountBrushKey);
        _bidText.Foreground = ColorKeyConverter.GetBrush(_display.BidBrushKey);
        _extraText.Foreground = ColorKeyConverter.GetBrush(_display.ExtraBrushKey);
        _root.Background = GetRowBackground();
    }

    public void SetSelected(bool isSelected)
    {
        _isSelected = isSelected;
        RefreshThemeBrushes();
    }

    /// <summary>
    /// Must be updated whenever the presenter is reused for another row, because pointer presses
    /// report this stored index.
    /// </summary>
    public void SetRowIndex(int rowIndex)
    {
        _rowIndex = rowIndex;
    }

    private void Root_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        _pressedHandler(_rowIndex);
    }

    /// <summary>
    /// The row number is shown from one, so rowIndex 0 becomes record 1. Time and price are always
    /// included. Count, bid and extra are added only when their columns are visible. Parts with
    /// blank values are dropped, and the rest are joined with a full-width comma.
    /// </summary>
    private string BuildAutomationName(int rowIndex)
    {
        var rowLabel = $"第 {rowIndex + 1} 条记录";
        var parts = new[]
        {
            rowLabel,
            BuildAutomationPart(_columnLayout.GetHeader(0), _display.TimeText),
            BuildAutomationPart(_columnLayout.GetHeader(1), _display.PriceText),
            _columnLayout.IsVisible(2)
                ? BuildAutomationPart(_columnLayout.GetHeader(2), _display.CountText)
                : string.Empty,
            _columnLayout.IsVisible(3)
                ? BuildAutomationPart(_columnLayout.GetHeader(3), _bidText.Text ?? string.Empty)
                : string.Empty,
            _columnLayout.IsVisible(4)
                ? BuildAutomationPart(_columnLayout.GetHeader(4), _display.ExtraText)
                : string.Empty
        };

        return string.Join("，", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string BuildAutomationHelpText(int totalRows)
    {
        // A selection note is put before the visible-row total only while the row is selected.
        var selectedText = _isSelected ? "当前选中，" : string.Empty;
        return $"{selectedText}共 {totalRows} 条可见记录";
    }

    private static string BuildAutomationPart(string label, string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : $"{label} {value}";
    }

    /// <summary>
    /// When useJALSAVANJinRongTi is set, the font family is bound as a dynamic resource so it follows
    /// theme changes.
    /// </summary>
    private FxTextBlock CreateCellText(HorizontalAlignment horizontalAlignment, TextAlignment textAlignment, bool useJALSAVANJinRongTi, FontWeight fontWeight)
    {
        var textBlock = new FxTextBlock
        {
            FontWeight = fontWeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = horizontalAlignment,
            TextAlignment = textAlignment,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0),
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
        // The other cell settings apply to every cell; only this font binding depends on the flag.
        if (useJALSAVANJinRongTi)
        {
            textBlock.Bind(
                TextBlock.FontFamilyProperty,
                new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
        }

        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
        return textBlock;
    }

    /// <summary>
    /// Selected rows use the hover surface brush, and all other rows use the secondary surface
    /// brush.
    /// </summary>
    private IBrush GetRowBackground()
    {
        return _isSelected
            ? Themes.Brushes["Brush.SurfaceHover"]
            : Themes.Brushes["Brush.SurfaceSecondary"];
    }
}
