/*
 * Draws the strike-price column between the call and put grids: a clickable header that flips the
 * sort direction, then one row per pair with alternating backgrounds and a highlighted
 * at-the-money row. SetPairs rebuilds the rows and two parallel lists indexed by row: the outer
 * borders, which SetRowHeight resizes, and the inner overlays, which SetAtmRow repaints. Offset
 * and height queries assume every row has the current row height, so scroll code can line this
 * panel up with the grids on either side.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;
using Avalonia.Interactivity;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// 期权链行权价中部面板。
/// 行高由外部配置 (RowHeight)。
/// </summary>
public sealed class OptionMiddlePanel : UserControl
{
    /// <summary>
    /// Used for both the panel and each row's outer border.
    /// </summary>
    public const double FixedWidth = 80;

    private readonly StackPanel _rowsHost = new() { Orientation = Orientation.Vertical };
    private readonly Border _headerSpacer = new();
    private readonly FormattedTextLabel _strikeHeaderLabel;
    /// <summary>
    /// Outer border of each row, at its row index; SetRowHeight changes its Height, and its count
    /// gives the row count in TotalContentHeight.
    /// </summary>
    private readonly List<Border> _rowBorders = [];
    /// <summary>
    /// Inner border of each row that carries the zebra or at-the-money brush, at the same index as
    /// _rowBorders.
    /// </summary>
    private readonly List<Border> _rowBackgroundOverlays = [];
    private double _rowHeight = 25;
    /// <summary>
    /// -1 means no row is highlighted.
    /// </summary>
    private int _atmRowIndex = -1;

    /// <summary>
    /// 当前实时行权价排序方向。
    /// </summary>
    public bool StrikeSortAscending => _strikeSortAscending;

    private bool _strikeSortAscending = true;

    /// <summary>
    /// 用户点击行权价标题触发排序方向切换。
    /// </summary>
    public event Action<bool>? StrikeSortDirectionChanged;

    public OptionMiddlePanel()
    {
        Width = FixedWidth;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        _headerSpacer.BindBackgroundBrush("Brush.SurfaceTertiary2");
        _headerSpacer.Cursor = new Cursor(StandardCursorType.Hand);
        _strikeHeaderLabel = new FormattedTextLabel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = Themes.Fonts[FontKeys.Smallest],
            Foreground = Themes.Brushes["Brush.TextPrimary"]
        };
        RefreshStrikeHeaderText();
        _headerSpacer.Child = _strikeHeaderLabel;
        // Tunnel routing lets the header see the press before the child label does; the handler
        // then marks it handled.
        _headerSpacer.AddHandler(
            InputElement.PointerPressedEvent,
            OnStrikeHeaderPressed,
            RoutingStrategies.Tunnel);

        // The header docks to the top and the rows panel fills the space left below it.
        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_headerSpacer, Dock.Top);
        content.Children.Add(_headerSpacer);
        content.Children.Add(_rowsHost);
        Content = content;
    }

    public double RowHeight => _rowHeight;

    public void SetGridHeaderHeight(int height)
    {
        _headerSpacer.Height = height;
    }

    /// <summary>
    /// Existing rows are resized in place; rows built later by SetPairs read the stored value, as
    /// do the offset and height calculations.
    /// </summary>
    public void SetRowHeight(double rowHeight)
    {
        _rowHeight = rowHeight;
        foreach (var border in _rowBorders)
        {
            border.Height = rowHeight;
        }
    }

    /// <summary>
    /// Clears all rows and both lists before rebuilding, so indexes always match positions in
    /// pairs. Each flagged pair is highlighted as it is built, but only the last flagged index is
    /// kept in _atmRowIndex.
    /// </summary>
    public void SetPairs(IList<OptionPairData> pairs)
    {
        _rowsHost.Children.Clear();
        _rowBorders.Clear();
        _rowBackgroundOverlays.Clear();
        _atmRowIndex = -1;
        for (int i = 0; i < pairs.Count; i++)
        {
            var pair = pairs[i];
            var row = BuildRow(pair, i);
            _rowsHost.Children.Add(row);
            _rowBorders.Add(row);
            if (pair.IsAtmRow)
            {
                _atmRowIndex = i;
            }
        }
    }

    /// <summary>
    /// Returns the old row to its zebra brush before highlighting the new one; -1 only clears the
    /// old highlight, and an out-of-range index is stored without painting anything.
    /// </summary>
    public void SetAtmRow(int rowIndex)
    {
        if (_atmRowIndex == rowIndex)
        {
            return;
        }

        if (_atmRowIndex >= 0 && _atmRowIndex < _rowBackgroundOverlays.Count)
        {
            ApplyRowBackground(_rowBackgroundOverlays[_atmRowIndex], _atmRowIndex, false);
        }

        _atmRowIndex = rowIndex;
        if (_atmRowIndex >= 0 && _atmRowIndex < _rowBackgroundOverlays.Count)
        {
            ApplyRowBackground(_rowBackgroundOverlays[_atmRowIndex], _atmRowIndex, true);
        }
    }

    /// <summary>
    /// 返回指定行索引行的内容起始 Y 坐标 (含 header 高度)。
    /// </summary>
    public double GetRowOffsetY(int rowIndex)
    {
        // A hidden header adds nothing. For example, with a 30 header and 25 rows, row 4 starts at
        // 30 + 4 × 25 = 130.
        double headerHeight = _headerSpacer.IsVisible ? _headerSpacer.Height : 0;
        return headerHeight + rowIndex * _rowHeight;
    }

    /// <summary>
    /// 返回 middle 内容总高度（header + 行），用于滚动计算。
    /// </summary>
    public double TotalContentHeight
    {
        get
        {
            double headerHeight = _headerSpacer.IsVisible ? _headerSpacer.Height : 0;
            return headerHeight + _rowBorders.Count * _rowHeight;
        }
    }

    /// <summary>
    /// 显示/隐藏行权价列头。
    /// </summary>
    public void SetHeaderVisible(bool visible)
    {
        _headerSpacer.IsVisible = visible;
    }

    /// <summary>
    /// 更新行权价排序方向。
    /// </summary>
    /// <param name="ascending">是否升序。</param>
    /// <param name="raise">是否触发事件。</param>
    public void SetSortAscending(bool ascending, bool raise = false)
    {
        // No change means no text refresh and no event. Passing raise = false lets a caller set
        // the direction from outside without triggering its own handler.
        if (_strikeSortAscending == ascending)
        {
            return;
        }

        _strikeSortAscending = ascending;
        RefreshStrikeHeaderText();
        if (raise)
        {
            StrikeSortDirectionChanged?.Invoke(_strikeSortAscending);
        }
    }

    private void OnStrikeHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses toggle; other buttons fall through unhandled.
        if (!e.GetCurrentPoint(_headerSpacer).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Unlike SetSortAscending, a click always raises the event.
        _strikeSortAscending = !_strikeSortAscending;
        RefreshStrikeHeaderText();
        StrikeSortDirectionChanged?.Invoke(_strikeSortAscending);
        e.Handled = true;
    }

    private void RefreshStrikeHeaderText()
    {
        _strikeHeaderLabel.Text = _strikeSortAscending ? "行权价 ↑" : "行权价 ↓";
    }

    private Border BuildRow(OptionPairData pair, int rowIndex)
    {
        var backgroundBorder = new Border
        {
            Height = _rowHeight,
            Width = FixedWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        backgroundBorder.BindBackgroundBrush("Brush.SurfaceTertiary2");

        var strike = new FormattedTextLabel
        {
            Text = pair.IsReferenceRow ? string.Empty : pair.StrikePrice.ToString("0.####"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = Themes.Fonts[FontKeys.Smaller],
            Foreground = Themes.Brushes["Brush.TextPrimary"],
            UseNumericFont = true
        };
        var strikeHost = new Border
        {
            Child = strike,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // The strike host is the overlay, so its brush draws on top of the outer border's base
        // surface brush.
        var overlayBorder = strikeHost;
        ApplyRowBackground(overlayBorder, rowIndex, pair.IsAtmRow);
        backgroundBorder.Child = overlayBorder;
        _rowBackgroundOverlays.Add(overlayBorder);

        return backgroundBorder;
    }

    private static void ApplyRowBackground(Border overlay, int rowIndex, bool isAtmRow)
    {
        if (isAtmRow)
        {
            overlay.BindBackgroundBrush("Brush.SurfaceHover");
            return;
        }

        // Odd rows are shaded and even rows are transparent: row 0 is clear, row 1 is shaded, and
        // so on.
        if (rowIndex % 2 == 1)
        {
            overlay.BindBackgroundBrush("Brush.SurfaceQuaternary");
        }
        else
        {
            overlay.BindBackgroundBrush("Brush.Transparent");
        }
    }
}
