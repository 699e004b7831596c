/*
 * Lowercase status strings for quote data: complete, partial or unavailable.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class QuoteDataStatuses
{
    public const string Complete = "complete";
    public const string Partial = "partial";
    public const string Unavailable = "unavailable";
}
