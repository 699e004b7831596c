/*
 * Lists quote server sites, switches a session to a given address and port, and raises
 * SitesChanged.
 */
namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情服务器主备切换摘要接口。
/// </summary>
public interface IQuoteConnectionSiteService
{
    event Action? SitesChanged;

    IReadOnlyList<QuoteConnectionSiteInfo> GetConnectionSites();

    Task<QuoteConnectionSiteSwitchResult> SwitchConnectionSiteAsync(string sessionKey, string address, int port);
}
