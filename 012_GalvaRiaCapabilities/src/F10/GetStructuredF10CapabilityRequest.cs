namespace GalvaRia.Capabilities.F10;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Capability 输入模型：统一证券 F10 读取，支持 current workspace 默认消解和栏目投影。
/// </summary>
public sealed class GetStructuredF10CapabilityRequest
{
    /// <summary>证券关键词；字段类型是 string?，对应 JSON Schema 的 "keyword"。</summary>
    [Description("外部 AI 调用必须提供股票、基金或期货品种/合约关键词；内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    /// <summary>证券代码；字段类型是 string?，对应 JSON Schema 的 "code"。</summary>
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    /// <summary>市场代码；字段类型是 string?，对应 JSON Schema 的 "market"。</summary>
    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }

    /// <summary>F10 栏目；字段类型是 string?，对应 JSON Schema 的 "section"。</summary>
    [Description("F10 栏目，可选；股票支持 summary/company/holder/operate/equity/capital/worth/news/concept/position/finance/bonus/event/field，以及结构化 finance-periods/business-segments/valuation-comparables/capital-actions；position 返回多期机构持仓汇总；基金/ETF 支持 summary/company/scale/historynet/industry（概况、披露期份额与资产规模、历史净值、分期行业配置）；期货支持 summary/contract/contract-index/variety/tabs，产业序列使用 futures_list_fundamental_datasets 与 futures_get_fundamental_series")]
    public string? Section { get; set; }

    /// <summary>
    /// 一次读取多个明确栏目；与 section 互斥。
    /// 最多 6 个稳定 section id。
    /// </summary>
    [MaxLength(6)]
    [Description("一次读取多个明确 F10 栏目，最多 6 个；与 section 互斥。股票标准研究优先传 summary/company/finance-periods/business-segments/holder/valuation-comparables/capital-actions")]
    public string[]? Sections { get; set; }

    /// <summary>栏目返回条数上限，默认 30；字段类型是 int，对应 JSON Schema 的 "maxItems"。</summary>
    [DefaultValue(30)]
    [Range(1, 100)]
    [Description("每个栏目最多返回的结构化字段数，默认 30，最大 100")]
    public int MaxItems { get; set; } = 30;

}
