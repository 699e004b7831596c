/*
 * Interface that exposes visibility and style values for the last-price line.
 */
namespace GalvaRia.Interface.Chart;

public interface ILastPriceLineSettings
{
    bool ShowLastPriceLine { get; }
    string LastPriceLineColorKey { get; }
    double LastPriceLineWidth { get; }
    DrawingDashStyle LastPriceLineDashStyle { get; }
    double LastPriceLineOpacity { get; }
}
