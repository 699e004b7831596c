namespace GalvaRia.QuoteCenter.Diagnostics;

using GalvaRia.QuoteCore.Protocols;

/// <summary>
/// Shared quote diagnostics contract used by both the legacy quote client and
/// the quotehsf client, so that downstream layers can consume either source
/// without coupling to a concrete class.
/// </summary>
public interface IQuoteDiagnosticsSource
{
    /// <summary>
    /// Raised once per completed request, including the parsed headers.
    /// </summary>
    event RequestedEventHandler? Requested;

    /// <summary>
    /// Raised once per completed response, carrying the full packet bytes.
    /// </summary>
    event ResponsedEventHandler? Responsed;

    /// <summary>
    /// Raised once per server-pushed packet. Implementations normally chain
    /// this to the same observer used for <see cref="Responsed"/>.
    /// </summary>
    event ResponsedEventHandler? Pushed;
}
