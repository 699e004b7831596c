/*
 * Splits a chart's total size into stacked panel rectangles. The first PanelRatios entry is the
 * main panel and each later entry a sub-panel, each with a header strip, a plot area and left and
 * right axis strips beside the plot. Calculate lays panels out top to bottom with splitters
 * between them, shares the remaining height by ratio and places the bottom axis under the last
 * panel. Results are cached on size plus an input hash, and the mutating methods clear the cache
 * flag. PanelRatios has no initializer and must be assigned before Calculate or the panel methods
 * run.
 */
using System.Collections.Generic;
using Avalonia;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
public class PlotArea
{
    /// <summary>
    /// Plot height each panel keeps before header strips start shrinking; see
    /// ResolveEffectiveHeaderHeight.
    /// </summary>
    private const double MinimumPanelPlotHeight = 12.0;


    #region Public Properties

    /// <summary>
    /// 左侧刻度区宽度
    /// </summary>
    public double LeftAxisWidth { get; set; }

    /// <summary>
    /// 右侧刻度区宽度
    /// </summary>
    public double RightAxisWidth { get; set; }

    /// <summary>
    /// 底部刻度区高度
    /// </summary>
    public double BottomAxisHeight { get; set; }

    /// <summary>
    /// 标题区高度
    /// </summary>
    public double HeaderHeight { get; set; }

    /// <summary>
    /// 分割线高度
    /// </summary>
    public double SplitterHeight { get; set; }

    /// <summary>
    /// 副图高度比例
    /// </summary>
    public List<double> PanelRatios { get; set; }

    // ==================== 计算结果属性 ====================

    /// <summary>
    /// 主图标题区
    /// </summary>
    public Rect MainHeaderArea { get; private set; }

    /// <summary>
    /// 主图绘图区
    /// </summary>
    public Rect MainPlotArea { get; private set; }

    /// <summary>
    /// 副图标题区列表
    /// </summary>
    public List<Rect> SubHeaderAreas { get; private set; } = new();

    /// <summary>
    /// 副图绘图区列表
    /// </summary>
    public List<Rect> SubPlotAreas { get; private set; } = new();

    /// <summary>
    /// 左侧刻度区
    /// </summary>
    public Rect LeftAxisArea { get; private set; }

    /// <summary>
    /// 副图左侧刻度区列表
    /// </summary>
    public List<Rect> SubLeftAxisAreas { get; private set; } = new();

    /// <summary>
    /// 右侧刻度区
    /// </summary>
    public Rect RightAxisArea { get; private set; }

    /// <summary>
    /// 副图右侧刻度区列表
    /// </summary>
    public List<Rect> SubRightAxisAreas { get; private set; } = new();

    /// <summary>
    /// 底部最小值刻度区
    /// </summary>
    public Rect BottomAxisArea { get; private set; }

    /// <summary>
    /// 图表总高度（自动计算）
    /// </summary>
    public double TotalChartHeight { get; private set; }

    #endregion
    private Size _lastCalculatedSize;          // 上次计算时的总尺寸
    private int _lastInputsFingerprint;       // 上次计算时的输入配置指纹
    /// <summary>
    /// False until the first Calculate and after any mutating call; while false, the cached size
    /// and fingerprint are ignored.
    /// </summary>
    private bool _hasCalculated;

    #region Public Methods

    /// <summary>
    /// 计算主图和副图的布局区域
    /// </summary>
    /// <param name="totalSize">图表总尺寸</param>
    public void Calculate(Size totalSize)
    {
        // 计算当前输入参数的指纹（基于关键属性的哈希）
        int currentFingerprint = ComputeInputsFingerprint();

        // 如果尺寸和输入配置都与上次相同，直接返回（无需重算）
        if (_hasCalculated && totalSize == _lastCalculatedSize && currentFingerprint == _lastInputsFingerprint)
        {
            // On a cache hit the rectangles from the previous run stay as they are.
            return;
        }

        // 更新记录
        _lastCalculatedSize = totalSize;
        _lastInputsFingerprint = currentFingerprint;
        _hasCalculated = true;
        // Clamped at zero so a window narrower than both axis strips gives empty rectangles, not
        // negative widths.
        double plotWidth = System.Math.Max(0, totalSize.Width - LeftAxisWidth - RightAxisWidth);
        // 底部刻度区高度
        double bottomAxisHeight = BottomAxisHeight;

        // 可用于图表的总高度（减去底部刻度区）
        double availableChartHeight = System.Math.Max(0, totalSize.Height - bottomAxisHeight);
        // Example: 800×600, axes 48 and 48, bottom 20, header 20, splitter 4, ratios [3,1]: plot
        // width 704, available height 580, header stays 20, plot total 536, main plot 402 high at
        // y 20, sub header at 426, sub plot 134 high at y 446, bottom axis at y 580.
        var effectiveHeaderHeight = ResolveEffectiveHeaderHeight(availableChartHeight);

        // 计算所有绘图分隔符的总高度
        int panelCount = PanelRatios.Count;
        double totalHeaderHeight = panelCount * effectiveHeaderHeight;
        double totalSplitterHeight = System.Math.Max(0, panelCount - 1) * SplitterHeight;
        double totalPlotHeight = System.Math.Max(0, availableChartHeight - totalHeaderHeight - totalSplitterHeight);

        // 计算比例总和
        double totalRatio = 0;
        foreach (var ratio in PanelRatios) totalRatio += ratio;
        // All-zero ratios would divide by zero; using 1 instead gives every panel zero plot
        // height.
        if (totalRatio <= 0) totalRatio = 1;

        // 清空副图列表
        SubHeaderAreas.Clear();
        SubPlotAreas.Clear();
        SubLeftAxisAreas.Clear();
        SubRightAxisAreas.Clear();

        // 从上到下计算每个面板的区域
        double currentY = 0;

        // Index 0 fills the Main* properties and later indexes append to the four Sub* lists, so
        // each list holds SubChartCount entries in panel order.
        for (int i = 0; i < panelCount; i++)
        {
            // 1. 标题区
            Rect headerArea = new Rect(LeftAxisWidth, currentY, plotWidth, effectiveHeaderHeight);
            currentY += effectiveHeaderHeight;

            // 2. 计算该面板的绘图高度
            double panelPlotHeight = totalPlotHeight * (PanelRatios[i] / totalRatio);

            // 3. 绘图区
            Rect plotArea = new Rect(LeftAxisWidth, currentY, plotWidth, panelPlotHeight);

            // 4. 左侧刻度区
            Rect leftAxisArea = new Rect(0, currentY, LeftAxisWidth, panelPlotHeight);

            // 5. 右侧刻度区
            Rect rightAxisArea = new Rect(LeftAxisWidth + plotWidth, currentY, RightAxisWidth, panelPlotHeight);


            // 保存结果
            if (i == 0)
            {
                // 主图
                MainHeaderArea = headerArea;
                MainPlotArea = plotArea;
                LeftAxisArea = leftAxisArea;
                RightAxisArea = rightAxisArea;
            }
            else
            {
                // 副图
                SubHeaderAreas.Add(headerArea);
                SubPlotAreas.Add(plotArea);
                SubLeftAxisAreas.Add(leftAxisArea);
                SubRightAxisAreas.Add(rightAxisArea);
            }

            currentY += panelPlotHeight;

            // 添加分隔符间隔（最后一个面板前）
            if (i < panelCount - 1)
            {
                currentY += SplitterHeight;
            }
        }

        // 记录图表总高度
        TotalChartHeight = currentY;

        // 计算底部最小值刻度区
        BottomAxisArea = new Rect(0, currentY, totalSize.Width, BottomAxisHeight);
    }

    /// <summary>
    /// 添加副图
    /// </summary>
    /// <param name="ratio">副图高度比例</param>
    public void AddSubChart(double ratio)
    {
        // The main panel is entry 0, so an added sub-chart always goes to the bottom.
        PanelRatios.Add(ratio);
        // 触发标记，强制下次 Calculate 重算
        _hasCalculated = false;
    }

    /// <summary>
    /// 删除副图
    /// </summary>
    /// <param name="index">副图索引</param>
    public void RemoveSubChart(int index)
    {
        // The index counts sub-charts, so entry index + 1 is removed and the main panel never is;
        // out-of-range indexes are ignored.
        if (index >= 0 && index + 1 < PanelRatios.Count)
        {
            PanelRatios.RemoveAt(index + 1);
            // 触发标记，强制下次 Calculate 重算
            _hasCalculated = false;
        }
    }

    /// <summary>
    /// 动态调整相邻面板比例。
    /// </summary>
    internal bool ResizePanelBoundary(
        int boundaryIndex,
        System.Collections.Generic.IReadOnlyList<double> initialRatios,
        double deltaY,
        double totalPlotHeight,
        double minimumPanelHeight)
    {
        // Boundary i lies between panels i and i + 1; deltaY is applied to initialRatios rather
        // than the current ratios, so it is the total offset from that starting set, not an
        // increment.
        if (boundaryIndex < 0 ||
            boundaryIndex + 1 >= initialRatios.Count ||
            initialRatios.Count != PanelRatios.Count ||
            totalPlotHeight <= 0.0)
        {
            return false;
        }

        var totalRatio = System.Linq.Enumerable.Sum(initialRatios);
        var pairRatio = initialRatios[boundaryIndex] + initialRatios[boundaryIndex + 1];
        if (totalRatio <= 0.0 || pairRatio <= 0.0)
        {
            return false;
        }

        // Ratio worth minimumPanelHeight pixels, capped at half the pair so the clamp range below
        // is never inverted.
        var minimumRatio = System.Math.Min(
            pairRatio / 2.0,
            totalRatio * minimumPanelHeight / totalPlotHeight);
        // Example: initial [3,1], plot height 400, minimum 20, deltaY 50: minimumRatio 0.2,
        // ratioDelta 0.5, upper clamp(3.5, 0.2, 3.8) = 3.5, lower 0.5. The pair keeps its sum, so
        // other panels keep their heights.
        var ratioDelta = totalRatio * deltaY / totalPlotHeight;
        var upperRatio = System.Math.Clamp(
            initialRatios[boundaryIndex] + ratioDelta,
            minimumRatio,
            pairRatio - minimumRatio);
        var lowerRatio = pairRatio - upperRatio;
        // Changes under 0.0001 return false and leave the cache intact, so repeated equal moves
        // cause no relayout.
        if (System.Math.Abs(PanelRatios[boundaryIndex] - upperRatio) < 0.0001 &&
            System.Math.Abs(PanelRatios[boundaryIndex + 1] - lowerRatio) < 0.0001)
        {
            return false;
        }

        PanelRatios[boundaryIndex] = upperRatio;
        PanelRatios[boundaryIndex + 1] = lowerRatio;
        _hasCalculated = false;
        return true;
    }

    /// <summary>
    /// 重新计算布局（当配置变化时调用）
    /// </summary>
    /// <param name="totalSize">图表总尺寸</param>
    public void RecalculateWithSize(Size totalSize)
    {
        // 强制重算（not first calculate）
        _hasCalculated = false;
        Calculate(totalSize);
    }

    /// <summary>
    /// 根据刻度位置和宽度更新刻度区域宽度
    /// </summary>
    /// <param name="position">刻度位置（左侧或右侧）</param>
    /// <param name="axisWidth">新的宽度值</param>
    public void UpdateAxisWidths(AxisPosition position, double axisWidth)
    {
        double width;
        switch (position)
        {
            // Left and DoubleSide give the left strip the requested width, while Right and Hide
            // give it NoneAxisWidth (12); the right strip mirrors this, so Left with 60 yields 60
            // left and 12 right.
            case AxisPosition.Left:
            case AxisPosition.DoubleSide:
                width = axisWidth;
                break;

            case AxisPosition.Hide:
                width = ChartHelpers.NoneAxisWidth;
                break;

            case AxisPosition.Right:
                width = ChartHelpers.NoneAxisWidth;
                break;

            default:
                width = 0.0;
                break;
        }
        LeftAxisWidth = width;

        switch (position)
        {
            case AxisPosition.Right:
            case AxisPosition.DoubleSide:
                width = axisWidth;
                break;
            case AxisPosition.Hide:
                width = ChartHelpers.NoneAxisWidth;
                break;

            case AxisPosition.Left:
                width = ChartHelpers.NoneAxisWidth;
                break;

            default:
                width = 0.0;
                break;
        }
        // 标记参数变更，强制下次 Calculate 重算
        RightAxisWidth = width;
        _hasCalculated = false;

    }

    /// <summary>
    /// 获取副图数量
    /// </summary>
    public int SubChartCount => System.Math.Max(0, PanelRatios.Count - 1);

    /// <summary>
    /// 计算当前输入参数的指纹（哈希值）
    /// </summary>
    private int ComputeInputsFingerprint()
    {
        var hash = new System.HashCode();
        // Every input Calculate reads, except the size, which is compared separately, goes into
        // the hash.
        hash.Add(LeftAxisWidth);
        hash.Add(RightAxisWidth);
        hash.Add(BottomAxisHeight);
        hash.Add(HeaderHeight);
        hash.Add(SplitterHeight);
        // 列表长度 + 每个元素的值
        hash.Add(PanelRatios.Count);
        for (int i = 0; i < PanelRatios.Count; i++)
        {
            hash.Add(PanelRatios[i]);
        }

        return hash.ToHashCode();
    }

    private double ResolveEffectiveHeaderHeight(double chartHeight)
    {
        // No panels means no headers, and it avoids dividing by zero below.
        if (PanelRatios.Count == 0)
        {
            return 0.0;
        }

        var splitterTotal = System.Math.Max(0, PanelRatios.Count - 1) * SplitterHeight;
        var minimumPlotTotal = PanelRatios.Count * MinimumPanelPlotHeight;
        // Headers give up height first so each panel keeps MinimumPanelPlotHeight: with height 60,
        // two panels and splitter 4, (60 − 4 − 24) / 2 = 16, so a 20 header shrinks to 16, never
        // below 0.
        var adaptiveHeaderHeight = System.Math.Max(
            0.0,
            chartHeight - splitterTotal - minimumPlotTotal) / PanelRatios.Count;
        return System.Math.Min(HeaderHeight, adaptiveHeaderHeight);
    }

    #endregion
}
}
