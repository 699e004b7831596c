using GalvaRia.Interface.Quote;
using GalvaRia.QuoteCenter.Diagnostics;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
{
}
