namespace GalvaRia.Capabilities.WatchList;

/// <summary>Request body for the RemoveWatchList capability.</summary>
public sealed class RemoveWatchListCapabilityRequest
{
    /// <summary>
    /// Keyword used to look up the security to remove; an alternative to
    /// <see cref="Code"/>. May be ambiguous when the same ticker is listed
    /// on more than one market.
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// 6-digit security ticker. Paired with <see cref="Market"/> when the same
    /// ticker is listed on multiple venues.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// Korea market code paired with <see cref="Code"/>: USP (KOSPI) | USD
    /// (KOSDAQ) | NXT (Nextrade). Pair these whenever the same ticker is
    /// listed on multiple venues (e.g. NXT-handled KOSPIs/KOSDAQs) so the API
    /// distinguishes the venue.
    /// </summary>
    public string? Market { get; set; }
}
