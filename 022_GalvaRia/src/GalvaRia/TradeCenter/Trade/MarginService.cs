/*
 * Estimates margin and commission for a broker account. It looks up the account's trading caller
 * in the shared TradeCallerManager and hands the work to TradeCallerExtension. Symbol and exchange
 * are wrapped into a Code_F before each lookup. When no caller is found, the margin calls return
 * an empty MarginInfo and the commission calls return 0 instead of throwing. The option money type
 * check needs no account at all.
 */
using System;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.Trade
{
    /// <summary>
    /// 保证金与手续费估算的默认实现。内部仅做账户到 TradeCaller、Code_F 的类型适配，
    /// 真实的保证金/手续费习惯以期货公司为准。
    /// </summary>
    public class MarginService : IMarginService
    {
        /// <summary>
        /// Returns null both for a null account and when the manager's entry is not a TradeCaller,
        /// because the 'as' cast yields null instead of throwing; every public method treats null
        /// as "no estimate".
        /// </summary>
        private static TradeCaller ResolveCaller(BrokerAccount account)
        {
            if (account == null) return null;
            return TradeCallerManager.Instance.Get(account) as TradeCaller;
        }

        /// <inheritdoc/>
        public async Task<MarginInfo> GetMarginAsync(BrokerAccount account, string symbol,
            Exchange_F exchange, double price, int volume = 1, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            TradeCaller caller = ResolveCaller(account);
            if (caller == null) return new MarginInfo();

            Code_F code = new Code_F(symbol, exchange);
            return await TradeCallerExtension.GetMargin(caller, code, price, volume, hedgeFlag).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<double> GetMarginForSideAsync(BrokerAccount account, string symbol,
            Exchange_F exchange, double price, int volume, OrderSide side)
        {
            // The hedge flag is not passed, so the default Speculation flag is used and hedge
            // margin cannot be requested through this path.
            MarginInfo info = await GetMarginAsync(account, symbol, exchange, price, volume).ConfigureAwait(false);
            // Buy maps to MarginLong; every other OrderSide value maps to MarginShort.
            return side == OrderSide.Buy ? info.MarginLong : info.MarginShort;
        }

        /// <inheritdoc/>
        public async Task<double> GetCommissionAsync(BrokerAccount account, OrderInfo order)
        {
            TradeCaller caller = ResolveCaller(account);
            if (caller == null) return 0;

            return await TradeCallerExtension.GetCommision(caller, order).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<double> GetCommissionAsync(BrokerAccount account, TransactionInfo transaction, bool? isCloseToday)
        {
            TradeCaller caller = ResolveCaller(account);
            if (caller == null) return 0;

            return await TradeCallerExtension.GetCommision(caller, transaction, isCloseToday).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public OptionMoneyType GetOptionMoneyType(string symbol, Exchange_F exchange, double price)
        {
            Code_F code = new Code_F(symbol, exchange);
            return TradeCallerExtension.GetOptionMoneyType(code, price);
        }
    }
}
