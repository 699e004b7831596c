namespace GalvaRia.Model;

/// <summary>
/// Slide price type of a condition order on the condition-order gateway. None (-1) means none is set.
/// </summary>
public enum ConditionSlidePriceType
{
    None = -1,
    Direct,
    Slippage,
}
