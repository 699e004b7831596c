/*
 * Draws a horizontal bar split into left and right halves whose filled lengths follow percentages,
 * in one of two layouts fixed at construction. In simple mode each half holds a rounded track with
 * a coloured fill, and Update sets each fill's share. In centre mode the halves sit either side of
 * a one-unit divider column, and UpdateHalves scales both sides against a shared maximum and
 * splits each fill into primary and accent parts. Each update method returns without effect in the
 * other mode. Measure and arrange clamp the width to the available space, falling back to a fixed
 * width when that space is unbounded.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// 左右占比条视图.
///   simple 模式: 单一左右双色条; center 模式: 中线双布局 + 超额色条.
/// </summary>
internal sealed class SplitBarView : Grid
{
    /// <summary>
    /// Fallback widths are used only when the offered width is infinite, chosen by mode.
    /// </summary>
    private const double SimpleBarFallbackWidth = 420d;
    private const double CenterBarFallbackWidth = 320d;
    /// <summary>
    /// Fixed at construction. It decides which children are built and which of Update or
    /// UpdateHalves has any effect.
    /// </summary>
    private readonly bool _showCenterLine;
    private readonly FxBorder _leftPrimary = new FxBorder();
    private readonly FxBorder _leftAccent = new FxBorder();
    private readonly FxBorder _rightPrimary = new FxBorder();
    private readonly FxBorder _rightAccent = new FxBorder();
    private readonly FxBorder _centerLine = new FxBorder();
    /// <summary>
    /// The fill grids are used only in centre mode, where each holds a primary and an accent border
    /// side by side.
    /// </summary>
    private readonly Grid _leftFill = new Grid();
    private readonly Grid _rightFill = new Grid();
    private readonly Grid _leftHost = new Grid();
    private readonly Grid _rightHost = new Grid();

    public SplitBarView(double height, double radius, bool showCenterLine = false)
    {
        _showCenterLine = showCenterLine;
        Height = height;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        if (!showCenterLine)
        {
            // Simple mode uses two equal star columns two units apart, with the right half in
            // column 1.
            ColumnDefinitions = new ColumnDefinitions("*,*");
            ColumnSpacing = 2;
            BuildSimpleHost(_leftHost, _leftPrimary, radius, true);
            BuildSimpleHost(_rightHost, _rightPrimary, radius, false);
            Grid.SetColumn(_rightHost, 1);
            Children.Add(_leftHost);
            Children.Add(_rightHost);
            return;
        }

        // Centre mode uses the left half, a one-unit divider column, then the right half.
        ColumnDefinitions = new ColumnDefinitions("*,1,*");
        _leftHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _rightHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        BuildHalfHost(_leftHost, true, radius);
        BuildHalfHost(_rightHost, false, radius);
        Grid.SetColumn(_centerLine, 1);
        Grid.SetColumn(_rightHost, 2);
        BorderExtension.SetBackgroundKey(_centerLine, "Brush.Divider08");
        Children.Add(_leftHost);
        Children.Add(_centerLine);
        Children.Add(_rightHost);
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are measured at the resolved width. The reported height is at least the fixed
        // Height, even if the children want less.
        var targetWidth = ResolveTargetWidth(availableSize.Width);
        var desired = base.MeasureOverride(new Avalonia.Size(targetWidth, availableSize.Height));
        return new Avalonia.Size(targetWidth, Math.Max(desired.Height, Height));
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        // Children are arranged at the same resolved width used during measurement.
        var targetWidth = ResolveTargetWidth(finalSize.Width);
        return base.ArrangeOverride(new Avalonia.Size(targetWidth, finalSize.Height));
    }

    public void Update(double leftPercent, double rightPercent, string leftBrushKey, string rightBrushKey)
    {
        if (_showCenterLine)
        {
            return;
        }
        // Fills grow from the middle outward. The left host's columns become (100 - left, left)
        // with the fill in the second column, so left = 30 gives 70*:30* and the fill covers the
        // 30% nearest the centre; the right side mirrors this. Math.Max keeps the empty column
        // from going negative when a percent exceeds 100.
        UpdateGridStars(_leftHost.ColumnDefinitions, Math.Max(0d, 100d - leftPercent), leftPercent);
        UpdateGridStars(_rightHost.ColumnDefinitions, rightPercent, Math.Max(0d, 100d - rightPercent));
        BorderExtension.SetBackgroundKey(_leftPrimary, leftBrushKey);
        BorderExtension.SetBackgroundKey(_rightPrimary, rightBrushKey);
        // A fill whose percent is zero or below is hidden.
        _leftPrimary.IsVisible = leftPercent > 0;
        _rightPrimary.IsVisible = rightPercent > 0;
    }

    public void UpdateHalves(
        double leftPercent,
        double maxPercent,
        string leftBrushKey,
        double leftAccentVolume,
        double leftTotalVolume,
        string leftAccentBrushKey,
        double rightPercent,
        string rightBrushKey,
        double rightAccentVolume,
        double rightTotalVolume,
        string rightAccentBrushKey)
    {
        if (!_showCenterLine)
        {
            return;
        }

        // Both sides are scaled against maxPercent so the larger side fills its whole half. For
        // example, left 20, right 10, max 20 gives 100 and 50. A maxPercent of zero or below
        // leaves both halves empty.
        var leftValue = maxPercent <= 0 ? 0d : (leftPercent / maxPercent) * 100d;
        var rightValue = maxPercent <= 0 ? 0d : (rightPercent / maxPercent) * 100d;
        UpdateGridStars(_leftHost.ColumnDefinitions, Math.Max(0d, 100d - leftValue), leftValue);
        UpdateGridStars(_rightHost.ColumnDefinitions, rightValue, Math.Max(0d, 100d - rightValue));
        // On the left the accent leads and on the right it trails. In both halves this places the
        // accent at the outer end of the fill and the primary part next to the divider.
        UpdateAccentFill(_leftFill, _leftPrimary, _leftAccent, leftBrushKey, leftAccentBrushKey, leftAccentVolume, leftTotalVolume, true);
        UpdateAccentFill(_rightFill, _rightPrimary, _rightAccent, rightBrushKey, rightAccentBrushKey, rightAccentVolume, rightTotalVolume, false);
    }

    private void BuildSimpleHost(Grid host, FxBorder fill, double radius, bool isLeftSide)
    {
        // The fill starts in a zero-weight column, so it is empty until Update runs. The track
        // spans both columns as the bar's background.
        host.ColumnDefinitions = new ColumnDefinitions(isLeftSide ? "100*,0*" : "0*,100*");
        var track = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BorderExtension.SetBackgroundKey(track, "Brush.SurfaceQuaternary");
        track.CornerRadius = new CornerRadius(radius);
        Grid.SetColumnSpan(track, 2);
        fill.HorizontalAlignment = HorizontalAlignment.Stretch;
        fill.VerticalAlignment = VerticalAlignment.Stretch;
        // The fill rounds only its outward-facing corners, so it meets the centre of the bar with
        // a square edge.
        fill.CornerRadius = isLeftSide ? new CornerRadius(radius, 0, 0, radius) : new CornerRadius(0, radius, radius, 0);
        Grid.SetColumn(fill, isLeftSide ? 1 : 0);
        host.Children.Add(track);
        host.Children.Add(fill);
    }

    private void BuildHalfHost(Grid host, bool isLeft, double radius)
    {
        // Centre mode has no track. The fill grid sits in the column nearest the divider and
        // starts with zero weight.
        host.ColumnDefinitions = new ColumnDefinitions(isLeft ? "100*,0*" : "0*,100*");
        var fillGrid = isLeft ? _leftFill : _rightFill;
        fillGrid.ColumnDefinitions = new ColumnDefinitions("0*,100*");
        fillGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        fillGrid.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(fillGrid, isLeft ? 1 : 0);

        var primary = isLeft ? _leftPrimary : _rightPrimary;
        var accent = isLeft ? _leftAccent : _rightAccent;
        primary.HorizontalAlignment = HorizontalAlignment.Stretch;
        primary.VerticalAlignment = VerticalAlignment.Stretch;
        accent.HorizontalAlignment = HorizontalAlignment.Stretch;
        accent.VerticalAlignment = VerticalAlignment.Stretch;
        primary.CornerRadius = isLeft ? new CornerRadius(radius, 0, 0, radius) : new CornerRadius(0, radius, radius, 0);
        // The accent copies the primary's corner radius, so whichever part sits at the outer end
        // keeps the rounded outer corners.
        accent.CornerRadius = primary.CornerRadius;
        fillGrid.Children.Add(primary);
        fillGrid.Children.Add(accent);
        host.Children.Add(fillGrid);
    }

    private static void UpdateAccentFill(
        Grid fillGrid,
        FxBorder primary,
        FxBorder accent,
        string brushKey,
        string accentBrushKey,
        double accentVolume,
        double totalVolume,
        bool accentLeading)
    {
        // The accent share is accentVolume / totalVolume, clamped to 0 through 100, and the
        // primary takes the rest. For example, 30 of 120 gives 25 and 75. A totalVolume of zero or
        // below makes the whole fill primary.
        var accentPercent = totalVolume <= 0 ? 0d : Math.Clamp((accentVolume / totalVolume) * 100d, 0d, 100d);
        var primaryPercent = Math.Max(0d, 100d - accentPercent);
        // The columns are rebuilt on each call and both borders are reassigned to them, because
        // the accent can switch sides between the left and right halves.
        fillGrid.ColumnDefinitions.Clear();
        if (accentLeading)
        {
            fillGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(accentPercent, GridUnitType.Star)));
            fillGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(primaryPercent, GridUnitType.Star)));
            Grid.SetColumn(accent, 0);
            Grid.SetColumn(primary, 1);
        }
        else
        {
            fillGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(primaryPercent, GridUnitType.Star)));
            fillGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(accentPercent, GridUnitType.Star)));
            Grid.SetColumn(primary, 0);
            Grid.SetColumn(accent, 1);
        }

        BorderExtension.SetBackgroundKey(primary, brushKey);
        BorderExtension.SetBackgroundKey(accent, accentBrushKey);
        // A part with a zero share is hidden.
        primary.IsVisible = primaryPercent > 0;
        accent.IsVisible = accentPercent > 0;
    }

    private static void UpdateGridStars(ColumnDefinitions definitions, double first, double second)
    {
        // Star weights are relative, so 70 and 30 split the width 0.7 to 0.3 whatever their sum.
        definitions.Clear();
        definitions.Add(new ColumnDefinition(new GridLength(first, GridUnitType.Star)));
        definitions.Add(new ColumnDefinition(new GridLength(second, GridUnitType.Star)));
    }

    private double ResolveTargetWidth(double availableWidth)
    {
        // NaN or non-positive width resolves to 0. A finite width is used as given. Infinite width
        // resolves to 320 in centre mode and 420 in simple mode.
        if (double.IsNaN(availableWidth) || availableWidth <= 0)
        {
            return 0d;
        }

        if (!double.IsInfinity(availableWidth))
        {
            return availableWidth;
        }

        return _showCenterLine ? CenterBarFallbackWidth : SimpleBarFallbackWidth;
    }
}
