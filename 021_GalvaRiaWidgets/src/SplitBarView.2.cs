/*
 * Draws a horizontal two-half bar in one of two modes fixed at construction. In simple mode, two
 * star columns with 2-pixel spacing each hold a trough plus a fill. Update resizes each fill by
 * percent. In center-line mode, a 1-pixel divider column sits between halves, and each half holds
 * a fill grid split into a primary part and an accent part. UpdateHalves sizes these relative to a
 * shared maximum. Each update method returns immediately in the other mode. In both modes the
 * fills grow outward from the middle. Measure and arrange replace infinite widths with a fixed
 * fallback width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// Simple split bar view with optional center divider rendering.
/// </summary>
internal sealed class SplitBarView : Grid
{
    /// <summary>
    /// Used only when the parent offers infinite width; see ResolveTargetWidth.
    /// </summary>
    private const double SimpleBarFallbackWidth = 420;
    private const double CenterBarFallbackWidth = 320;

    /// <summary>
    /// Chooses the column layout built in the constructor and which of Update or UpdateHalves has
    /// any effect.
    /// </summary>
    private readonly bool _showCenterLine;
    private readonly FxBorder _leftPrimary = new FxBorder();
    /// <summary>
    /// The accent borders and the fill grids are only placed into the tree in center-line mode.
    /// </summary>
    private readonly FxBorder _leftAccent = new FxBorder();
    private readonly FxBorder _rightPrimary = new FxBorder();
    private readonly FxBorder _rightAccent = new FxBorder();
    private readonly FxBorder _centerLine = new FxBorder();
    private readonly Grid _leftFill = new Grid();
    private readonly Grid _rightFill = new Grid();

    /// <summary>
    /// Each host has two star columns. The fill sits in the column next to the middle, so the
    /// host's star ratio decides how far the fill extends outward.
    /// </summary>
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
            // The two halves always get equal width, whatever percentages Update is given.
            ColumnDefinitions = new ColumnDefinitions("*,*");
            ColumnSpacing = 2;

            BuildSimpleHost(_leftHost, _leftPrimary, radius, isLeftSide: true);
            BuildSimpleHost(_rightHost, _rightPrimary, radius, isLeftSide: false);
            Grid.SetColumn(_rightHost, 1);
            Children.Add(_leftHost);
            Children.Add(_rightHost);
            return;
        }

        // Column 1 is a fixed 1-pixel column holding the divider.
        ColumnDefinitions = new ColumnDefinitions("*,1,*");
        _leftHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _rightHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        BuildHalfHost(_leftHost, isLeft: true, radius);
        BuildHalfHost(_rightHost, isLeft: false, radius);
        Grid.SetColumn(_centerLine, 1);
        Grid.SetColumn(_rightHost, 2);
        _centerLine.SetBackgroundKey("Brush.Divider08");
        Children.Add(_leftHost);
        Children.Add(_centerLine);
        Children.Add(_rightHost);
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        double targetWidth = ResolveTargetWidth(availableSize.Width);
        // Children are measured against the resolved width rather than the raw available width, so
        // an infinite width never reaches them.
        Avalonia.Size measured = base.MeasureOverride(new Avalonia.Size(targetWidth, availableSize.Height));
        // The result is at least the configured Height, even if the children report less.
        double measuredHeight = Math.Max(measured.Height, Height);
        return new Avalonia.Size(targetWidth, measuredHeight);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        double targetWidth = ResolveTargetWidth(finalSize.Width);
        // Arrange uses the same width resolution as measure, so both passes agree.
        return base.ArrangeOverride(new Avalonia.Size(targetWidth, finalSize.Height));
    }

    public void Update(
        double leftPercent,
        double rightPercent,
        string leftBrushKey,
        string rightBrushKey)
    {
        if (_showCenterLine)
        {
            return;
        }

        // Example: leftPercent 30 gives stars 70:30, so the fill covers the inner 30% of the left
        // half. Values above 100 clamp the empty column to 0, and the fill takes the whole half.
        UpdateGridStars(_leftHost.ColumnDefinitions, Math.Max(0, 100 - leftPercent), leftPercent);
        UpdateGridStars(_rightHost.ColumnDefinitions, rightPercent, Math.Max(0, 100 - rightPercent));

        _leftPrimary.SetBackgroundKey(leftBrushKey);
        _rightPrimary.SetBackgroundKey(rightBrushKey);
        // A fill with a percent of 0 or less is hidden instead of kept as a zero-width column.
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

        // Both sides scale against maxPercent, so the larger side fills its half. Example: left
        // 20, right 10, max 20 gives 100 and 50. A max of 0 or less empties both.
        double leftTarget = maxPercent <= 0 ? 0 : leftPercent / maxPercent * 100;
        double rightTarget = maxPercent <= 0 ? 0 : rightPercent / maxPercent * 100;

        UpdateGridStars(_leftHost.ColumnDefinitions, Math.Max(0, 100 - leftTarget), leftTarget);
        UpdateGridStars(_rightHost.ColumnDefinitions, rightTarget, Math.Max(0, 100 - rightTarget));

        // With accentLeading true on the left and false on the right, the accent ends up at the
        // outer end of each half.
        UpdateAccentFill(
            _leftFill,
            _leftPrimary,
            _leftAccent,
            leftBrushKey,
            leftAccentBrushKey,
            leftAccentVolume,
            leftTotalVolume,
            accentLeading: true);
        UpdateAccentFill(
            _rightFill,
            _rightPrimary,
            _rightAccent,
            rightBrushKey,
            rightAccentBrushKey,
            rightAccentVolume,
            rightTotalVolume,
            accentLeading: false);
    }

    private void BuildSimpleHost(Grid host, FxBorder fill, double radius, bool isLeftSide)
    {
        // The fill column starts at 0 stars, so the bar is empty until Update runs.
        host.ColumnDefinitions = new ColumnDefinitions(isLeftSide ? "100*,0*" : "0*,100*");

        var trough = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        trough.SetBackgroundKey("Brush.SurfaceQuaternary");
        // The trough spans both columns and shows behind the fill as the empty remainder.
        trough.CornerRadius = new CornerRadius(radius);
        Grid.SetColumnSpan(trough, 2);

        fill.HorizontalAlignment = HorizontalAlignment.Stretch;
        fill.VerticalAlignment = VerticalAlignment.Stretch;
        // Only the outer corners of each fill are rounded.
        fill.CornerRadius = isLeftSide ? new CornerRadius(radius, 0, 0, radius) : new CornerRadius(0, radius, radius, 0);
        Grid.SetColumn(fill, isLeftSide ? 1 : 0);

        host.Children.Add(trough);
        host.Children.Add(fill);
    }

    private void BuildHalfHost(Grid host, bool isLeft, double radius)
    {
        host.ColumnDefinitions = new ColumnDefinitions(isLeft ? "100*,0*" : "0*,100*");

        var fillGrid = isLeft ? _leftFill : _rightFill;
        // Both borders start in column 0, and UpdateAccentFill later places them in their own
        // columns.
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
        primary.CornerRadius = isLeft
            ? new CornerRadius(radius, 0, 0, radius)
            : new CornerRadius(0, radius, radius, 0);
        // The accent copies the primary's outer-corner rounding.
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
        // Example: accent 30 of total 120 gives 25 and primary 75. A total of 0 or less gives no
        // accent. The clamp keeps the accent within 0–100 if the volumes disagree.
        double accentPercent = totalVolume <= 0
            ? 0
            : Math.Clamp(accentVolume / totalVolume * 100, 0, 100);
        double primaryPercent = Math.Max(0, 100 - accentPercent);

        // The columns are rebuilt on each call, and the column order depends on accentLeading.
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

        primary.SetBackgroundKey(brushKey);
        accent.SetBackgroundKey(accentBrushKey);
        // A part whose share is 0 is hidden.
        primary.IsVisible = primaryPercent > 0;
        accent.IsVisible = accentPercent > 0;
    }

    private static void UpdateGridStars(ColumnDefinitions definitions, double first, double second)
    {
        // Replaces the host's columns with exactly two star columns, in the given order.
        definitions.Clear();
        definitions.Add(new ColumnDefinition(new GridLength(first, GridUnitType.Star)));
        definitions.Add(new ColumnDefinition(new GridLength(second, GridUnitType.Star)));
    }

    private double ResolveTargetWidth(double availableWidth)
    {
        // A NaN or non-positive width gives 0, and a finite positive width is used as is.
        if (double.IsNaN(availableWidth) || availableWidth <= 0)
        {
            return 0;
        }

        if (!double.IsInfinity(availableWidth))
        {
            return availableWidth;
        }

        // DIY panels commonly host the source control inside an Auto-width border.
        // When the parent passes infinite width, fall back to a stable design width
        // instead of letting the bar collapse to its two minimum columns.
        return _showCenterLine ? CenterBarFallbackWidth : SimpleBarFallbackWidth;
    }
}
