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
