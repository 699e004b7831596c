using System;
using System.Collections.Generic;
using System.Data;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using Avalonia;

namespace GalvaRia.Widgets.Chart
{
public static class ChartHelpers
    {
        #region fields

        /// <summary>
        /// Candle widths by zoom index, from widest at index 0 to narrowest; it pairs index for
        /// index with StickIntervals.
        /// </summary>
        private static readonly double[] StickWidths =
        {
            81.0, 71.0, 61.0, 51.0, 43.0, 37.0, 33.0,
            27.0, 23.0, 19.0, 17.0, 13.0, 11.0,
            9.0, 7.0, 5.0,
            3.0, 3.0, 1.0, 1.0
        };

        /// <summary>
        /// Gaps between candles by zoom index; same length as StickWidths, since GetStickInterval
        /// bounds-checks against StickWidthLength.
        /// </summary>
        private static readonly double[] StickIntervals =
        {
            16.0, 14.0, 12.0, 10.0, 8.0, 7.0, 7.0, 6.0, 6.0, 5.0, 4.0, 4.0, 4.0, 3.0, 3.0, 2.0, 2.0, 1.0, 1.0, 0
        };

        //通达信双击整数倍请求
        public static readonly int[] RequestCounts = { 150, 150, 160, 160, 170, 170, 180, 180, 190, 190, 200, 200, 200, 300, 400, 500, 600, 800, 900, 1000 };

        //万
        public static readonly double TenThousand = 10000;
        //亿
        public static readonly double Billion = 100000000;
        //万亿
        public const double Trillion = 1000000000000;
        //compare offset
        public static readonly double CompareOffset = 0.00001;
        //bad value
        public static readonly string BadValue = "--";
        /// <summary>
        /// chrome split Gutter + content left inset region
        /// </summary>
        public static readonly double ChromeOuterLeftInset = 8.0;

        public static readonly double ChromeTabContentLeftInset = 4.0;

        public static readonly double NoneAxisWidth = ChromeOuterLeftInset + ChromeTabContentLeftInset;
        /// <summary>
        /// the width of axis plot area on the left
        /// </summary>
        public static readonly double LeftAxisWidth = 48.0;
        /// <summary>
        /// the width of axis plot area on the right
        /// </summary>
        public static readonly double RightAxisWidth = 48.0;
        /// <summary>
        /// the height of title bar on top
        /// </summary>
        public static readonly double TitleBarHeight = 20.0;
        /// <summary>
        /// the height of x axis plot area on the bottom
        /// </summary>
        public static readonly double XAxisHeight = 20.0;
        /// <summary>
        /// the height below x axis when x axis hides
        /// </summary>
        public static readonly double XAxisHideBottomMargin = 8.0;
        /// <summary>
        /// the vertical interval in candlestick plot area between top border and the highest candlestick
        /// </summary>
        public static readonly double IndexTopInterval = 2.0;
        /// <summary>
        /// the vertical interval in candlestick plot area between top border and the highest candlestick
        /// </summary>
        public static readonly double MasterTopInterval = 10.0;
        /// <summary>
        /// the slider height on the bottom
        /// </summary>
        public static readonly double SliderHeight = 20.0;
        /// <summary>
        /// the left interval between the titlebar text and titlebar border
        /// </summary>
        public static readonly double TitlebarLeftMargin = 7.0;
        /// <summary>
        /// if it is the long period data, and is not input any startIndex and endIndex,
        /// and in KChart the KLineDefaultMargin are shown on the left and right of the window,
        /// and in TimeChart the KLineDefaultMargin are shown on the left of the window
        /// </summary>
        public static readonly double KlineDefaultMargin = 3.0;

        public static readonly double default_k_plot_margin_x = 99.0;

        public static readonly double TitleBarArrowHeight = 15;

        public static readonly double KSpaceHeight = 10.0;

        public static readonly int TrendDrawLineCount = 1000;

        public static readonly int KDefaultAdditionCount = 130;

        public static readonly int OverlapBlockWidth = 60;

        public static readonly double GridLineNormalLineThickness = 1.0;

        public static readonly double GridLineBoldLineThickness = 2.0;

        public static readonly double GridLineBaseTrendLineThickness = 1.0;

        public static readonly double DefaultStickWidth = 5.0;

        public static readonly double DefaultInterval = 2.0;

        public static readonly int DefaultZoomIndex = 15;

        public static readonly int DefaultFirstKLineIndex = -1;

        public static readonly DateTime DefaultFirstKLineDateTime = DateTime.MinValue;

        #endregion

        #region K线设置

        public static double GetStickWidth(int zoomIndex)
        {
            return GetStickWidth((double)zoomIndex);
        }

        public static double GetStickWidth(double zoomLevel)
        {
            // Fractional zoom levels interpolate linearly. Example: level 0.5 gives 81 + (71 - 81)
            // * 0.5 = 76.
            if (zoomLevel >= 0 && zoomLevel < StickWidthLength - 1)
            {
                int zoomLeftIndex = (int)Math.Floor(zoomLevel);
                int zoomRightIndex = zoomLeftIndex + 1;
                double factor = zoomLevel - zoomLeftIndex;
                return StickWidths[zoomLeftIndex] + (StickWidths[zoomRightIndex] - StickWidths[zoomLeftIndex]) * factor;
            }
            else if (zoomLevel >= StickWidthLength - 1 && zoomLevel < StickWidthLength)
            {
                // The last index has no right neighbour to interpolate with, so its width is
                // returned as is.
                return StickWidths[StickWidthLength - 1];
            }
            else if (zoomLevel >= StickWidthLength)
            {
                // Past the table the width falls below one pixel. With 20 entries, level 20 gives
                // 1.0 and level 21 gives 0.5.
                return 1.0 / (zoomLevel - StickIntervalLength + 1);
            }
            // Negative zoom levels clamp to the widest candle.
            return StickWidths[0];
        }

        public static double GetStickInterval(int zoomIndex)
        {
            return GetStickInterval((double)zoomIndex);
        }

        public static double GetStickInterval(double zoomLevel)
        {
            if (zoomLevel >= 0 && zoomLevel < StickWidthLength - 1)
            {
                int zoomLeftIndex = (int)Math.Floor(zoomLevel);
                int zoomRightIndex = zoomLeftIndex + 1;
                double factor = zoomLevel - zoomLeftIndex;
                return StickIntervals[zoomLeftIndex] + (StickIntervals[zoomRightIndex] - StickIntervals[zoomLeftIndex]) * factor;
            }
            else if (zoomLevel >= StickWidthLength - 1 && zoomLevel < StickWidthLength)
            {
                return StickIntervals[StickIntervalLength - 1];
            }
            else if (zoomLevel >= StickWidthLength)
            {
                // Past the table, candles are drawn with no gap.
                return 0;
            }
            return StickIntervals[0];
        }

        /// <summary>
        /// compute the k line interval without k line stick width
        /// </summary>
        /// <param name="width">the plot area width</param>
        /// <param name="candleCount">how many k line sticks will be painted</param>
        /// <returns>the k line interval</returns>
        public static double GetStickIntervalNoLevel(double width, int candleCount)
        {
            // A candle count of zero divides by zero here; the result is infinity and not an
            // exception.
            double ave = width / candleCount;
            if (ave <= 1.0)
            {
                return 0;
            }
            // Example: 30 px per candle gives 30 / 6 + 2 = 7 and a gap of (int)(30 / 7) = 4.
            int worldCount = (int)(ave / 6.0) + 2;
            return (int)(ave / worldCount);
        }

        /// <summary>
        /// compute the k line stick width
        /// </summary>
        /// <param name="width">the plot area width</param>
        /// <param name="candleCount">how many k line sticks will be painted</param>
        /// <returns>the k line stick width</returns>
        public static double GetStickWidthNoLevel(double width, int candleCount)
        {
            double item = width / candleCount;
            double interval = GetStickIntervalNoLevel(width, candleCount);
            // Whatever the gap does not use becomes the stick width, so width plus gap always fill
            // one slot.
            return item - interval;
        }

        public static int StickWidthLength
        {
            get { return StickWidths.Length; }
        }

        public static int StickIntervalLength
        {
            get { return StickIntervals.Length; }
        }


        #endregion
        /// <summary>
        /// convert string index to key of brush in the resources
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the brush</returns>
        public static string IndexToBrushKey(string index)
        {
            return "PalleteBrush." + index;
        }

        public static string IndexToBrushKey(int index)
        {
            return $"PalleteBrush.{index}";
        }





        // <summary>
        // 将一个矩形区域分割成几个竖向的等大小的长方形，
        // 将之记录在regionxxx的位置区域列表中
        // </summary>
        public static List<double> average_layout(int segment_count)
        {
            // The leading 0.0 marks the starting edge; each following entry is one equal share.
            List<double> layout = new List<double>();
            layout.Add(0.0);
            // Example: 4 segments gives [0, 0.25, 0.25, 0.25, 0.25].
            for (double i = 0.0; i < segment_count; i++)
            {
                layout.Add(1.0 / segment_count);
            }
            return layout;
        }


        // <summary>
        // 获取系统调用的实际布局
        // 返回实际布局值
        // </summary>
        public static List<double> convert_to_actual_layout_ex(List<double> user_layout, bool needOverTurn)
        {
            if (needOverTurn)
            {
                // Reverses the caller's list in place, so the caller sees the new order.
                user_layout.Reverse();
            }
            double total_size = 0;
            foreach (var item in user_layout)
            {
                total_size += item;
            }
            List<double> actual_layout = new List<double>();
            // As in average_layout, a leading 0.0 comes before the normalised shares.
            actual_layout.Insert(0, 0.0);
            foreach (var item in user_layout)
            {
                // Example: [2, 1, 1] becomes [0, 0.5, 0.25, 0.25]. A zero total divides by zero
                // and gives NaN.
                actual_layout.Add(item / total_size);
            }
            user_layout = actual_layout;
            return actual_layout;
        }

        /// <summary>
        /// return the index character id of indicator
        /// </summary>
        /// <param name="value">the indicator name</param>
        /// <returns>the index character id of the indicator</returns>
        public static string RecoverValue(string value)
        {
            switch (value)
            {
                // Names not listed here are returned unchanged.
                case "volume": value = "成交量"; break;
                case "amount": value = "成交额"; break;
                case "zhuli": value = "主力"; break;
                case "position": value = "持仓量"; break;
                case "9zhuan": value = "神奇九转"; break;
                case "basis":  value = "基差"; break;
                case "DKX": value = "多空线"; break;
            }
            return value;
        }

        /// <summary>
        /// 修正直线位置
        /// </summary>
        public static (Point p1, Point p2) FixStraightLinePoints(Point p1, Point p2, double width)
        {
            var isStraightY = p1.X == p2.X;
            var isStraightX = p1.Y == p2.Y;
            var isOddWidth = !(width % 2 == 0);

            // Only horizontal or vertical lines get pixel alignment; diagonal lines are returned
            // as they are.
            if (!isStraightY && !isStraightX)
            {
                return (p1, p2);
            }

            // Coordinates are truncated to whole pixels first, so both ends share the same snapped
            // value.
            p1 = p1.WithX(fix_position_value(p1.X));
            p1 = p1.WithY(fix_position_value(p1.Y));
            p2 = p2.WithX(fix_position_value(p2.X));
            p2 = p2.WithY(fix_position_value(p2.Y));

            if (isStraightY)
            {
                // An odd width is moved onto the half pixel so its stroke covers whole pixels.
                // Even widths already fit the pixel grid.
                if (isOddWidth)
                {
                    p1 = p1.WithX(fix_delta_value(p1.X));
                    p2 = p2.WithX(fix_delta_value(p2.X));
                }
            }
            else if (isStraightX)
            {
                if (isOddWidth)
                {
                    p1 = p1.WithY(fix_delta_value(p1.Y));
                    p2 = p2.WithY(fix_delta_value(p2.Y));
                }
            }

            return (p1, p2);

        }

        //针对奇数线宽的 -offset
        //针对偶数线宽的 不用处理
        public static readonly double corrector = 0.5;

        public static double fix_position_value(double native)
        {
            // The int cast truncates toward zero, so -1.7 becomes -1 and not -2.
            return (int)native;
        }

        public static double fix_delta_value(double native)
        {
            return (int)native + corrector;
        }

        public static double fix_delta_x_value(double native)
        {
            return fix_delta_value(native) - 1;
        }

        public static bool IsPlotAreaValid(IPlotArea plotArea)
        {
            if (plotArea == null || !plotArea.IsValid())
            {
                return false;
            }

            return true;
        }

        public static DataColumn? QuoteFieldToDataColumn(DataTable table, QuoteField field)
        {
            foreach (DataColumn column in table.Columns)
            {
                // Matches by substring, so the first column whose name contains the field name
                // wins.
                if (column.ColumnName.Contains(field.ToString()))
                {
                    return column;
                }
            }

            return null;
        }
    }
}
