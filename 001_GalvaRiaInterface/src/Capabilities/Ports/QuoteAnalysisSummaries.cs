/*
 * Positional records that carry quote analysis results: big-order totals with direction buckets,
 * buy and sell price-volume totals with per-price rows, and turnover buckets. They hold no logic,
 * and each value is set once through the constructor.
 */
namespace GalvaRia.Interface.Capabilities.Ports {
  public sealed record QuoteBigOrderSummary(
    double Threshold,
    int TotalCount,
    double TotalVolume,
    int BigCount,
    double BigVolume,
    double BigOrderPercent,
    double BigOrderVolumePercent);

  public sealed record QuoteBigOrderBucket(
    string Direction,
    bool IsBig,
    int Count,
    double Volume,
    double Percent);

  /// <summary>
  /// Only the two average prices are nullable, so a side can lack an average while its volume and
  /// percent stay plain numbers.
  /// </summary>
  public sealed record QuotePriceVolumeDistributionSummary(
    double TotalVolume,
    double BuyVolume,
    double SellVolume,
    double? BuyAveragePrice,
    double? SellAveragePrice,
    double BuyPercent,
    double SellPercent);

  public sealed record QuotePriceVolumeDistributionDetail(
    double Price,
    double BuyVolume,
    double SellVolume,
    double TransactionVolume,
    double TransactionCount,
    double BuyTimes,
    double SellTimes);

  public sealed record QuoteTurnoverBucket(
    string Name,
    double Volume,
    double Percent,
    double AccentVolume);
}
