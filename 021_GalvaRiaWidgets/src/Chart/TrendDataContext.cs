using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图表数据上下文（ITrendDataProvider 实现）
/// </summary>
/// <remarks>
/// 包装 TrendDataSource，
/// 实现 ITrendDataProvider 接口供复合控件通过 DataContext 访问。
/// </remarks>
public class TrendDataContext : ITrendDataProvider
{
    /// <summary>
    /// Every data property reads through this source, so values reflect its current state rather
    /// than a snapshot taken at construction.
    /// </summary>
    private readonly TrendDataSource _dataSource;

    public TrendDataContext(TrendDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    #region IChartDataProvider 接口实现

    /// <summary>
    /// 分时数据列表
    /// </summary>
    public IReadOnlyList<TrendItem> TrendItems => _dataSource.Items;

    /// <summary>
    /// 当前证券信息
    /// </summary>
    public Security? CurrentSecurity => _dataSource.Security;

    /// <summary>
    /// 当前周期信息
    /// </summary>
    public Period? CurrentPeriod => _dataSource.Period;

    /// <summary>
    /// 当前数据项数量
    /// </summary>
    public int ItemCount => _dataSource.Count;

    /// <summary>
    /// 前收盘价（用于计算涨跌幅）
    /// </summary>
    public double PreClose => _dataSource.PreClose;

    #endregion

    #region 十字星交互数据

    /// <summary>
    /// 当前悬停的索引位置
    /// </summary>
    public int? HoveredIndex { get; set; }

    /// <summary>
    /// 当前悬停的时间戳（用于多日分时快速查找）
    /// </summary>
    public DateTime? HoveredTime { get; set; }

    /// <summary>
    /// 多日分时模式下悬停点所属的交易日条目
    /// </summary>
    public TrendItem? MultiDayHoveredItem { get; set; }

    /// <summary>
    /// 当前悬停的数据项（优先使用多日条目，其次按时间戳查找，最后按索引）
    /// </summary>
    public TrendItem? HoveredTrendItem => MultiDayHoveredItem ?? ResolveSingleDayHoveredItem();

    /// <summary>
    /// 多日分时数据字典
    /// </summary>
    public IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>>? MultipleTrendDays => _dataSource.MultipleTrendDays;

    /// <summary>
    /// 多日分时各交易日昨收价
    /// </summary>
    public IReadOnlyDictionary<DateTime, double>? MultipleTrendPreCloses => _dataSource.MultipleTrendPreCloses;

    /// <summary>
    /// 获取多日合并后的分时数据
    /// </summary>
    public IReadOnlyList<TrendItem>? GetCombinedMultiDayItems()
    {
        // Combining is done by the data source; null is passed through unchanged.
        return _dataSource.GetCombinedMultiDayItems();
    }

    /// <summary>
    /// 根据索引获取数据项
    /// </summary>
    public TrendItem? GetTrendItemAtIndex(int index)
    {
        // Index checking is left to the data source indexer.
        return _dataSource[index];
    }

    /// <summary>
    /// 根据 HoveredTime 在当前分时数据中查找匹配的 TrendItem（单日/统一模式）
    /// </summary>
    private TrendItem? ResolveSingleDayHoveredItem()
    {
        if (HoveredTime.HasValue)
        {
            // Comparison is at minute precision, so a hover time carrying seconds still matches
            // the bar for that minute; the first item in list order that matches wins.
            var targetTrimmed = TrimToMinute(HoveredTime!.Value);
            foreach (var item in _dataSource.Items)
            {
                if (TrimToMinute(item.Time) == targetTrimmed)
                    return item;
            }
        }

        // Falls back to the index only when no time is set or no item shares its minute; the
        // indexer result is returned as is, so its handling of an out-of-range index decides what
        // comes back.
        return HoveredIndex.HasValue ? _dataSource[HoveredIndex.Value] : null;
    }

    private static DateTime TrimToMinute(DateTime time)
    {
        // Keeps Kind so the trimmed value compares equal to item times of the same Kind; seconds
        // and sub-second ticks are dropped, e.g. 09:31:45.500 becomes 09:31:00.
        return new DateTime(time.Year, time.Month, time.Day,
            time.Hour, time.Minute, 0, time.Kind);
    }

    #endregion
}
