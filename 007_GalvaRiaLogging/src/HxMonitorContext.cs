/*
 * Two enums each name four steps, one set for trade login and one for quote login, valued 0 to 3
 * in declaration order.
 */
using GalvaRia.Util;
using Serilog;

namespace GalvaRia.Logging
{
    public enum TradeLoginStep
    {
        DoLogin,
        CounterInited,
        ContractInited,
        MainWindowShown
    }

    public enum QuoteLoginStep
    {
        DoLogin,
        AuthEnd,
        ServerConnected,
        MainWindowShown
    }
}
