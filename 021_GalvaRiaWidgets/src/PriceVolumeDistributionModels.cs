using GalvaRia.Model;

namespace GalvaRia.Widgets;

internal sealed record PriceVolumeRow(
    double Price,
    double BuyVolume,
    double SellVolume,
    double TransactionVolume,
    double TransactionCount,
    double BuyTimes,
    double SellTimes)
{
    /// <summary>
    /// Equals TransactionVolume unless clamping changed one side, for example when out_volume was
    /// larger than the traded volume.
    /// </summary>
    public double TotalDirectionalVolume => BuyVolume + SellVolume;
}

internal sealed record PriceVolumeSummary(
    string LatestPriceText,
    string LatestVolumeText,
    string LatestVolumeRatioText,
    string BuyText,
    string SellText,
    string LatestPriceBrushKey);

/// <summary>
/// What the price-volume controls draw: the rows sorted by price, the latest and reference prices
/// (NaN while unknown), the volume totals and the summary texts.
/// </summary>
internal sealed record PriceVolumeDistributionSnapshot(
    Security Security,
    IReadOnlyList<PriceVolumeRow> Rows,
    double LatestPrice,
    double ReferencePrice,
    double TotalVolume,
    double MaxVolume,
    PriceVolumeSummary Summary)
{
    /// <summary>
    /// No rows, unknown prices and placeholder texts.
    /// </summary>
    public static PriceVolumeDistributionSnapshot Empty(Security security) =>
        new(security, [], double.NaN, double.NaN, 0, 0,
            new PriceVolumeSummary("--", "--", "--", "--", "--", "Brush.TextTertiary"));
}
