namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// Quote periods by the key <see cref="GalvaRia.Model.Period.Key"/> gives them (seconds S*, minutes
/// M*, then DAY to YEAR). Settings store periods as these names, e.g. nameof(QuoteCycleType.M5).
/// </summary>
internal enum QuoteCycleType
{
    S5,
    S10,
    S15,
    S30,
    M1,
    M3,
    M5,
    M10,
    M15,
    M30,
    M60,
    DAY,
    WEEK,
    MONTH,
    SEAS,
    YEAR
}
