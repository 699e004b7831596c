/*
 * Looks up the built-in URL for each URL type in a shared table, which is read afresh on every
 * access, and throws rather than return a missing or blank URL.
 */
namespace GalvaRia.Http;

/// <summary>
/// URL类型基础目录。
/// </summary>
internal static class HttpEndpointCatalog
{
    internal static IReadOnlyDictionary<UrlType, string> DefaultUrls => HttpUrls.ReplaceUrls;

    internal static string GetDefaultUrl(UrlType urlType)
    {
        if (DefaultUrls.TryGetValue(urlType, out var url) && !string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        throw new KeyNotFoundException($"No default URL registered for {urlType}.");
    }
}
