/*
 * Reduces a PlotData to about a threshold number of points for drawing, building a new PlotData
 * rather than editing the input. Downsample drops trailing NaN points and takes the first Line or
 * Area series as the guide. It then either averages buckets directly, or lets M4, NthPoint or LTTB
 * pick source indices that BuildSubset copies from every series, so all series share the same X
 * positions, original indices and labels. Input already within the threshold comes back as the
 * same instance.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 数据降采样器 — 构建显示子集，不改变全局 LOD
/// </summary>
public static class PlotDataDownsampler
{
    /// <summary>
    /// 降采样显示数据
    /// </summary>
    public static PlotData Downsample(PlotData data, int threshold,
        DownsamplingMethod method = DownsamplingMethod.Lttb)
    {
        // A null input gives an empty PlotData, not null.
        if (data == null) return new PlotData();
        if (threshold < 3) return data; // 阈值过小无法保留形状，直接返回原始数据

        int dataLength = FindLastValidIndex(data) + 1; // 跳过尾部的 NaN 占位点
        if (dataLength <= threshold) return data; // 数据量未超阈值，无需采样

        var mainSeries = FindMainSeries(data); // 取第一条 Line/Area 序列做 envelope 计算
        if (mainSeries == null) return data;

        // Average builds its own result because its points are bucket means rather than source
        // points; the other methods only pick indices.
        if (method == DownsamplingMethod.Average)
            return AverageDownsample(data, threshold, dataLength);

        var indices = method switch
        {
            DownsamplingMethod.M4 => M4(mainSeries.Values, threshold, dataLength),
            DownsamplingMethod.NthPoint => NthPoint(threshold, dataLength),
            _ => Lttb(data, mainSeries.Values, threshold, dataLength)
        };
        return BuildSubset(data, indices);
    }

    private static PlotSeries? FindMainSeries(PlotData data)
    {
        foreach (var s in data.Series)
        {
            if (s.Type == PlotSeriesType.Line || s.Type == PlotSeriesType.Area)
                return s;
        }
        return null;
    }

    /// <summary>
    /// 返回任一系列包含有效数据的最后一个索引
    /// </summary>
    private static int FindLastValidIndex(PlotData data)
    {
        // Scanning backward, the first index where any series holds a non-NaN value ends the
        // search; if every value is NaN, the full count is kept.
        for (int i = data.GetPointCount() - 1; i >= 0; i--)
        {
            foreach (var series in data.Series)
            {
                if (i < series.Values.Count && !double.IsNaN(series.Values[i]))
                    return i;
            }
        }
        return data.GetPointCount() - 1;
    }

    private static PlotData BuildSubset(PlotData source, List<int> indices)
    {
        // Ascending index lists keep the subset's X values in order; M4 sorts them through a
        // SortedSet, and the other methods build theirs in increasing order.
        var subset = CreateDownsampledPlotData(source, indices.Count);

        foreach (int idx in indices)
        {
            subset.AppendMappedPoint(
                source.ResolveXValue(idx),
                source.ResolveOriginalIndex(idx),
                source.TryGetCategoryLabel(idx, out var label) ? label : null);
        }

        foreach (var s in source.Series)
        {
            var ns = new PlotSeries
            {
                Name = s.Name, Type = s.Type, Color = s.Color,
                ColorBySign = s.ColorBySign,
                ShowDropLine = s.ShowDropLine,
                ShowPoints = s.ShowPoints,
                LineThickness = s.LineThickness, FillOpacity = s.FillOpacity,
                PointRadius = s.PointRadius
            };
            foreach (int idx in indices)
                ns.Values.Add(idx < s.Values.Count ? s.Values[idx] : double.NaN);
            subset.Series.Add(ns);
        }
        return subset;
    }

    /// <summary>
    /// M4 降采样：每个桶保留首/极值/极值/尾，共 4 个索引，保证最大值最小值不丢失
    /// </summary>
    private static List<int> M4(List<double> y, int threshold, int dataLength)
    {
        int buckets = Math.Max(1, threshold / 4); // 每个桶可保留 4 个点
        // The SortedSet removes duplicates, such as a bucket whose minimum is also its first
        // point, and yields the indices in ascending order.
        var set = new SortedSet<int>();
        for (int i = 0; i < buckets; i++)
        {
            // Bucket edges use long arithmetic so i * dataLength cannot overflow int; threshold
            // 400 over 10000 points gives 100 buckets of 100 points and at most 400 indices.
            int start = (int)((long)i * dataLength / buckets);
            int end = (int)((long)(i + 1) * dataLength / buckets);

            start = Math.Max(0, Math.Min(start, dataLength - 1)); // 约束起始索引
            end = Math.Max(0, Math.Min(end, dataLength));         // 约束结束索引

            if (start >= end) continue;

            set.Add(start);     // 桶首点
            set.Add(end - 1);   // 桶末点

            // If a bucket holds only NaN, both the minimum and the maximum fall back to its first
            // index.
            int minIdx = start, maxIdx = start;
            double minVal = double.MaxValue, maxVal = double.MinValue;
            for (int j = start; j < end; j++)
            {
                // 跳过 NaN 值，比较大小时会失败
                if (double.IsNaN(y[j])) continue;
                if (y[j] < minVal) { minVal = y[j]; minIdx = j; }
                if (y[j] > maxVal) { maxVal = y[j]; maxIdx = j; }
            }
            set.Add(minIdx);    // 桶内最小值点
            set.Add(maxIdx);    // 桶内最大值点
        }
        return new List<int>(set);
    }

    private static List<int> NthPoint(int threshold, int dataLength)
    {
        var indices = new List<int>(threshold);
        // Indices are spread evenly from 0 to the last index: 1000 points with threshold 4 give
        // step 333 and indices 0, 333, 666 and 999.
        double step = (double)(dataLength - 1) / (threshold - 1);
        for (int i = 0; i < threshold - 1; i++)
            indices.Add((int)Math.Round(i * step));
        indices.Add(dataLength - 1);
        return indices;
    }

    /// <summary>
    /// LTTB (Largest Triangle Three Buckets) 降采样
    /// 在每个数据桶中保留与前后桶实际位置（X 值）距离构成的三角形面积最大的点，最大化视觉保真度
    /// </summary>
    private static List<int> Lttb(PlotData data, List<double> y, int threshold, int dataLength)
    {
        if (threshold >= dataLength)
            return GenerateRange(dataLength); // 已不需要采样，直接返回全部索引

        var indices = new List<int> { 0 }; // 第一个点始终保留
        int buckets = threshold - 2; // 中间桶数量（减去头尾各一个点）

        // 预先计算每个桶的下一桶平均值
        var nextAvgX = new double[buckets];
        var nextAvgY = new double[buckets];
        for (int i = 0; i < buckets; i++)
        {
            // The data is split into buckets + 2 equal slices, and bucket i takes slice i + 1;
            // with threshold 5 and 100 points, the three buckets are 20 to 39, 40 to 59 and 60 to
            // 79.
            int s = (int)((long)(i + 1) * dataLength / (buckets + 2));
            int e = (int)((long)(i + 2) * dataLength / (buckets + 2));

            s = Math.Max(0, Math.Min(s, dataLength - 1)); // 约束起始索引
            e = Math.Max(0, Math.Min(e, dataLength));     // 约束结束索引

            double avgX = 0, avgY = 0;
            int count = e - s;
            for (int j = s; j < e; j++)
            {
                avgX += data.ResolveXValue(j); // 使用真实 X 计算距离（避开时间断层）
                avgY += y[j];
            }
            // Each entry holds the mean X and Y of its own bucket; the selection loop reads entry
            // i + 1 as the mean of the following bucket.
            nextAvgX[i] = count > 0 ? avgX / count : 0;
            nextAvgY[i] = count > 0 ? avgY / count : 0;
        }

        int a = 0; // 上一个已选中的点索引
        for (int i = 0; i < buckets; i++)
        {
            int bucketStart = (int)((long)(i + 1) * dataLength / (buckets + 2));
            int bucketEnd = (int)((long)(i + 2) * dataLength / (buckets + 2));

            bucketStart = Math.Max(0, Math.Min(bucketStart, dataLength - 1));
            bucketEnd = Math.Max(0, Math.Min(bucketEnd, dataLength));

            double areaX = data.ResolveXValue(a);
            double areaY = y[a];
            // The last bucket has no following bucket, so the final data point serves as the third
            // corner of the triangle.
            double nextX = i + 1 < buckets ? nextAvgX[i + 1] : data.ResolveXValue(dataLength - 1);
            double nextY = i + 1 < buckets ? nextAvgY[i + 1] : y[dataLength - 1];

            // Starting at -1 lets the first point win even when every area is 0, so each bucket
            // adds exactly one index and the result has threshold points.
            double bestArea = -1;
            int bestIdx = bucketStart;

            for (int j = bucketStart; j < bucketEnd; j++)
            {
                // 计算三角形面积：使用真实 X 值
                // A=a (上一点), B=j (当前点), C=nextAvg (下一桶均值)
                // 面积 = |(A_x - C_x)(B_y - A_y) - (A_x - B_x)(C_y - A_y)| / 2
                double area = Math.Abs(
                    (areaX - nextX) * (y[j] - areaY) -
                    (areaX - data.ResolveXValue(j)) * (nextY - areaY)
                ) * 0.5;

                if (area > bestArea)
                {
                    bestArea = area;
                    bestIdx = j;
                }
            }

            indices.Add(bestIdx);
            a = bestIdx; // 当前选中点成为下一桶的起始参考
        }

        indices.Add(dataLength - 1); // 末尾点始终保留
        return indices;
    }

    private static PlotData AverageDownsample(PlotData source, int threshold,
        int dataLength)
    {
        var result = CreateDownsampledPlotData(source, threshold);
        for (int bucketIndex = 0; bucketIndex < threshold; bucketIndex++)
        {
            // Bucket edges follow bucketIndex * dataLength / threshold: 10 points with threshold 4
            // give buckets 0 to 1, 2 to 4, 5 to 6 and 7 to 9.
            int bucketStart = (int)((long)bucketIndex * dataLength / threshold);
            int bucketEnd = (int)((long)(bucketIndex + 1) * dataLength / threshold);
            bucketStart = Math.Clamp(bucketStart, 0, dataLength - 1);
            // Clamping bucketEnd to at least bucketStart + 1 keeps every bucket non-empty, so
            // count is never 0.
            bucketEnd = Math.Clamp(bucketEnd, bucketStart + 1, dataLength);
            // The middle index of a bucket supplies its original index and category label; for the
            // bucket 2 to 4 that is 3.
            int representativeIndex = (bucketStart + bucketEnd - 1) / 2;
            int count = bucketEnd - bucketStart;
            double xSum = 0.0;
            for (int index = bucketStart; index < bucketEnd; index++)
                xSum += source.ResolveXValue(index);
            result.AppendMappedPoint(
                xSum / count,
                source.ResolveOriginalIndex(representativeIndex),
                source.TryGetCategoryLabel(
                    representativeIndex,
                    out var categoryLabel)
                    ? categoryLabel
                    : null);
        }
        foreach (var source_series in source.Series)
        {
            var series = new PlotSeries
            {
                Name = source_series.Name,
                Type = source_series.Type,
                Color = source_series.Color,
                ColorBySign = source_series.ColorBySign,
                LineThickness = source_series.LineThickness,
                FillOpacity = source_series.FillOpacity
            };
            for (int bucketIndex = 0; bucketIndex < threshold; bucketIndex++)
            {
                // Series values use the same bucket edges as the X values, so each mean lines up
                // with its point.
                int bucketStart = (int)((long)bucketIndex * dataLength / threshold);
                int bucketEnd = (int)((long)(bucketIndex + 1) * dataLength / threshold);
                bucketStart = Math.Clamp(bucketStart, 0, dataLength - 1);
                bucketEnd = Math.Clamp(bucketEnd, bucketStart + 1, dataLength);
                double sum = 0.0;
                int validCount = 0;
                for (int index = bucketStart; index < bucketEnd; index++)
                {
                    if (index >= source_series.Values.Count ||
                        double.IsNaN(source_series.Values[index]))
                        continue;
                    sum += source_series.Values[index];
                    validCount++;
                }
                // A bucket with no valid value stays NaN, and the line renderer skips it.
                series.Values.Add(validCount > 0 ? sum / validCount : double.NaN);
            }
            result.Series.Add(series);
        }
        return result;
    }

    /// <summary>
    /// Markers are copied into the new result, and the category label array is sized up front for
    /// the expected number of points.
    /// </summary>
    private static PlotData CreateDownsampledPlotData(PlotData source, int capacity)
    {
        var result = new PlotData
        {
            CategoryLabels = new string[capacity],
            FixedYMin = source.FixedYMin,
            FixedYMax = source.FixedYMax,
            OriginalIndices = new List<int>(capacity)
        };
        foreach (var marker in source.Markers)
            result.Markers.Add(marker);
        return result;
    }

    private static List<int> GenerateRange(int count)
    {
        var list = new List<int>(count);
        for (int i = 0; i < count; i++) list.Add(i);
        return list;
    }
}
