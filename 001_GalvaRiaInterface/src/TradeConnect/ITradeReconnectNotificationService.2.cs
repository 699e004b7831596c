/*
 * Exposes overall trade connection state, a change event, and labels of disconnected accounts.
 */
namespace GalvaRia.Interface.TradeConnect;

public interface ITradeReconnectNotificationService
{
    event Action<bool>? TradeConnectionStateChanged;

    bool IsAllTradeConnected { get; }

    IReadOnlyList<string> DisconnectedAccountLabels { get; }
}
