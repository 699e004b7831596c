namespace GalvaRia.Model;

/// <summary>
/// Moneyness of an option.
/// </summary>
public enum OptionMoneyType
{
    Unknown,
    In,
    Flat,
    Out,
}
