/*
 * Holds the parameters of a history-bar request as settable properties, each with a Description,
 * and some with defaults and validation attributes from System.ComponentModel.DataAnnotations.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetHistoryBarsCapabilityRequest
{
    [Description("品种名或合约代码关键词；外部 AI 调用必须显式提供目标，内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }

    [Description("K 线周期，默认 1d")]
    public string Period { get; set; } = "1d";

    [Description("起始日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
    public string? StartDate { get; set; }

    [Description("结束日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
    public string? EndDate { get; set; }

    /// <summary>
    /// DefaultValue restates the initializer's 100, and Range(1, 500) rejects values outside that
    /// span when data-annotation validation runs.
    /// </summary>
    [DefaultValue(100)]
    [Range(1, 500)]
    [Description("完整查询窗口根数，默认 100，最大 500；设置 ordinals 时仍按此大小取数，但只返回指定序号")]
    public int Count { get; set; } = 100;

    /// <summary>
    /// MaxLength(16) limits the array to 16 entries when validated, and a null array passes that
    /// check.
    /// </summary>
    [MaxLength(16)]
    [CollectionItemRange(1, int.MaxValue)]
    [Description("可选的 1-based K 线序号，按时间升序解释，例如第 250 根传 [250]；最多 16 个。设置后 count 仍表示完整窗口大小，bars 只返回指定序号并携带 ordinal")]
    public int[]? Ordinals { get; set; }

    [Description("逗号分隔字段，如 open,high,low,close,volume,amount,position")]
    public string? Fields { get; set; }
}
