/*
 * Estimates margin and commission for an account by resolving its TradeCaller from the shared
 * TradeCallerManager and passing the work to the TradeCallerExtension helpers. Each account-based
 * method resolves the caller first. When the account is null or the caller is not a TradeCaller,
 * margin returns the default MarginInfo and commissions return 0. The option money type needs only
 * the symbol, exchange and price.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.Trade;

/// <summary>
/// 基于账户 <see cref="TradeCallerExtension.GetMargin"/> 与手续费回调的估算服务（实现 <see cref="IMarginService"/>）。
/// </summary>
public class MarginService : IMarginService
{
    /// <summary>
    /// The "as" cast yields null when the manager's entry is not a TradeCaller, which the callers
    /// treat the same as a null account.
    /// </summary>
    private static TradeCaller? GetCaller(BrokerAccount account)
    {
        if (account == null)
        {
            return null;
        }

        return TradeCallerManager.Instance.Get(account) as TradeCaller;
    }

    public async Task<MarginInfo> GetMarginAsync(BrokerAccount account, string symbol, Exchange_F exchange, double price, int volume = 1,
        HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        TradeCaller? caller = GetCaller(account);
        if (caller == null)
        {
            // No margin call is made here, so the caller gets the default MarginInfo rather than
            // an exception.
            return default;
        }

        Code_F code = new(symbol, exchange);
        return await TradeCallerExtension.GetMargin(caller, code, price, volume, hedgeFlag).ConfigureAwait(false);
    }
    public async Task<double> GetMarginForSideAsync(BrokerAccount account, string symbol, Exchange_F exchange, double price, int volume, OrderSide side)
    {
        // The hedge flag is not passed through, so this always uses the Speculation default.
        MarginInfo margin = await GetMarginAsync(account, symbol, exchange, price, volume).ConfigureAwait(false);
        // Buy selects MarginLong and every other side selects MarginShort. For example, Sell with
        // MarginLong 1200 and MarginShort 1500 returns 1500.
        return side == OrderSide.Buy ? margin.MarginLong : margin.MarginShort;
    }
    public async Task<double> GetCommissionAsync(BrokerAccount account, OrderInfo order)
    {
        TradeCaller? caller = GetCaller(account);
        if (caller == null)
        {
            return 0;
        }

        return await TradeCallerExtension.GetCommision(caller, order).ConfigureAwait(false);
    }
    public async Task<double> GetCommissionAsync(BrokerAccount account, TransactionInfo transaction, bool? isCloseToday)
    {
        TradeCaller? caller = GetCaller(account);
        if (caller == null)
        {
            return 0;
        }

        return await TradeCallerExtension.GetCommision(caller, transaction, isCloseToday).ConfigureAwait(false);
    }

    public OptionMoneyType GetOptionMoneyType(string symbol, Exchange_F exchange, double price)
    {
        return new Code_F(symbol, exchange).GetOptionMoneyType(price);
    }
}
