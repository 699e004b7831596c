/*
 * Interface for commodity spot data shown with candles. GetPeriodType turns a Period into an int
 * code, which is the key used by EnsureDataAsync and GetSpotPrices. The selected spot id is read
 * and updated per security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

public interface ICandleCommodityIndicatorDataProvider
{
    int GetPeriodType(Period period);

    Task EnsureDataAsync(Security security, int periodType, CancellationToken cancellationToken = default);

    IReadOnlyList<CandleCommoditySpotItem> GetSpotIndexList(Security security);

    string GetSelectedSpotId(Security security);

    void UpdateSelectedSpotId(Security security, string spotId);

    string GetDisplayUnit(Security security, string spotId);

    IReadOnlyDictionary<DateTime, double> GetSpotPrices(Security security, int periodType);
}
