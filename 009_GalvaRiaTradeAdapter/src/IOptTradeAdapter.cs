/*
 * Declares option-specific trading operations: sending, cancelling and querying exec orders with a
 * change event, querying option trade costs, and sending and listing for-quote requests.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    public interface IOptTradeAdapter
    {
        ResultInfo<string> SendExecOrder(SendExecOrderArg arg);
        ResultInfo CancelExecOrder(CancelExecOrderArg arg);
        ResultInfo<List<ExecOrderInfo>> GetExecOrder();
        event Action<ExecOrderInfo> OnExecOrderChanged;
        ResultInfo<List<OptionTradeCost>> GetOptionTradeCost(GetOptionTradeCostArg arg);
        ResultInfo SendForQuote(SymbolInfo symbol);
        ResultInfo<List<ForQuoteInfo>> GetForQuote();
    }
}
