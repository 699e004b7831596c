/*
 * Computes an option overview's price change as a fraction of a reference price. The market and
 * rise/fall mode pick the quote field, the field picks the reference strategy, and the resolver
 * returns the reference from the three stored prices. The result pairs the change with a short
 * name for that reference. Two static helpers turn the mode into a display name and fold it into a
 * revision number.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Options;

internal sealed record OptionOverviewPriceChange(
    Market Market,
    double? PreviousClose,
    double? PreviousSettlement,
    double? Open)
{
    internal (double? Change, string? Reference) Resolve(
        double? latest,
        RiseFallModeType mode)
    {
        var field = RiseFallReferenceResolver.GetRisePercentageField(
            RiseFallReferenceResolver.GetDisplayStrategy(Market, mode));
        // Only the futures and by-open fields get their own strategy; every other field falls back
        // to previous close only.
        RiseFallReferenceStrategy referenceStrategy = field switch
        {
            var value when value == QuoteFields.futures_rise_percentage =>
                RiseFallReferenceStrategy.SettlementPreferred,
            var value when value == QuoteFields.rise_percentage_byOpen =>
                RiseFallReferenceStrategy.OpenOnly,
            _ => RiseFallReferenceStrategy.PreviousCloseOnly
        };
        // A missing price is passed as NaN, so the resolver gets no null.
        var reference = RiseFallReferenceResolver.GetReferencePrice(
            PreviousClose ?? double.NaN,
            PreviousSettlement ?? double.NaN,
            Open ?? double.NaN,
            referenceStrategy);
        // A zero or non-finite reference would make the division below meaningless, so neither a
        // change nor a name is returned.
        if (!double.IsFinite(reference) || reference == 0)
            return (null, null);
        // The "preSettlement" label needs a real settlement value; otherwise it reads "preClose".
        var referenceName =
            referenceStrategy == RiseFallReferenceStrategy.OpenOnly
                ? "open"
                : referenceStrategy == RiseFallReferenceStrategy.SettlementPreferred &&
                  PreviousSettlement.HasValue &&
                        !double.IsNaN(PreviousSettlement.Value)
                    ? "preSettlement"
                    : "preClose";
        // The result is a fraction, not a percent. For example, latest 105 against reference 100
        // gives 0.05. A latest price of zero or below gives null.
        var change = latest is > 0 && double.IsFinite(latest.Value)
            ? (latest.Value - reference) / Math.Abs(reference)
            : (double?)null;
        return change is null || !double.IsFinite(change.Value)
            ? (null, referenceName)
            : (change, referenceName);
    }

    internal static string ModeName(RiseFallModeType mode) => mode switch
    {
        RiseFallModeType.SettlementPrice => "settlement",
        RiseFallModeType.OpenPrice => "open",
        _ => "close"
    };

    /// <summary>
    /// Scaling by 3 and adding 0, 1 or 2 gives each revision and mode pair its own number. For
    /// example, revision 4 in open mode gives 14.
    /// </summary>
    internal static long PresentationRevision(
        long dataRevision,
        RiseFallModeType mode) =>
        dataRevision * 3 + mode switch
        {
            RiseFallModeType.SettlementPrice => 0,
            RiseFallModeType.OpenPrice => 2,
            _ => 1
        };
}
