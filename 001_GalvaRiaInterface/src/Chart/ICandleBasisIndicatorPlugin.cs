/*
 * Indicator plugin interface that is fed a read-only list of candle basis points.
 */
namespace GalvaRia.Interface.Chart;

public interface ICandleBasisIndicatorPlugin : ISpecialIndicatorPlugin
{
    void FeedBasisData(IReadOnlyList<CandleBasisPoint> points);
}
