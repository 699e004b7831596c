/*
 * Raises MarketInitial with a market string when that notification fires.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteMarketInitialNotificationService
{
    event Action<string>? MarketInitial;
}
