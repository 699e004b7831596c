namespace GalvaRia.Model;

/// <summary>
/// Kind of a message that a trade adapter pushes.
/// </summary>
public enum TradeMsgType
{
    InstrumentStatus,
    Trade,
}
