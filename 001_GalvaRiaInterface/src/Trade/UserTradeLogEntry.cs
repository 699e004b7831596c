/*
 * One trade log message with its time and optional account, set only at initialization.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public sealed class UserTradeLogEntry
{
    public DateTime AddTime { get; init; }

    public BrokerAccount? Account { get; init; }

    public string Message { get; init; }
}
