/*
 * Lists quote connection sites, raises SitesChanged, and switches a session to a given address and
 * port.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteConnectionSiteService
{
    event Action? SitesChanged;

    IReadOnlyList<QuoteConnectionSiteInfo> GetConnectionSites();

    Task<QuoteConnectionSiteSwitchResult> SwitchConnectionSiteAsync(string sessionKey, string address, int port);
}
