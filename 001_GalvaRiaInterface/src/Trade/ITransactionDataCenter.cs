/*
 * Register is asynchronous but UnRegister is not. Request takes an account and a source string,
 * with init false by default, and Get reads for one account or several.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITransactionDataCenter
{
    event Action<BrokerAccount, TransactionInfo>? TransactionDataChanged;

    Task Register(ITradeCaller trader);

    void UnRegister(ITradeCaller trader);

    Task Request(BrokerAccount account, string source, bool init = false);

    List<TransactionInfo> Get(List<BrokerAccount> accounts);

    List<TransactionInfo> Get(BrokerAccount account);
}
