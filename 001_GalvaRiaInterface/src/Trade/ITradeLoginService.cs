/*
 * Logs in a BrokerAccount, hands out its ITradeCaller and disposes it; Inited reports each result,
 * and LoginSucceed reports the account.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeLoginService
{
    event Action<ResultInfo<BrokerAccount>>? Inited;

    event Action<BrokerAccount>? LoginSucceed;

    Task<ResultInfo> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false);

    void DisposeTrader(BrokerAccount account);

    ITradeCaller GetTradeCaller(BrokerAccount account);
}
