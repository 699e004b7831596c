/*
 * Binds a BrokerAccount to a group ID; Changed carries a string, and GetEffectiveAccountKey
 * returns a key string.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.TradeLines;

public interface ITradeLineAccountScope
{
    event Action<string>? Changed;

    void SetGroupAccount(string groupId, BrokerAccount account);

    void ClearGroup(string groupId);

    string GetEffectiveAccountKey(string groupId);
}
