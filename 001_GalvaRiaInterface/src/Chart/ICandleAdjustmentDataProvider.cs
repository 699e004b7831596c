/*
 * Interface that exposes the current candle right status.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

public interface ICandleAdjustmentDataProvider
{
    RightStatus CurrentRightStatus { get; }
}
