/*
 * Classifies the latest price as at the upper limit, at the lower limit, or neither. Each price is
 * compared as text after formatting it with the security's display precision, so prices that
 * differ only beyond the shown decimals count as equal.
 */
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Resolves a point-in-time quote snapshot against the listing's reported upper/lower limit prices.
/// </summary>
internal static class QuotePriceLimitStatusResolver
{
    public static string? Resolve(
        Security security,
        double? latest,
        double? upperLimit,
        double? lowerLimit)
    {
        if (!IsValidPrice(latest))
        {
            return null;
        }

        var formattedLatest = CodeDecimalHelper.FormatDisplayPrice(security, latest!.Value);

        // Upper is checked first. If both limits format the same as the latest price, the result
        // is limitUp.
        if (IsValidPrice(upperLimit)
            && string.Equals(
                formattedLatest,
                CodeDecimalHelper.FormatDisplayPrice(security, upperLimit!.Value),
                StringComparison.Ordinal))
        {
            return "limitUp";
        }

        if (IsValidPrice(lowerLimit)
            && string.Equals(
                formattedLatest,
                CodeDecimalHelper.FormatDisplayPrice(security, lowerLimit!.Value),
                StringComparison.Ordinal))
        {
            return "limitDown";
        }

        // With no match, notAtLimit needs both limits to be usable. If one limit is missing, the
        // status stays unknown (null).
        return IsValidPrice(upperLimit) && IsValidPrice(lowerLimit) ? "notAtLimit" : null;
    }

    private static bool IsValidPrice(double? value) => value is > 0 && double.IsFinite(value.Value);
}
