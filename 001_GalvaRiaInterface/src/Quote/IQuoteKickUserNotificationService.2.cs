/*
 * Bridges kick-user notices from the quote core to the shell, with an auto-connect flag.
 */
namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情数据核心向应用壳层暴露的踢线桥接能力。
/// </summary>
public interface IQuoteKickUserNotificationService
{
    event Action<string, string>? KickUsers;

    bool IsStopAutoConnected { get; set; }
}
