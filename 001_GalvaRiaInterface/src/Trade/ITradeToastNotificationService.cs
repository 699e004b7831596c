/*
 * Shows failure notices built from a title, detail and account tag.
 */
namespace GalvaRia.Interface.Trade;

public interface ITradeToastNotificationService
{
    void EnsureInitialized();

    void NotifyFailure(string title, string detail, string accountTag);
}
