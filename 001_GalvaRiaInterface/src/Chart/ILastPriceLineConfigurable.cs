/*
 * Interface that applies last-price-line settings.
 */
namespace GalvaRia.Interface.Chart;

public interface ILastPriceLineConfigurable
{
    void ApplyLastPriceLineSettings(ILastPriceLineSettings settings);
}
