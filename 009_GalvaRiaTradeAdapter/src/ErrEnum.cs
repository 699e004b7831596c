namespace GalvaRia.TradeAdapter
{
    /// <summary>
    /// Error numbers the adapters return in ResultInfo.ErrorNo. The trade caller treats 1 as
    /// "query returned disconnected" (TradeCaller.CheckResult), the code SimTradeAdapter2 also uses.
    /// </summary>
    public enum ErrEnum
    {
        AccountDisConnect = 1,
    }
}
