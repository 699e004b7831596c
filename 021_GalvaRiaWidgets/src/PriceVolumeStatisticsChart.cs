/*
 * Renders price-volume statistics for one security from a PriceVolumeStatisticsSnapshot. Setting
 * Snapshot is the only way data enters. It runs UpdateView, which either shows an empty-state
 * panel or pushes the buy and sell percents, average prices and turnover pairs into the child
 * views. SideMetricGroup shows a label with a percent, and StatisticsMainBarView draws one bar
 * split between the two sides. Each FlowRowView lays out texts around a TurnoverBarView, which
 * draws two half-bars growing out from its center. The two drawn views only store values in
 * Update, then do their geometry in Render, where they look up brushes by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;
using GalvaRia.UI;
using FontKeys = GalvaRia.UI.FontKeys;
using Orientation = Avalonia.Layout.Orientation;
using Themes = GalvaRia.UI.Themes;

namespace GalvaRia.Widgets;

/// <summary>
/// Top-level control: a grid holds the statistics content and an empty-state panel in the same
/// cell, and UpdateView keeps only one of them visible.
/// </summary>
internal sealed class PriceVolumeStatisticsChart : ContentControl
{
    private const double RootGap = 4;
    /// <summary>
    /// Equals the two metric rows plus the main bar: 22 + 6 + 22 = 50.
    /// </summary>
    private const double TopSectionHeight = 50;
    private const double MetricRowHeight = 22;
    private const double MainBarHeight = 6;
    private const double DividerHeight = 1;
    /// <summary>
    /// Fits the four flow rows of 24 plus padding above and below: 4 * 24 + 4 + 4 = 104.
    /// </summary>
    private const double FlowSectionHeight = 104;
    private const double FlowSectionVerticalPadding = 4;

    private readonly FxStackPanel _contentPanel;
    private readonly StatisticsMainBarView _mainBarView = new StatisticsMainBarView();
    private readonly FxTextBlock _buyAverageValue;
    private readonly FxTextBlock _sellAverageValue;
    private readonly SideMetricGroup _buyPercentGroup;
    private readonly SideMetricGroup _sellPercentGroup;
    /// <summary>
    /// BuildFlowSection fills this once with four rows, and UpdateView walks it by index.
    /// </summary>
    private readonly List<FlowRowView> _flowRows = new List<FlowRowView>();
    private readonly GalvaRiaEmptyStatePanel _emptyText;

    public PriceVolumeStatisticsSnapshot Snapshot
    {
        get { return _snapshot; }
        // Every assignment, even of the same snapshot, rewrites all displayed values.
        set
        {
            _snapshot = value;
            UpdateView();
        }
    }

    private PriceVolumeStatisticsSnapshot _snapshot = PriceVolumeStatisticsSnapshot.Empty(Security.BadSecurity);

    public PriceVolumeStatisticsChart()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        _buyAverageValue = CreateNumericText();
        _sellAverageValue = CreateNumericText();
        _buyPercentGroup = new SideMetricGroup(isLeft: true);
        _sellPercentGroup = new SideMetricGroup(isLeft: false);

        // Hidden at construction, while the empty-state panel keeps its default visibility. The
        // constructor never calls UpdateView, so this stays until Snapshot is first assigned.
        _contentPanel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            Spacing = RootGap
        };

        // The order here is the vertical order on screen: top metrics, a one-pixel divider, then
        // the flow rows, separated by RootGap.
        _contentPanel.Children.Add(BuildTopSection());
        _contentPanel.Children.Add(CreateDivider());
        _contentPanel.Children.Add(BuildFlowSection());

        _emptyText = new GalvaRiaEmptyStatePanel("暂无价量统计");

        // Both children share the grid's single cell and overlap, so UpdateView's visibility
        // toggling decides which one is seen.
        var rootGrid = new Grid();
        rootGrid.Children.Add(_contentPanel);
        rootGrid.Children.Add(_emptyText);

        Content = rootGrid;
    }

    private Control BuildTopSection()
    {
        var container = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Height = TopSectionHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 0
        };

        // Percent row on top, the thin split bar in the middle, average-price row below.
        container.Children.Add(BuildPercentRow());
        container.Children.Add(_mainBarView);
        container.Children.Add(BuildAverageRow());

        return container;
    }

    private Control BuildPercentRow()
    {
        // Two equal star columns. The buy group stays in column 0 by default and the sell group
        // moves to column 1, and SideMetricGroup aligns each one to its outer edge.
        var percentRow = new FxGrid
        {
            Height = MetricRowHeight,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(_sellPercentGroup, 1);

        percentRow.Children.Add(_buyPercentGroup);
        percentRow.Children.Add(_sellPercentGroup);

        return percentRow;
    }

    private Control BuildAverageRow()
    {
        // Same two-column layout as the percent row: the buy average is left-aligned in column 0
        // and the sell average right-aligned in column 1.
        var averageRow = new FxGrid
        {
            Height = MetricRowHeight,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var buyAverageGroup = BuildAverageMetric("多方均价", _buyAverageValue, HorizontalAlignment.Left);
        var sellAverageGroup = BuildAverageMetric("空方均价", _sellAverageValue, HorizontalAlignment.Right);
        Grid.SetColumn(sellAverageGroup, 1);

        averageRow.Children.Add(buyAverageGroup);
        averageRow.Children.Add(sellAverageGroup);

        return averageRow;
    }

    /// <summary>
    /// Places a secondary-colored label before the value text. The value is the shared field, so
    /// UpdateView can later change its text and brush.
    /// </summary>
    private Control BuildAverageMetric(string label, FxTextBlock value, HorizontalAlignment alignment)
    {
        var group = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };

        group.Children.Add(CreateLabelText(label, "Brush.TextSecondary"));
        group.Children.Add(value);

        return group;
    }

    private Control BuildFlowSection()
    {
        var stack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 0
        };

        // Exactly four rows are created here; UpdateView fills one row per index and never adds or
        // removes rows.
        for (var i = 0; i < 4; i++)
        {
            var row = new FlowRowView();
            _flowRows.Add(row);
            stack.Children.Add(row);
        }

        var border = new FxBorder
        {
            Height = FlowSectionHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(0, FlowSectionVerticalPadding, 0, FlowSectionVerticalPadding),
            Child = stack
        };

        return border;
    }

    private void UpdateView()
    {
        // A null or bad security means there is nothing to show, so only the empty-state panel
        // becomes visible and the rest is skipped. The hidden controls keep their previous values.
        var hasSecurity = !Security.IsNullOrBad(_snapshot.Security);
        _contentPanel.IsVisible = hasSecurity;
        _emptyText.IsVisible = !hasSecurity;

        if (!hasSecurity)
        {
            return;
        }

        _buyPercentGroup.Update("多", _snapshot.BuySide.Percent, "Brush.DataRise");
        _sellPercentGroup.Update("空", _snapshot.SellSide.Percent, "Brush.DataFall");
        // The main bar receives the raw percents and normalizes them itself against their sum.
        _mainBarView.Update(_snapshot.BuySide.Percent, _snapshot.SellSide.Percent);

        _buyAverageValue.Text = FormatPrice(_snapshot.BuySide.AveragePrice);
        // The buy average is colored by comparing it with the reference price, while the sell
        // average is always given the fall brush.
        _buyAverageValue.SetForegroundKey(ResolveAverageBrushKey(_snapshot.BuySide.AveragePrice, "Brush.DataRise"));

        _sellAverageValue.Text = FormatPrice(_snapshot.SellSide.AveragePrice);
        _sellAverageValue.SetForegroundKey("Brush.DataFall");

        // One shared maximum across both sides of every pair, floored at 1, so bar lengths compare
        // between rows. Example: side percents 12, 35, 8 and 20 give 35, and a 35% side fills its
        // whole half. If all are below 1, the divisor is 1.
        var maxPercent = Math.Max(1, _snapshot.TurnoverPairs
            .SelectMany(pair => new[] { pair.Left.Percent, pair.Right.Percent })
            .Max());
        for (var i = 0; i < _flowRows.Count; i++)
        {
            // When the snapshot holds fewer pairs than there are rows, that row is filled from the
            // same index of an empty snapshot for the same security.
            var pair = i < _snapshot.TurnoverPairs.Count
                ? _snapshot.TurnoverPairs[i]
                : PriceVolumeStatisticsSnapshot.Empty(_snapshot.Security).TurnoverPairs[i];
            _flowRows[i].Update(pair, maxPercent);
        }
    }

    private string FormatPrice(double price)
    {
        // NaN, zero and negative prices show as "--"; any other price is formatted by
        // CodeDecimalHelper for the snapshot's security.
        if (double.IsNaN(price) || price <= 0)
        {
            return "--";
        }

        return CodeDecimalHelper.FormatDisplayPrice(_snapshot.Security, price);
    }

    private string ResolveAverageBrushKey(double price, string fallbackBrushKey)
    {
        // Without a usable price or reference price, the caller's fallback brush is used.
        // Otherwise a price above the reference is rise, below is fall, and an exact match gets
        // the primary text color.
        if (double.IsNaN(price) || double.IsNaN(_snapshot.ReferencePrice))
        {
            return fallbackBrushKey;
        }

        if (price > _snapshot.ReferencePrice)
        {
            return "Brush.DataRise";
        }

        if (price < _snapshot.ReferencePrice)
        {
            return "Brush.DataFall";
        }

        return "Brush.TextPrimary";
    }

    private static FxTextBlock CreateLabelText(string text, string brushKey)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        textBlock.SetForegroundKey(brushKey);
        textBlock.SetFontSizeKey(FontKeys.Smaller);

        return textBlock;
    }

    private static FxTextBlock CreateNumericText()
    {
        var textBlock = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        // The numeric font is bound as a dynamic resource, so a change to that resource updates
        // the font.
        textBlock.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));

        return textBlock;
    }

    /// <summary>
    /// One-pixel horizontal line between the top section and the flow rows.
    /// </summary>
    private static Control CreateDivider()
    {
        var divider = new FxBorder
        {
            Height = DividerHeight
        };
        divider.SetBackgroundKey("Brush.Divider08");

        return divider;
    }
}

/// <summary>
/// Shows a label and a percent in one brush. The left instance puts the label first and the right
/// instance mirrors it, so both labels sit at the outer edges.
/// </summary>
internal sealed class SideMetricGroup : FxStackPanel
{
    private readonly FxTextBlock _labelText;
    private readonly FxTextBlock _percentText;

    public SideMetricGroup(bool isLeft)
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = isLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        Spacing = 4;

        _labelText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        _labelText.SetFontSizeKey(FontKeys.Smaller);

        _percentText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        _percentText.SetFontSizeKey(FontKeys.Smaller);
        _percentText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));

        if (isLeft)
        {
            Children.Add(_labelText);
            Children.Add(_percentText);
        }
        else
        {
            Children.Add(_percentText);
            Children.Add(_labelText);
        }
    }

    public void Update(string label, double percent, string brushKey)
    {
        _labelText.Text = label;
        // One decimal place, e.g. 62.345 gives "62.3%"; label and percent always share the same
        // brush.
        _percentText.Text = $"{percent:F1}%";
        _labelText.SetForegroundKey(brushKey);
        _percentText.SetForegroundKey(brushKey);
    }
}

/// <summary>
/// Single horizontal bar split by the ratio of the left percent to the right percent, with rounded
/// outer corners.
/// </summary>
internal sealed class StatisticsMainBarView : Control
{
    public double LeftPercent { get; private set; }
    public double RightPercent { get; private set; }

    public StatisticsMainBarView()
    {
        Height = 6;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        // Render looks up brushes by key each time, so invalidating on theme token changes redraws
        // with the current colors.
        this.BindThemeTokens(InvalidateVisual);
    }

    public void Update(double leftPercent, double rightPercent)
    {
        // Negative inputs are clamped to 0 so they cannot shrink or invert the split.
        LeftPercent = Math.Max(0, leftPercent);
        RightPercent = Math.Max(0, rightPercent);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Skips drawing until the control has a real size, which avoids degenerate rectangles.
        if (Bounds.Width <= 1 || Bounds.Height <= 1)
        {
            return;
        }

        // Each width is that side's share of the sum, and the sum is floored at 1. Example: 60 and
        // 40 on a 200-wide bar give 120 and 80. If both are 0, the left part has width 0 and the
        // right part spans the whole bar. If the sum is below 1, the right part takes the
        // remainder.
        var total = Math.Max(1, LeftPercent + RightPercent);
        var leftWidth = Bounds.Width * LeftPercent / total;
        var rightWidth = Math.Max(0, Bounds.Width - leftWidth);
        var leftRect = new Rect(0, 0, leftWidth, Bounds.Height);
        var rightRect = new Rect(leftWidth, 0, rightWidth, Bounds.Height);

        context.DrawRectangle(
            Themes.Brushes["Brush.DataRise"],
            null,
            new RoundedRect(leftRect, new CornerRadius(2, 0, 0, 2)));
        context.DrawRectangle(
            Themes.Brushes["Brush.DataFall"],
            null,
            new RoundedRect(rightRect, new CornerRadius(0, 2, 2, 0)));
    }
}

/// <summary>
/// One turnover row: left label and percent, a center bar, then right percent and label, in a
/// five-column grid of 68, 8, star, 8 and 68.
/// </summary>
internal sealed class FlowRowView : ContentControl
{
    private const double RowHeight = 24;
    private const double GroupWidth = 68;
    private const double PercentWidth = 40;
    private const double GroupGap = 8;
    private const double TextGap = 4;

    private readonly TurnoverBarView _barView = new TurnoverBarView();
    private readonly FxTextBlock _leftLabel = CreateBodyText(HorizontalAlignment.Right, Avalonia.Media.TextAlignment.Right);
    /// <summary>
    /// Percent texts use a fixed width of 40 so values line up from row to row; labels size to
    /// their text.
    /// </summary>
    private readonly FxTextBlock _leftPercent = CreateBodyText(HorizontalAlignment.Left, Avalonia.Media.TextAlignment.Left, true);
    private readonly FxTextBlock _rightPercent = CreateBodyText(HorizontalAlignment.Right, Avalonia.Media.TextAlignment.Right, true);
    private readonly FxTextBlock _rightLabel = CreateBodyText(HorizontalAlignment.Left, Avalonia.Media.TextAlignment.Left);

    public FlowRowView()
    {
        Height = RowHeight;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        var row = new FxGrid
        {
            Height = RowHeight,
            ColumnDefinitions = new ColumnDefinitions($"{GroupWidth},{GroupGap},*,{GroupGap},{GroupWidth}"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_barView, 2);

        var leftGroup = BuildGroup(_leftLabel, _leftPercent, HorizontalAlignment.Left);
        var rightGroup = BuildGroup(_rightPercent, _rightLabel, HorizontalAlignment.Right);

        Grid.SetColumn(rightGroup, 4);

        row.Children.Add(leftGroup);
        row.Children.Add(_barView);
        row.Children.Add(rightGroup);

        Content = row;
    }

    /// <summary>
    /// Texts and brushes come straight from the pair, and the chart's shared maxPercent scales both
    /// halves of the bar.
    /// </summary>
    public void Update(PriceVolumeTurnoverPair pair, double maxPercent)
    {
        _leftLabel.Text = pair.Left.Title;
        _leftPercent.Text = $"{pair.Left.Percent:F1}%";
        _rightPercent.Text = $"{pair.Right.Percent:F1}%";
        _rightLabel.Text = pair.Right.Title;

        _leftLabel.SetForegroundKey(pair.Left.TextBrushKey);
        _leftPercent.SetForegroundKey(pair.Left.TextBrushKey);
        _rightPercent.SetForegroundKey(pair.Right.TextBrushKey);
        _rightLabel.SetForegroundKey(pair.Right.TextBrushKey);

        _barView.Update(
            pair.Left.Percent,
            maxPercent,
            pair.Left.BarBrushKey,
            pair.Left.AccentVolume,
            pair.Left.Volume,
            pair.Left.AccentBrushKey,
            pair.Right.Percent,
            pair.Right.BarBrushKey,
            pair.Right.AccentVolume,
            pair.Right.Volume,
            pair.Right.AccentBrushKey);
    }

    private static Control BuildGroup(FxTextBlock first, FxTextBlock second, HorizontalAlignment alignment)
    {
        var group = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = TextGap
        };

        group.Children.Add(first);
        group.Children.Add(second);

        return group;
    }

    private static FxTextBlock CreateBodyText(
        HorizontalAlignment alignment,
        Avalonia.Media.TextAlignment textAlignment,
        bool useFinancialFont = false)
    {
        var textBlock = new FxTextBlock
        {
            Width = useFinancialFont ? PercentWidth : double.NaN,
            HorizontalAlignment = alignment,
            TextAlignment = textAlignment,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        if (useFinancialFont)
        {
            textBlock.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        }

        return textBlock;
    }
}

/// <summary>
/// Draws two half-bars that grow outward from a one-pixel center gap. Each filled part may end in
/// an accent segment whose share of the fill is accent volume over total volume.
/// </summary>
internal sealed class TurnoverBarView : Control
{
    private const double CenterGap = 1;
    private const double SegmentGap = 1;
    private const double Radius = 2;

    public TurnoverBarView()
    {
        Height = 12;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        this.BindThemeTokens(InvalidateVisual);
    }

    private double _leftPercent = 0;
    /// <summary>
    /// Starts at 1 so Render never divides by zero before the first Update.
    /// </summary>
    private double _maxPercent = 1;
    private string _leftBarBrushKey = "Brush.Crimson4";
    private double _leftAccentVolume;
    private double _leftTotalVolume;
    private string _leftAccentBrushKey = "Brush.Divider08";
    private double _rightPercent = 0;
    private string _rightBarBrushKey = "Brush.Emerald4";
    private double _rightAccentVolume;
    private double _rightTotalVolume;
    private string _rightAccentBrushKey = "Brush.Divider08";

    public void Update(
        double leftPercent,
        double maxPercent,
        string leftBarBrushKey,
        double leftAccentVolume,
        double leftTotalVolume,
        string leftAccentBrushKey,
        double rightPercent,
        string rightBarBrushKey,
        double rightAccentVolume,
        double rightTotalVolume,
        string rightAccentBrushKey)
    {
        _leftPercent = leftPercent;
        // Floored at 1 again here, matching the chart's own floor.
        _maxPercent = Math.Max(1, maxPercent);
        _leftBarBrushKey = leftBarBrushKey;
        _leftAccentVolume = leftAccentVolume;
        _leftTotalVolume = leftTotalVolume;
        _leftAccentBrushKey = leftAccentBrushKey;
        _rightPercent = rightPercent;
        _rightBarBrushKey = rightBarBrushKey;
        _rightAccentVolume = rightAccentVolume;
        _rightTotalVolume = rightTotalVolume;
        _rightAccentBrushKey = rightAccentBrushKey;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (Bounds.Width <= 1 || Bounds.Height <= 1)
        {
            return;
        }

        // Each half gets (width - 1) / 2, and its fill is percent over max clamped to [0, 1].
        // Example: a width of 201 gives halves of 100, and a percent of 30 with a max of 60 fills
        // 50.
        var halfWidth = Math.Max(0, (Bounds.Width - CenterGap) / 2);
        var leftWidth = halfWidth * Math.Clamp(_leftPercent / _maxPercent, 0, 1);
        var rightWidth = halfWidth * Math.Clamp(_rightPercent / _maxPercent, 0, 1);

        var leftRect = new Rect(0, 0, halfWidth, Bounds.Height);
        var rightRect = new Rect(halfWidth + CenterGap, 0, halfWidth, Bounds.Height);

        // The left half is drawn with alignRight true so its fill hugs the center gap and grows
        // leftward; the right half starts at the gap and grows rightward.
        DrawHalf(context, leftRect, leftWidth, true, _leftBarBrushKey, _leftAccentBrushKey, _leftAccentVolume, _leftTotalVolume);
        DrawHalf(context, rightRect, rightWidth, false, _rightBarBrushKey, _rightAccentBrushKey, _rightAccentVolume, _rightTotalVolume);
    }

    private static void DrawHalf(
        DrawingContext context,
        Rect area,
        double fillWidth,
        bool alignRight,
        string primaryBrushKey,
        string accentBrushKey,
        double accentVolume,
        double totalVolume)
    {
        if (fillWidth <= 0)
        {
            return;
        }

        // With no total volume there is no accent. Example: an accent of 20 out of a total of 80,
        // on a fill of 50, gives an accent of 12.5 and a primary of 50 - 12.5 - 1 = 36.5, with a
        // one-pixel gap between them.
        var accentRatio = totalVolume <= 0 ? 0 : Math.Clamp(accentVolume / totalVolume, 0, 1);
        var accentWidth = fillWidth * accentRatio;
        var primaryWidth = Math.Max(0, fillWidth - accentWidth - (accentWidth > 0 ? SegmentGap : 0));

        // Right-aligned fills start at area.Right - fillWidth and draw the accent first, at the
        // outer end, so the primary segment ends at the center. In the other branch the primary
        // starts at the center side and the accent follows, again at the outer end.
        var startX = alignRight ? area.Right - fillWidth : area.Left;
        if (alignRight)
        {
            if (accentWidth > 0)
            {
                DrawSegment(context, new Rect(startX, area.Top, accentWidth, area.Height), accentBrushKey, roundedLeft: true, roundedRight: false);
                startX += accentWidth + SegmentGap;
            }

            DrawSegment(context, new Rect(startX, area.Top, primaryWidth, area.Height), primaryBrushKey, roundedLeft: false, roundedRight: true);
        }
        else
        {
            DrawSegment(context, new Rect(startX, area.Top, primaryWidth, area.Height), primaryBrushKey, roundedLeft: true, roundedRight: false);
            if (accentWidth > 0)
            {
                startX += primaryWidth + SegmentGap;
                DrawSegment(context, new Rect(startX, area.Top, accentWidth, area.Height), accentBrushKey, roundedLeft: false, roundedRight: true);
            }
        }
    }

    private static void DrawSegment(
        DrawingContext context,
        Rect rect,
        string brushKey,
        bool roundedLeft,
        bool roundedRight)
    {
        // Zero or negative widths are skipped; the primary width can reach 0 when the accent
        // nearly fills the bar.
        if (rect.Width <= 0)
        {
            return;
        }

        var leftRadius = roundedLeft ? Radius : 0;
        var rightRadius = roundedRight ? Radius : 0;
        // CornerRadius order is top-left, top-right, bottom-right, bottom-left, so both left
        // corners take leftRadius and both right corners take rightRadius.
        context.DrawRectangle(
            Themes.Brushes[brushKey],
            null,
            new RoundedRect(rect, new CornerRadius(leftRadius, rightRadius, rightRadius, leftRadius)));
    }
}
