using System;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>
/// Resolves the offset flag of a condition-order leg: opening legs keep open;
/// closing legs follow the stop-order position rules, preferring close-today
/// on DCE/INE for real (non-simulation) accounts when the instrument calls for it.
/// </summary>
internal static class ConditionOrderOffsetResolver
{
    public static string ResolveFlag(
        BrokerAccount account, string symbol, string exchangeId, Offset offset)
    {
        // Opening legs skip the exchange lookup and always map to flag "0".
        if (offset == Offset.Open)
            return ConditionProtocolMapper.ToOffsetFlag(offset);

        // An exchange id that doesn't parse (case-insensitive) falls back to CFFEX.
        var exchange = Enum.TryParse<Exchange_F>(exchangeId, true, out var parsedExchange)
            ? parsedExchange
            : Exchange_F.CFFEX;
        var closeToday = false;
        if (!CompanyCollection.IsMoNi(account))
        {
            // Code_F may settle on a different exchange for the symbol. That exchange then drives
            // both the close-today check and ResolveOffset.
            var resolvedCode = new Code_F(symbol, exchange);
            exchange = resolvedCode.Exchange;
            closeToday = exchange is Exchange_F.DCE or Exchange_F.INE
                && TradeHelper.ShouldPreferCloseToday(resolvedCode);
        }
        var resolvedOffset = GalvaRia.Interface.Trade.StopOrderPositionRules.ResolveOffset(
            exchange,
            CompanyCollection.IsMoNi(account),
            closeToday);
        return ConditionProtocolMapper.ToOffsetFlag(resolvedOffset);
    }
}
