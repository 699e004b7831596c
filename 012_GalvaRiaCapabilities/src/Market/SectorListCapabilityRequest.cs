/*
 * Carries the filters and page controls for browsing the sector catalog. A null Taxonomy or
 * Keyword leaves that filter unset.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Market;

public sealed class SectorListCapabilityRequest {
  [Description("分类体系，留空表示全部。可选值：futuresIndustry=期货行业分类（黑色/有色/农产品等，成分是期货合约）；stockIndustry=股票行业指数板块；stockConcept=股票概念指数板块；stockRegion=股票地域指数板块。")]
  public string? Taxonomy { get; set; }

  public string? Keyword { get; set; }

  [System.ComponentModel.DataAnnotations.Range(1, 10_000)]
  [DefaultValue(1)]
  [Description("分类目录页码，从 1 开始，默认 1")]
  public int Page { get; set; } = 1;

  /// <summary>
  /// PageSize defaults to its maximum of 60, so omitting it asks for the largest page allowed.
  /// </summary>
  [System.ComponentModel.DataAnnotations.Range(1, 60)]
  [DefaultValue(60)]
  [Description("分类目录单页条数，默认 60，最大 60")]
  public int PageSize { get; set; } = 60;
}
