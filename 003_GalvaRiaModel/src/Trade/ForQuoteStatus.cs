namespace GalvaRia.Model;

/// <summary>
/// Status of a request for quote.
/// </summary>
public enum ForQuoteStatus
{
    Submitted,
    Accepted,
    Rejected,
}
