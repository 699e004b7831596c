/*
 * Computes and holds widths, visibility flags and header texts for the five trade-history columns.
 * CreateDesigned gives the time column and the fifth column fixed widths, and splits the remaining
 * body width evenly among the visible middle columns. The accessors then return zero, false or an
 * empty string for out-of-range indexes instead of throwing.
 */
namespace GalvaRia.Widgets;

internal readonly struct TradeHistoryColumnLayout
{
    public const double HorizontalPadding = 8.0;
    public const double RightPadding = 8.0;
    public const double SideBorderWidth = 2.0;
    public const double ColumnSpacing = 8.0;

    private const double TimeColumnWidth = 52.0;
    private const double ExtraColumnWidth = 24.0;
    private const double FlexibleColumnMinWidth = 24.0;

    private readonly double[] _widths;
    private readonly bool[] _visibility;
    private readonly string[] _headers;
    private readonly bool _useFlexibleValueColumns;

    public TradeHistoryColumnLayout(
        double[] widths,
        bool[] visibility,
        string[] headers,
        bool useFlexibleValueColumns = true)
    {
        _widths = widths;
        _visibility = visibility;
        _headers = headers;
        _useFlexibleValueColumns = useFlexibleValueColumns;
    }

    public static TradeHistoryColumnLayout CreateDefault()
    {
        // With zero width, each visible middle column falls to the 24-unit minimum.
        return CreateDesigned(0.0d, [true, true, true, true, false], ["时间", "成交", "现量", "笔数", string.Empty]);
    }

    /// <summary>
    /// Expects at least five visibility entries. Example: width 300 with the first four columns
    /// visible gives body 282, spacing 24 and fixed 52, so each middle column is (282-52-24)/3 ≈
    /// 68.7. The minimum width can make the columns wider than a narrow body.
    /// </summary>
    public static TradeHistoryColumnLayout CreateDesigned(
        double availableWidth,
        bool[] visibility,
        string[] headers)
    {
        var widths = new double[5];
        var bodyWidth = Math.Max(0.0d, availableWidth - SideBorderWidth - HorizontalPadding - RightPadding);
        var spacingTotal = GetGridSpacingTotal(visibility);
        var fixedWidth =
            (visibility[0] ? TimeColumnWidth : 0.0d)
            + (visibility[4] ? ExtraColumnWidth : 0.0d);
        var flexibleCount = 0;
        for (var index = 1; index <= 3; index++)
        {
            if (visibility[index])
                flexibleCount++;
        }

        var flexibleWidth = flexibleCount > 0
            ? Math.Max(FlexibleColumnMinWidth, (bodyWidth - fixedWidth - spacingTotal) / flexibleCount)
            : 0.0d;

        widths[0] = visibility[0] ? TimeColumnWidth : 0.0d;
        widths[1] = visibility[1] ? flexibleWidth : 0.0d;
        widths[2] = visibility[2] ? flexibleWidth : 0.0d;
        widths[3] = visibility[3] ? flexibleWidth : 0.0d;
        widths[4] = visibility[4] ? ExtraColumnWidth : 0.0d;

        return new TradeHistoryColumnLayout(widths, visibility, headers);
    }

    /// <summary>
    /// Adds one spacing per gap between visible columns, so the total is zero when none or one is
    /// visible.
    /// </summary>
    private static double GetGridSpacingTotal(bool[] visibility)
    {
        var visibleCount = 0;
        foreach (var visible in visibility)
        {
            if (visible)
                visibleCount++;
        }

        return Math.Max(0, visibleCount - 1) * ColumnSpacing;
    }

    public double GetWidth(int index)
    {
        if (index < 0 || index >= _widths.Length)
            return 0.0d;

        return _widths[index];
    }

    public bool IsVisible(int index)
    {
        return index >= 0 && index < _visibility.Length && _visibility[index];
    }

    public bool UsesFlexibleValueColumns => _useFlexibleValueColumns;

    public string GetHeader(int index)
    {
        if (index < 0 || index >= _headers.Length)
            return string.Empty;

        return _headers[index];
    }
}
