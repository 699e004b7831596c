/*
 * Carries the inputs for paging through one named sector's constituents: an optional taxonomy
 * filter, a required sector name, and bounded page controls.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Market;

public sealed class SectorGetConstituentsCapabilityRequest {
  [Description("分类体系，留空表示全部。可选值：futuresIndustry=期货行业分类（黑色/有色/农产品等，成分是期货合约）；stockIndustry=股票行业指数板块；stockConcept=股票概念指数板块；stockRegion=股票地域指数板块。")]
  public string? Taxonomy { get; set; }

  [System.ComponentModel.DataAnnotations.Required]
  [Description("板块或行业名称，先用 sector_list 确认可用名称")]
  public string SectorName { get; set; } = string.Empty;

  /// <summary>
  /// Page is 1-based. The initializer and DefaultValue both give 1, and Range rejects any value
  /// above 10,000.
  /// </summary>
  [System.ComponentModel.DataAnnotations.Range(1, 10_000)]
  [DefaultValue(1)]
  [Description("成分目录页码，从 1 开始，默认 1")]
  public int Page { get; set; } = 1;

  [System.ComponentModel.DataAnnotations.Range(1, 100)]
  [DefaultValue(100)]
  [Description("成分目录单页条数，默认 100，最大 100")]
  public int PageSize { get; set; } = 100;
}
