/*
 * Lowercase string codes for how complete a quote's data is.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class QuoteDataStatuses
{
    public const string Complete = "complete";
    public const string Partial = "partial";
    public const string Unavailable = "unavailable";
}
