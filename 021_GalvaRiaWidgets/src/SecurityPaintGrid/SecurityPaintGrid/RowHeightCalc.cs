/*
 * Picks how many rows of nearly a target height fill a given pixel height, leaving a small
 * leftover margin. Candidate counts from four below to two above height / targetRowHeight are
 * tried. Each count whose whole-pixel row height stays within 5 px of the target is scored: a
 * leftover outside 1–12 px costs 1000 per pixel off that range, plus 1 per pixel of row-height
 * difference. The lowest score wins, and ties keep the smaller row count. If no count qualifies,
 * the returned layout is all zeros.
 */
using System;

namespace GalvaRia.Widgets.SecurityPaintGrid.SecurityPaintGrid
{
    public class RowHeightCalc
    {
        public struct GridLayout
        {
            public int RowCount;
            public int ActualRowHeight;
            public int Remainder;
        }

        public static GridLayout CalculateWithPadding(double totalHeight, int targetRowHeight)
        {
            // Fractional pixels are dropped before any division, so 500.9 is treated as 500.
            var totalHeightInt = (int)totalHeight;
            // 边际留白的理想范围（像素）
            const int IDEAL_MIN_PADDING = 1;
            const int IDEAL_MAX_PADDING = 12;

            // At least one row is assumed even when the height is below the target row height.
            int idealRows = Math.Max(1, totalHeightInt / targetRowHeight);
            GridLayout bestLayout = new GridLayout();
            double bestScore = double.MaxValue;

            // 尝试的行数范围
            for (int rows = idealRows - 4; rows <= idealRows + 2; rows++)
            {
                if (rows <= 0) continue;

                // Integer division: for 500 px, 19 rows give 26 px rows with 6 px left over (score
                // 2, the winner for a 24 px target), while 20 rows give 25 px with 0 left over
                // (score 1001).
                int actualRowHeight = totalHeightInt / rows;

                // 行高偏差不超过5像素
                if (Math.Abs(actualRowHeight - targetRowHeight) > 5)
                    continue;

                int remainder = totalHeightInt - (rows * actualRowHeight);

                // 计算评分
                double score = 0;

                // 1. 余数在理想范围内，不扣分
                if (remainder >= IDEAL_MIN_PADDING && remainder <= IDEAL_MAX_PADDING)
                {
                    score += 0; // 最佳情况
                }
                else
                {
                    // 余数不在范围内，根据偏离程度减分
                    int deviation;
                    if (remainder < IDEAL_MIN_PADDING)
                    {
                        deviation = IDEAL_MIN_PADDING - remainder;
                    }
                    else // remainder > IDEAL_MAX_PADDING
                    {
                        deviation = remainder - IDEAL_MAX_PADDING;
                    }
                    score += deviation * 1000; // 大幅惩罚不理想的余数
                }

                // 2. 行高接近目标值的程度（越接近越好）
                score += Math.Abs(actualRowHeight - targetRowHeight);

                // The comparison is strict, so among equal scores the first one tried, with fewer
                // rows, is kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestLayout.RowCount = rows;
                    bestLayout.ActualRowHeight = actualRowHeight;
                    bestLayout.Remainder = remainder;
                }
            }

            return bestLayout;
        }
    }
}
