/*
 * Publish takes a message and an account; subscribers get a UserTradeLogEntry through
 * EntryPublished.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface IUserTradeLogService
{
    event Action<UserTradeLogEntry>? EntryPublished;

    void Publish(string message, BrokerAccount account);

    void EnsureInitialized();
}
