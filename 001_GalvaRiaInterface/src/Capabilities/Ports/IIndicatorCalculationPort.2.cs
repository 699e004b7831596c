/*
 * Computes a named indicator synchronously from close, high and low series plus a parameter
 * string, and returns a snapshot.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IIndicatorCalculationPort
{
    IndicatorCalculationSnapshot Calculate(string indicator,
        IReadOnlyList<double> closes,
        IReadOnlyList<double> highs,
        IReadOnlyList<double> lows,
        string parameters);
}
