namespace GalvaRia.Model;

/// <summary>
/// Kind of an error that a trade adapter reports.
/// </summary>
public enum TradeErrorType
{
    Error,
    IsConnected,
    TokenExpired,
    TradeRisk,
    ForQuoteInsert,
}
