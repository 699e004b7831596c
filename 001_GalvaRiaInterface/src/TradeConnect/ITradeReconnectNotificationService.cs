/*
 * Exposes the overall trade connection as a bool, its change event, and the labels of disconnected
 * accounts.
 */
namespace GalvaRia.Interface.TradeConnect;

public interface ITradeReconnectNotificationService
{
    event Action<bool>? TradeConnectionStateChanged;

    bool IsAllTradeConnected { get; }

    IReadOnlyList<string> DisconnectedAccountLabels { get; }
}
