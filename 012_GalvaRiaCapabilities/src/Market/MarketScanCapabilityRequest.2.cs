/*
 * Holds the criteria for scanning a universe. Every threshold is nullable so that it can be left
 * unset, while Universe, Period, Count and MaxContracts carry defaults in the same way as the
 * ranking requests.
 */
using System.ComponentModel.DataAnnotations;
using GalvaRia.Capabilities.Runtime;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketScanCapabilityRequest
{
    public double? MinChangePercent { get; set; }

    public double? MaxChangePercent { get; set; }

    public double? MinAmplitudePercent { get; set; }

    public double? MinVolatilityPercent { get; set; }

    public double? MinVolumeMultiplier { get; set; }

    public int? AboveMa { get; set; }

    public int? BelowMa { get; set; }

    public string Universe { get; set; } = "main";

    public string Period { get; set; } = "1d";

    public int Count { get; set; } = 20;

    public int MaxContracts { get; set; } = 80;
}
