/*
 * Carries scan thresholds, bar window and universe settings, each with a default and a validation
 * range. The capability clamps Count and MaxContracts to the same ranges. A null
 * MinVolumeMultiplier turns off the check for a missing volume multiplier. A non-null value
 * instead counts candidates lacking that metric as unavailable.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketScanCapabilityRequest
{
    [JsonRequired]
    [Range(0, 10)]
    public double? MinVolumeMultiplier { get; set; } = 2.0;

    [JsonRequired]
    [Range(0, 100)]
    public double MinChangePercent { get; set; } = 5.0;

    [JsonRequired]
    [Range(0, 100)]
    public double MinAmplitudePercent { get; set; } = 4.0;

    [JsonRequired]
    [Range(0, 100)]
    public double MinVolatility { get; set; } = 0;

    [JsonRequired]
    [Range(2, 250)]
    public int Count { get; set; } = 30;

    [JsonRequired]
    [StringLength(64, MinimumLength = 1)]
    public string Universe { get; set; } = "hot";

    [JsonRequired]
    [StringLength(32, MinimumLength = 1)]
    public string Period { get; set; } = "M5";

    [JsonRequired]
    [Range(1, 200)]
    public int MaxContracts { get; set; } = 50;
}
