/*
 * Raises MarketInitialized carrying a QuoteMarketInitializationInfo for the initialized market.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteMarketInitializationNotificationService
{
    event Action<QuoteMarketInitializationInfo>? MarketInitialized;
}
