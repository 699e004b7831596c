namespace GalvaRia.Interface.Trade;

/// <summary>
/// Which of the two-key trade buttons was pressed.
/// </summary>
public enum TradeButtonType
{
    Buy,
    Sell,
}
