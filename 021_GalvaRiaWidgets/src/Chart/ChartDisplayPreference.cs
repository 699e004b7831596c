namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 一个股票的显示偏好：可见交易日、K 线缩放、主/副图指标开关状态与指标参数覆盖。
/// 仅保存指标 ID 与用户设定的参数值，不保存指标插件的内部状态。
/// </summary>
public sealed class ChartDisplayPreference
{
    /// <summary>可见交易日数。</summary>
    public int VisibleTrendDayCount { get; set; } = 1;

    /// <summary>K 线缩放级别。</summary>
    public double CandleZoomIndex { get; set; } = ChartHelpers.DefaultZoomIndex;

    /// <summary>K 线首个可见项的倒序索引。</summary>
    public int CandleFirstVisibleInverseIndex { get; set; } = ChartHelpers.DefaultFirstKLineIndex;

    /// <summary>当前活跃的主图指标 ID 列表。</summary>
    public List<string> ActiveMainIndicatorIds { get; set; } = [];

    /// <summary>当前活跃的副图指标 ID 列表。</summary>
    public List<string> ActiveViceIndicatorIds { get; set; } = [];

    /// <summary>
    /// 主图指标显示顺序。
    /// </summary>
    public List<string> MainIndicatorOrderIds { get; set; } = [];

    /// <summary>
    /// 副图（Vice）指标显示顺序。
    /// </summary>
    public List<string> ViceIndicatorOrderIds { get; set; } = [];

    /// <summary>指标参数覆盖：以指标 ID 为键，参数以 JSON 文本持久化。</summary>
    public Dictionary<string, IndicatorParamOverride> IndicatorOverrides { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// 指示已保存指标布局快照是否有效。旧偏好没有这个字段，明确得到 `false`，
    /// 于是保持旧的默认布局推断路径。
    /// </summary>
    public bool HasSavedIndicatorLayout { get; set; }

    /// <summary>
    /// Lists and the overrides dictionary are copied so editing the clone never changes the
    /// original; the override strings are immutable and can be shared.
    /// </summary>
    public ChartDisplayPreference Clone() => new()
    {
        VisibleTrendDayCount = VisibleTrendDayCount,
        CandleZoomIndex = CandleZoomIndex,
        CandleFirstVisibleInverseIndex = CandleFirstVisibleInverseIndex,
        ActiveMainIndicatorIds = ActiveMainIndicatorIds.ToList(),
        ActiveViceIndicatorIds = ActiveViceIndicatorIds.ToList(),
        MainIndicatorOrderIds = MainIndicatorOrderIds.ToList(),
        ViceIndicatorOrderIds = ViceIndicatorOrderIds.ToList(),
        HasSavedIndicatorLayout = HasSavedIndicatorLayout,
        IndicatorOverrides = IndicatorOverrides
            .ToDictionary(kv => kv.Key, kv => new IndicatorParamOverride
            {
                ParamsJson = kv.Value.ParamsJson,
                LineStylesJson = kv.Value.LineStylesJson,
                ExtraYLines = kv.Value.ExtraYLines
            }, StringComparer.Ordinal)
    };
}

/// <summary>单个指标的参数覆盖。</summary>
public sealed class IndicatorParamOverride
{
    /// <summary>覆盖全部周期时使用的统一覆盖键。</summary>
    public const string AllPeriodsKey = "__all__";

    /// <summary>
    /// 指标的参数覆盖 JSON，形如 {"mainParamValues":[20],"viceParamKeyValues":{"key":[12,26,9]}}。
    /// </summary>
    public string ParamsJson { get; set; } = string.Empty;

    /// <summary>
    /// 指标各 Line 的自定义线型 JSON。
    /// </summary>
    public string LineStylesJson { get; set; } = string.Empty;

    /// <summary>
    /// 额外水平线（ExtraYLines）的用户覆盖 JSON（整个数组替换），形如
    /// `[{"enabled":true,"value":70,"label":"70","color":"#FFF7B123"}]`。
    /// 为 null 表示未保存用户覆盖。
    /// </summary>
    public string? ExtraYLines { get; set; }
}
