/*
 * Declares a trade log that takes messages per account and exposes an event for published entries.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface IUserTradeLogService
{
    event Action<UserTradeLogEntry>? EntryPublished;

    void Publish(string message, BrokerAccount account);

    void EnsureInitialized();
}
