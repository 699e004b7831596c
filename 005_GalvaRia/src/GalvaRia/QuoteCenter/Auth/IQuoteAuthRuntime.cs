namespace GalvaRia.QuoteCenter.Auth;

using System.Threading.Tasks;

/// <summary>
/// Quote-side authenticated runtime contract. This is the canonical way for
/// GalvaRia.QuoteCore code to read authentication state without depending on a
/// page/tabs service container.
/// </summary>
public interface IQuoteAuthRuntime
{
    /// <summary>
    /// Authenticated user ID, or an empty string before authentication.
    /// </summary>
    string? UserId { get; }

    /// <summary>
    /// Current client Qsid used in authentication and pack login.
    /// </summary>
    string Qsid { get; }

    /// <summary>
    /// Cached auth token pack for TCP login.
    /// </summary>
    byte[]? GetAuthTokenPack();

    /// <summary>
    /// Raw quote endpoint configuration extracted from passport V1.
    /// </summary>
    QuoteServerBootstrap GetQuoteServerBootstrap();

    /// <summary>
    /// Refresh and persist the passport when it is expired or forceUpdate is true.
    /// </summary>
    Task RefreshPassportIfNeededAsync(bool forceUpdate = false);
}
