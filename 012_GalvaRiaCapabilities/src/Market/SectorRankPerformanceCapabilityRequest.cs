/*
 * Carries the options for ranking futures-industry sectors by same-day change across main
 * contracts. Taxonomy, universe and period default to the fixed values their descriptions name,
 * and weighting and direction default to equal and both.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Market;

public sealed class SectorRankPerformanceCapabilityRequest {
  [Description("固定为 futuresIndustry，按期货行业分类聚合主力合约")]
  public string Taxonomy { get; set; } = "futuresIndustry";

  [Description("固定为 main，每个期货品种只使用当前主力合约")]
  public string Universe { get; set; } = "main";

  [Description("固定为 1d，表示当日实时涨跌幅横截面")]
  public string Period { get; set; } = "1d";

  [Description("equal/volume/openInterest，默认 equal")]
  public string Weighting { get; set; } = "equal";

  [Description("both/desc/asc，默认 both；both 同时返回上涨与下跌板块")]
  public string Direction { get; set; } = "both";

  [System.ComponentModel.DataAnnotations.Range(1, 10_000)]
  [DefaultValue(1)]
  [Description("板块表现排行页码，从 1 开始；both 时上涨榜和下跌榜共用，默认 1")]
  public int Page { get; set; } = 1;

  /// <summary>
  /// With Direction set to both, the rising and falling sides each return their own page, so the
  /// default of 5 gives up to 10 sectors in total.
  /// </summary>
  [System.ComponentModel.DataAnnotations.Range(1, 20)]
  [DefaultValue(5)]
  [Description("板块表现排行单页条数，默认 5，最大 20；both 时每侧各返回一页")]
  public int PageSize { get; set; } = 5;

  [System.ComponentModel.DataAnnotations.Range(1, 100)]
  [Description("每个行业最多纳入的主力合约数，默认 50，最大 100")]
  public int MaxContractsPerSector { get; set; } = 50;
}
