/*
 * Adapts IndicatorCalculationService to the IIndicatorCalculationPort interface, passing the price
 * lists and the parameter string straight through. Calculate copies the service result's
 * indicator, parameters, summary and values into a new snapshot. CalculateSeries returns the
 * service result as is and takes nullable prices plus a validity flag for each position.
 */
using System.Collections.Generic;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Business.AI.Capabilities.Ports;

public sealed class IndicatorCalculationPort : IIndicatorCalculationPort
{
    private readonly IndicatorCalculationService _indicatorCalculationService;

    public IndicatorCalculationPort(IndicatorCalculationService indicatorCalculationService)
    {
        _indicatorCalculationService = indicatorCalculationService;
    }

    public IndicatorCalculationSnapshot Calculate(string indicator, IReadOnlyList<double> closes, IReadOnlyList<double> highs, IReadOnlyList<double> lows, string? parameters)
    {
        var result = _indicatorCalculationService.Calculate(indicator, closes, highs, lows, parameters);
        return new IndicatorCalculationSnapshot(result.Indicator, result.Parameters, result.Summary, result.Values);
    }

    public IndicatorSeriesSnapshot CalculateSeries(string indicator, IReadOnlyList<double?> closes, IReadOnlyList<double?> highs, IReadOnlyList<double?> lows, string parameters, IReadOnlyList<bool> validMask)
        => _indicatorCalculationService.CalculateSeries(indicator, closes, highs, lows, parameters, validMask);
}
