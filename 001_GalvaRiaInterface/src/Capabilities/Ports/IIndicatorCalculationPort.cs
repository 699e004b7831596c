/*
 * Computes a named indicator from close, high and low price lists, with parameters passed as one
 * string. It returns either a single snapshot or a series.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IIndicatorCalculationPort
{
    IndicatorCalculationSnapshot Calculate(
        string indicator,
        IReadOnlyList<double> closes,
        IReadOnlyList<double> highs,
        IReadOnlyList<double> lows,
        string parameters);

    /// <summary>
    /// The series form takes nullable prices plus a validMask list of flags, while the snapshot
    /// form takes non-null doubles.
    /// </summary>
    IndicatorSeriesSnapshot CalculateSeries(
        string indicator,
        IReadOnlyList<double?> closes,
        IReadOnlyList<double?> highs,
        IReadOnlyList<double?> lows,
        string parameters,
        IReadOnlyList<bool> validMask);
}
