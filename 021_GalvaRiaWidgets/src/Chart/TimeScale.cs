/*
 * Converts between bar indexes and X pixels within a ViewPort and chooses the time labels for the
 * axis. IndexToX puts a bar at its center, XToIndex goes back by truncation, FindIndexByTime
 * binary-searches items sorted by time, and GetGridLabels spaces labels by a fixed step within the
 * visible bars, formatting them by period.
 */
namespace GalvaRia.Widgets.Chart;

using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

/// <summary>
/// 時刻の管理を行うクラス
/// </summary>
public class TimeScale
{
    private const double MinimumTimeLabelSpacing = 72d;

    /// <summary>
    /// インデックスをX座標に変換する
    /// </summary>
    public double IndexToX(int candleIndex, ViewPort vp) =>
        GetCandleCenter(candleIndex, vp);

    /// <summary>
    /// 足の中心のX座標を求める
    /// </summary>
    internal static double GetCandleCenter(int candleIndex, ViewPort vp) =>
        (candleIndex - vp.StartIndex) * vp.CandleUnitWidth + vp.CandleWidth / 2.0;

    /// <summary>
    /// X座標をインデックスに変換する
    /// </summary>
    public int XToIndex(double x, ViewPort vp)
    {
        var unitWidth = vp.CandleUnitWidth;
        // A zero or negative unit width would make the division meaningless, so 0 is returned.
        if (unitWidth <= 0d) return 0;
        // The cast truncates toward zero: x = 14 with unit width 6 gives 10 + 2.33, so index 12.
        return (int)(vp.StartIndex + x / unitWidth);
    }

    /// <summary>
    /// 時刻でアイテムを検索する
    /// </summary>
    public int FindIndexByTime<TItem>(DateTime time, ViewPort vp,
        IReadOnlyList<TItem> items) where TItem : ITimeSeriesItem
    {
        // This needs items sorted by ascending Time; times before the first item or after the last
        // are clamped to those ends.
        if (items.Count == 0) return -1;

        int left = 0, right = items.Count - 1;
        if (time <= items[left].Time) return left;
        if (time >= items[right].Time) return right;

        while (left <= right)
        {
            int mid = left + (right - left) / 2;
            if (items[mid].Time == time) return mid;
            if (items[mid].Time < time) left = mid + 1;
            else right = mid - 1;
        }
        // Without an exact match, right ends on the last item earlier than the time: searching 4
        // among times 1, 3, 5 returns index 1.
        return Math.Max(0, right);
    }

    /// <summary>
    /// 時刻軸のグリッドラベルを取得する
    /// </summary>
    public List<TimeLabel> GetGridLabels<TItem>(
        ViewPort vp, IReadOnlyList<TItem> items, double plotWidth, int maxLabels = 8, Period? period = null) where TItem : ITimeSeriesItem
    {
        var result = new List<TimeLabel>();
        int visibleStart = vp.VisibleStartIndex;
        int visibleCount = vp.GetVisibleCount(plotWidth);
        int visibleEnd = Math.Min(visibleStart + visibleCount, items.Count);

        if (visibleEnd <= visibleStart || maxLabels <= 0) return result;

        int visibleItemCount = visibleEnd - visibleStart;
        // Each label needs at least 72 px, so a 500 px plot allows at most 6 labels.
        int maxLabelsByWidth = Math.Max(
            1,
            (int)Math.Floor(plotWidth / MinimumTimeLabelSpacing));
        int effectiveMaxLabels = Math.Max(1, Math.Min(maxLabels, maxLabelsByWidth));
        // Example: 100 visible bars with 6 labels allowed give a step of 17, so labels fall at the
        // start and then every 17 bars.
        int step = Math.Max(
            1,
            (int)Math.Ceiling(visibleItemCount / (double)effectiveMaxLabels));

        for (int i = visibleStart; i < visibleEnd; i += step)
        {
            // This skips indexes outside the items, such as a negative VisibleStartIndex.
            if (i >= 0 && i < items.Count)
            {
                var item = items[i];
                string label = FormatTime(item.Time, period);
                double x = IndexToX(i, vp);
                result.Add(new TimeLabel(x, label, CandleIndex: i));
            }
        }

        return result;
    }

    private static string FormatTime(DateTime time, Period? period)
    {
        // Without a period only the date is shown; seconds are checked first, then minutes, and
        // periods of a week or more show year and month.
        if (period == null) return time.ToString("MM/dd");
        if (period.IsSecond) return time.ToString("HH:mm:ss");
        if (period.IsMinute) return time.ToString("HH:mm");
        if (period.IsOverWeek) return time.ToString("yyyy/MM");
        return time.ToString("MM/dd");
    }
}

/// <summary>
/// 時刻ラベル
/// </summary>
public record TimeLabel(double X, string Text, int CandleIndex, bool IsRequired = false);
