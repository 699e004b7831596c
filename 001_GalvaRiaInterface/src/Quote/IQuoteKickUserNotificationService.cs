/*
 * Raises a two-string KickUsers event and holds a settable stop-auto-connect flag.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteKickUserNotificationService
{
    event Action<string, string>? KickUsers;
    bool IsStopAutoConnected { get; set; }
}
