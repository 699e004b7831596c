/*
 * Shows call and put open interest as two labels over a thin bar split in proportion. The
 * constructor builds a two-column label grid above a two-column bar grid, inside a 36-high
 * bordered box. Update computes each side's share, writes the labels, and sets the bar column star
 * widths, with either side optionally hidden.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionT;

public sealed class OptionPcrSummaryBar : UserControl
{
    /// <summary>
    /// 总高度 36px。
    /// </summary>
    private const double TotalHeight = 36d;

    private readonly FxTextBlock _callLabel;
    private readonly FxTextBlock _putLabel;
    private readonly Border _callBar;
    private readonly Border _putBar;
    private readonly Grid _barGrid;

    public OptionPcrSummaryBar()
    {
        _callLabel = new FxTextBlock
        {
            Text = "认购  --"
        };
        _callLabel.BindForegroundBrush("Brush.DataRise");

        _putLabel = new FxTextBlock
        {
            Text = "认沽  --"
        };
        _putLabel.BindForegroundBrush("Brush.DataFall");

        _callBar = new Border { Height = 4 };
        _callBar.BindBackgroundBrush("Brush.DataRise");

        _putBar = new Border { Height = 4 };
        _putBar.BindBackgroundBrush("Brush.DataFall");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, *")
        };

        // 认购行: 左右边距 18px
        var callRow = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0)
        };
        callRow.Children.Add(_callLabel);
        grid.Children.Add(callRow);
        Grid.SetColumn(callRow, 0);

        // 认沽行: 右对齐, 左右边距 18px
        var putRow = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 0)
        };
        putRow.Children.Add(_putLabel);
        grid.Children.Add(putRow);
        Grid.SetColumn(putRow, 1);

        // 底部比例条
        _barGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, *"),
            Height = 4
        };
        Grid.SetColumn(_callBar, 0);
        Grid.SetColumn(_putBar, 1);
        _barGrid.Children.Add(_callBar);
        _barGrid.Children.Add(_putBar);

        var root = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        root.Children.Add(grid);
        root.Children.Add(_barGrid);

        var outer = new Border
        {
            Height = TotalHeight,
            Child = root,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
        };
        outer.BindBackgroundBrush("Brush.SurfaceSecondary");
        outer.BindBorderBrush("Brush.Border04");

        Content = outer;
    }

    /// <summary>
    /// 设置认购/认沽总持仓量（手数）。
    /// 比例启发式:
    /// - 两侧都为 0 → 50/50
    /// - 一侧为 0   → 该侧 0%，另一侧 100%
    /// - 两侧都有值 → 按比例
    /// </summary>
    public void Update(double callOpenInterest, double putOpenInterest, bool hideCall = false, bool hidePut = false)
    {
        double total = callOpenInterest + putOpenInterest;
        // With call 300 and put 100, the total is 400, so callFraction is 0.75 and putFraction is
        // 0.25. A non-positive total falls back to an even split.
        double callFraction = total > 0 ? callOpenInterest / total : 0.5;
        double putFraction = 1d - callFraction;

        // 隐藏其中一侧时，强制全占给另一侧。
        double callStar = hideCall ? 0d : callFraction;
        double putStar = hidePut ? 0d : putFraction;
        // If both sides are hidden, both stars are zero; reset them to half each so the bar still
        // has a split.
        if (callStar + putStar < 1e-9)
        {
            callStar = 0.5;
            putStar = 0.5;
        }

        // The percentages use the fractions of the combined total even when the other side is
        // hidden, and the hidden side shows only "--".
        _callLabel.Text = hideCall ? "认购  --" : $"认购  {FormatVolume(callOpenInterest)}  {callFraction * 100:F1}%";
        _putLabel.Text = hidePut ? "认沽  --" : $"认沽  {FormatVolume(putOpenInterest)}  {putFraction * 100:F1}%";

        _barGrid.ColumnDefinitions[0].Width = new GridLength(callStar, GridUnitType.Star);
        _barGrid.ColumnDefinitions[1].Width = new GridLength(putStar, GridUnitType.Star);
    }

    private static string FormatVolume(double vol)
    {
        // Zero, negative, NaN and infinite values all show as "--".
        if (vol <= 0 || double.IsNaN(vol) || double.IsInfinity(vol))
        {
            return "--";
        }

        // Values of at least 100,000,000 use the 亿 unit with two decimals, so 250,000,000 becomes
        // "2.50亿".
        if (vol >= 100000000)
        {
            return (vol / 100000000).ToString("F2") + "亿";
        }

        // Values from 10,000 up use the 万 unit, so 12,345 becomes "1.23万".
        if (vol >= 10000)
        {
            return (vol / 10000).ToString("F2") + "万";
        }

        // Smaller values are truncated to whole lots, so 9999.7 shows as "9999".
        return ((long)vol).ToString();
    }
}
