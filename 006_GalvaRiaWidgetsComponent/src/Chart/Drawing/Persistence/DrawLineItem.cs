using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// One saved chart drawing. Most settings are kept as strings in the transport form, with defaults
/// that give a new, unlocked, solid, one-pixel trend line in the current period.
/// </summary>
public class DrawLineItem
{/// <summary>
 /// Id，-1 表示新增。
 /// </summary>
    public string Id { get; set; } = "-1";

    /// <summary>
    /// JSON 编码后的画线类型。
    /// 页面层不再通过该字段反向解析枚举，仅继续作为协议透传。
    /// </summary>
    public string LineType { get; set; } = ((int)DrawingToolType.StraightLine).ToString();

    /// <summary>
    /// Excluded from JSON, so this node is never written by or read from System.Text.Json and only
    /// lives for the object's lifetime.
    /// </summary>
    [JsonIgnore]
    public XElement? LegacyNode { get; set; }

    /// <summary>
    /// 画线名称，例如 线段、水平线、矩形。
    /// </summary>
    public string LineName { get; set; } = string.Empty;

    /// <summary>
    /// 跨周期标记，"1" 代表跨周期，"0" 代表同周期。
    /// </summary>
    public string IsCrossPeriod { get; set; } = "0";

    /// <summary>
    /// KLineType，来源周期。
    /// </summary>
    public string SourcePeriodID { get; set; } = string.Empty;

    /// <summary>
    /// 当前绘制与展示归属周期。
    /// </summary>
    public string PeriodID { get; set; } = string.Empty;

    /// <summary>
    /// 线宽。
    /// </summary>
    public string Width { get; set; } = "1";

    /// <summary>
    /// 线条颜色，保存为字符串，例如 #FF00FF。
    /// </summary>
    public string LineColor { get; set; } = "#FFFFFF00";

    /// <summary>
    /// 线条透明度，取值类型为 double，字符串仅作为传输形态。
    /// </summary>
    public string LineOpacity { get; set; } = "1";

    /// <summary>
    /// 虚线样式，"0" 表示实线，"1" 表示虚线。
    /// </summary>
    public string DWStyle { get; set; } = "0";

    /// <summary>
    /// 背景显示，"1" 表示显示，"0" 表示不显示。
    /// </summary>
    public string BKShow { get; set; } = "0";

    /// <summary>
    /// 背景颜色。
    /// </summary>
    public string BKColor { get; set; } = "#FFFFFF00";

    /// <summary>
    /// 背景透明度，取值类型为 double，例如 0.2。
    /// </summary>
    public string BKOpacity { get; set; } = "0.2";

    /// <summary>
    /// 位置。
    /// </summary>
    public string Show { get; set; } = "1";

    /// <summary>
    /// 是否延长显示，"1" 表示延长，"0" 表示不延长。
    /// </summary>
    public string ExtLine { get; set; } = "0";

    /// <summary>
    /// 箭头类型，例如 ArrowA/ArrowB/ArrowC。
    /// </summary>
    public string ArrowType { get; set; } = string.Empty;

    /// <summary>
    /// 关键点。两端点工具主要消费 KeyPoints/BasePoint，不消费旧 Level 节点。
    /// </summary>
    public List<PointData> KeyPoints { get; set; } = [];

    /// <summary>
    /// 自定义配置，保存斐波那契等工具额外写入的属性。
    /// </summary>
    public List<DrawLineCustomConfig> CustomConfigs { get; set; } = [];

    /// <summary>
    /// 通用扩展属性。
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> ExtraAttributes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// No default, so a new item is unlocked until set.
    /// </summary>
    public bool IsLocked
    {
        get;
        set;
    }
    /// <summary>
    /// The default value is whichever enum member is zero, independent of the LineType default
    /// above. The two fields are not kept in step by this class.
    /// </summary>
    public DrawingToolType ToolType { get; set; }

    /// <summary>
    /// 纯三点波浪主导点。三浪使用 P0，五浪使用 P0，八浪使用 P0/P1。
    /// </summary>
    public PointData? BasePoint
    {
        // Null when the tool does not use a base point.
        get; set;
    }
}
