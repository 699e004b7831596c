/*
 * Carries page controls and a price-to-book sort direction for a valuation ranking. The
 * description defines asc as low to high and desc as high to low, and the default is asc.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Market;

public sealed class SectorRankValuationCapabilityRequest {
  [System.ComponentModel.DataAnnotations.Range(1, 10_000)]
  [DefaultValue(1)]
  [Description("估值排行页码，从 1 开始，默认 1")]
  public int Page { get; set; } = 1;

  [System.ComponentModel.DataAnnotations.Range(1, 50)]
  [DefaultValue(10)]
  [Description("估值排行单页条数，默认 10，最大 50")]
  public int PageSize { get; set; } = 10;

  [DefaultValue("asc")]
  [Description("市净率排序方向：asc=低到高，desc=高到低；默认 asc")]
  public string SortOrder { get; set; } = "asc";
}
