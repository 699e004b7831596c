using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Bridges quote values to RiseFallReferenceResolver and its result to the wire: a missing,
/// non-finite or non-positive reference price becomes NaN (the resolver's "absent"), and the chosen
/// reference kind is reported as "preClose", "preSettlement" or "open" (null when unknown), the
/// same names the option overview uses.
/// </summary>
internal static class QuoteChangeReferenceMapper
{
    public static double ToReferencePrice(double? price)
        => price is { } value && double.IsFinite(value) && value > 0 ? value : double.NaN;

    public static string? ToWireName(RiseFallReferenceKind kind) => kind switch
    {
        RiseFallReferenceKind.PreviousClose => "preClose",
        RiseFallReferenceKind.PreviousSettlement => "preSettlement",
        RiseFallReferenceKind.Open => "open",
        _ => null
    };
}
