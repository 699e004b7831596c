namespace GalvaRia.Model;

/// <summary>
/// Exchange of a futures or option contract, by its exchange code (the text is sent to the counter as the exchange id). NONE means unknown.
/// </summary>
public enum Exchange_F
{
    NONE,
    SHFE,
    DCE,
    CZCE,
    CFFEX,
    INE,
    GFEX,
    SSE,
    SZSE,
    SSIndex,
    SZIndex,
    HKEX,
    UDFutures,
}
