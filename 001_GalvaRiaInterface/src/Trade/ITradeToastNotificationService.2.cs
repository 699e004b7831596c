/*
 * Declares the trade toast setup call and failure notices tagged with an account.
 */
namespace GalvaRia.Interface.Trade;

public interface ITradeToastNotificationService
{
    void EnsureInitialized();

    void NotifyFailure(string title, string detail, string accountTag);
}
