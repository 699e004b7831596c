/*
 * Describes a five-column trade-history table as parallel arrays of widths, visibility flags and
 * header texts, indexed 0 to 4. CreateDesigned derives the widths from an available width. The
 * time column (index 0) and the extra column (index 4) get fixed widths, and the visible columns 1
 * to 3 share what remains. The accessors treat any out-of-range index as a hidden, zero-width
 * column with an empty header.
 */
using System;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// 历史成交列布局：列宽、显隐与表头。
/// </summary>
internal readonly struct TradeHistoryColumnLayout
{
    public TradeHistoryColumnLayout(double[] widths, bool[] visibility, string[] headers)
    {
        _widths = widths;
        _visibility = visibility;
        _headers = headers;
    }

    public static TradeHistoryColumnLayout CreateDefault()
    {
        // With a width of 0 the content width clamps to 0, so each flexible column falls back to
        // the 24 minimum.
        return CreateDesigned(0, new[] { true, true, true, true, false }, new[] { "时间", "成交", "现量", "笔数", string.Empty });
    }

    /// <summary>
    /// The visibility array must hold at least five entries, because indexes 0 to 4 are read
    /// directly.
    /// </summary>
    public static TradeHistoryColumnLayout CreateDesigned(double availableWidth, bool[] visibility, string[] headers)
    {
        var widths = new double[5];
        double horizontalPadding = 8;
        double rightPadding = 8;
        double contentInset = 2;
        double columnSpacing = 8;

        // Example: an available width of 200 gives 200 - 2 - 8 - 8 = 182 of content width.
        double contentWidth = Math.Max(0, availableWidth - contentInset - horizontalPadding - rightPadding);
        int visibleCount = 0;
        for (int i = 0; i < visibility.Length; i++)
        {
            if (visibility[i])
            {
                visibleCount++;
            }
        }

        // Gaps sit only between visible columns. Four visible columns give 3 × 8 = 24, and zero or
        // one visible column gives none.
        double spacingWidth = Math.Max(0, visibleCount - 1) * columnSpacing;
        double fixedWidth = (visibility[0] ? TimeColumnWidth : 0d) + (visibility[4] ? ExtraColumnWidth : 0d);
        int flexibleCount = 0;
        for (int i = 1; i <= 3; i++)
        {
            if (visibility[i])
            {
                flexibleCount++;
            }
        }

        // Continuing the example with columns 0 to 3 visible: (182 - 52 - 24) / 3 ≈ 35.3 for each
        // flexible column. The 24 floor can make the row wider than the space available.
        double flexibleWidth = flexibleCount > 0 ? Math.Max(FlexibleColumnMinWidth, (contentWidth - fixedWidth - spacingWidth) / flexibleCount) : 0;

        widths[0] = visibility[0] ? TimeColumnWidth : 0;
        widths[1] = visibility[1] ? flexibleWidth : 0;
        widths[2] = visibility[2] ? flexibleWidth : 0;
        widths[3] = visibility[3] ? flexibleWidth : 0;
        widths[4] = visibility[4] ? ExtraColumnWidth : 0;

        return new TradeHistoryColumnLayout(widths, visibility, headers);
    }

    private const double TimeColumnWidth = 52;
    private const double ExtraColumnWidth = 24;
    private const double FlexibleColumnMinWidth = 24;
    public const double HorizontalPadding = 8;
    public const double RightPadding = 8;
    public const double SideBorderWidth = 2;
    public const double ColumnSpacing = 8;

    private readonly double[] _widths;
    private readonly bool[] _visibility;
    private readonly string[] _headers;

    public double GetWidth(int index)
    {
        if (index < 0 || index >= _widths.Length)
        {
            return 0;
        }

        return _widths[index];
    }

    public bool IsVisible(int index)
    {
        return index >= 0 && index < _visibility.Length && _visibility[index];
    }

    public string GetHeader(int index)
    {
        if (index < 0 || index >= _headers.Length)
        {
            return string.Empty;
        }

        return _headers[index];
    }
}
