namespace GalvaRia.Model;

/// <summary>
/// Slide price type of a condition order. INVALID means none is set.
/// </summary>
public enum SlidePriceType
{
    INVALID = -1,
    CounterPartyPrice,
    LastPrice,
    Normal,
}
