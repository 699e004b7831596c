/*
 * Holds the immutable data behind a long/short price-volume display: a snapshot record with a
 * reference price, a buy-side and a sell-side summary and a list of paired turnover items. It also
 * holds a per-trade record, a value-type key copied from it, and a mutable accumulator of running
 * double totals. Empty gives the placeholder snapshot shown before any data exists.
 */
using GalvaRia.Model;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 单方均价和手数统计。
    /// </summary>
    internal sealed record PriceVolumeStatisticsSnapshot(
        Security Security,
        double ReferencePrice,
        PriceVolumeSideSummary BuySide,
        PriceVolumeSideSummary SellSide,
        IReadOnlyList<PriceVolumeTurnoverPair> TurnoverPairs)
    {
        /// <summary>
        /// Uses NaN, not zero, for the reference price and both side prices, while every count is
        /// 0. The four pairs come in a fixed order. In each pair the left item uses the rise
        /// brushes and the right item the fall brushes, except the second pair, which uses the
        /// primary text and divider brushes on both sides.
        /// </summary>
        public static PriceVolumeStatisticsSnapshot Empty(Security security)
        {
            return new PriceVolumeStatisticsSnapshot(
                security,
                double.NaN,
                new PriceVolumeSideSummary("多方均价", double.NaN, 0, 0, "Brush.DataRise"),
                new PriceVolumeSideSummary("空方均价", double.NaN, 0, 0, "Brush.DataFall"),
                [
                    EmptyPair("多换", "Brush.DataRise", "Brush.Crimson4", "空换", "Brush.DataFall", "Brush.Emerald4"),
                    EmptyPair("双开", "Brush.TextPrimary", "Brush.Divider08", "双平", "Brush.TextPrimary", "Brush.Divider08"),
                    EmptyPair("多开", "Brush.DataRise", "Brush.Crimson4", "空开", "Brush.DataFall", "Brush.Emerald4"),
                    EmptyPair("空平", "Brush.DataRise", "Brush.Crimson4", "多平", "Brush.DataFall", "Brush.Emerald4")
                ]);
        }

        /// <summary>
        /// Both items get 0 for their three numbers and "Brush.Divider08" as their last brush, so
        /// the items differ only in title and in their text and bar brush keys.
        /// </summary>
        private static PriceVolumeTurnoverPair EmptyPair(string leftTitle, string leftTextBrush, string leftBarBrush, string rightTitle, string rightTextBrush, string rightBarBrush)
        {
            return new PriceVolumeTurnoverPair(
                new PriceVolumeTurnoverItem(leftTitle, 0, 0, 0, leftTextBrush, leftBarBrush, "Brush.Divider08"),
                new PriceVolumeTurnoverItem(rightTitle, 0, 0, 0, rightTextBrush, rightBarBrush, "Brush.Divider08"));
        }
    }

    internal sealed record PriceVolumeTurnoverPair(
        PriceVolumeTurnoverItem Left,
        PriceVolumeTurnoverItem Right);

    internal sealed record PriceVolumeStatisticsTradeItem(
        DateTime Time,
        double Volume,
        double PositionIncrease,
        bool IsBuy);

    /// <summary>
    /// 使用值类型 key 的比较的高性能版本
    /// </summary>
    internal readonly record struct PriceVolumeStatisticsTradeKey(
        DateTime Time,
        double Volume,
        double PositionIncrease,
        bool IsBuy)
    {
        /// <summary>
        /// Copies all four fields into a record struct, whose generated equality compares time,
        /// volume, position increase and side by value.
        /// </summary>
        public static PriceVolumeStatisticsTradeKey FromTrade(PriceVolumeStatisticsTradeItem item)
        {
            return new PriceVolumeStatisticsTradeKey(item.Time, item.Volume, item.PositionIncrease, item.IsBuy);
        }
    }

    /// <summary>
    /// Mutable running sums that all start at 0. No member here ties Total to the other properties,
    /// so any code that adds to them must update Total itself.
    /// </summary>
    internal sealed class PriceVolumeTurnoverAccumulator
    {
        public double DuoHuan { get; set; }
        public double KongHuan { get; set; }
        public double ShuangKai { get; set; }
        public double ShuangPing { get; set; }
        public double DuoKai { get; set; }
        public double DuoKaiAccent { get; set; }
        public double KongKai { get; set; }
        public double KongKaiAccent { get; set; }
        public double KongPing { get; set; }
        public double KongPingAccent { get; set; }
        public double DuoPing { get; set; }
        public double DuoPingAccent { get; set; }
        public double Total { get; set; }
    }
}
