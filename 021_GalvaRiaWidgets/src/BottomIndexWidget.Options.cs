/*
 * Turns a quote snapshot into display data for one bottom index item, in one of two modes chosen
 * by whether presentation options are passed. Without options the item is a compact entry: rise
 * amount and turnover stay as placeholders, and the name may come from the quote's security name
 * field. With options the item is a quote strip: every field is formatted, positive rise amounts
 * get a plus sign, and the name and turnover colors come from configured brush keys, falling back
 * to secondary text. CreatePlaceholder yields the same shape before any quote arrives.
 */
using System.Collections.Generic;
using System.Globalization;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// When ShortName is not blank, it replaces Name in placeholder items.
/// </summary>
internal readonly record struct BottomIndexSpec(
    Security Security,
    string Name,
    string ShortName = null,
    string DisplayCode = null);

internal sealed record BottomIndexPresentationOptions(
    string NameBrushKey,
    string TurnoverBrushKey,
    string ItemGapResourceKey,
    string FieldGapResourceKey);

internal readonly record struct BottomIndexItemViewData(
    bool IsQuoteStrip,
    string Name,
    string LatestText,
    string RiseAmountText,
    string RiseText,
    string TurnoverText,
    string NameBrushKey,
    string LatestBrushKey,
    string RiseAmountBrushKey,
    string RiseBrushKey,
    string TurnoverBrushKey);

internal static class BottomIndexItemViewDataFactory
{
    /// <summary>
    /// ResolveDisplayName also checks the security name field against this text, so a placeholder
    /// is never shown as the item's name.
    /// </summary>
    internal const string PlaceholderText = "--";

    /// <summary>
    /// Uses the same name and turnover brush choices as Create, so the item keeps those colors when
    /// real data replaces the placeholder. All value texts here use secondary color.
    /// </summary>
    public static BottomIndexItemViewData CreatePlaceholder(
        BottomIndexSpec spec,
        BottomIndexPresentationOptions presentation) => new(
            presentation != null,
            string.IsNullOrWhiteSpace(spec.ShortName) ? spec.Name : spec.ShortName,
            PlaceholderText,
            PlaceholderText,
            PlaceholderText,
            PlaceholderText,
            presentation == null ? "Brush.TextPrimary" : ResolveConfiguredBrush(presentation.NameBrushKey, "Brush.TextSecondary"),
            "Brush.TextSecondary",
            "Brush.TextSecondary",
            "Brush.TextSecondary",
            presentation == null ? "Brush.TextSecondary" : ResolveConfiguredBrush(presentation.TurnoverBrushKey, "Brush.TextSecondary"));

    public static BottomIndexItemViewData Create(
        Security security,
        string fallbackName,
        Dictionary<QuoteField, object> fields,
        BottomIndexPresentationOptions presentation)
    {
        var latestText = FieldTextConverter.Convert(security, QuoteFields.latest, fields, FieldValueFormat.precise);
        var riseAmountText = presentation == null
            ? PlaceholderText
            : FieldTextConverter.Convert(security, QuoteFields.rise_amount, fields, FieldValueFormat.number);
        // Parsing uses the current culture, matching the formatted text. A failed parse or a zero
        // leaves the text unchanged: "1.25" becomes "+1.25", while "0.00" stays as it is.
        if (presentation != null && double.TryParse(riseAmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var riseAmount) && riseAmount > 0)
        {
            riseAmountText = $"+{riseAmountText}";
        }
        var riseText = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueFormat.percentage);
        var turnoverText = presentation == null
            ? PlaceholderText
            : FieldTextConverter.Convert(security, QuoteFields.transaction_amount, fields, FieldValueFormat.money);
        var nameBrushKey = presentation == null ? "Brush.TextPrimary" : ResolveConfiguredBrush(presentation.NameBrushKey, "Brush.TextSecondary");
        // A placeholder turnover is drawn in secondary color even when a turnover brush is
        // configured.
        var turnoverBrushKey = FieldTextConverter.IsPlaceholderText(turnoverText) || presentation == null
            ? "Brush.TextSecondary"
            : ResolveConfiguredBrush(presentation.TurnoverBrushKey, "Brush.TextSecondary");

        return new BottomIndexItemViewData(
            presentation != null,
            presentation == null ? ResolveDisplayName(fallbackName, fields) : fallbackName,
            latestText,
            riseAmountText,
            riseText,
            turnoverText,
            nameBrushKey,
            FieldColorKeyConverter.Convert(security, QuoteFields.latest, fields, FieldValueColor.rise_fall_by_preclose, latestText, false),
            presentation == null ? "Brush.TextSecondary" : FieldColorKeyConverter.Convert(security, QuoteFields.rise_amount, fields, FieldValueColor.rise_fall_by_zero, riseAmountText, false),
            FieldColorKeyConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, riseText, false),
            turnoverBrushKey);
    }

    private static string ResolveConfiguredBrush(string configuredKey, string fallbackKey) =>
        string.IsNullOrWhiteSpace(configuredKey) ? fallbackKey : configuredKey;

    /// <summary>
    /// Returns the fallback name when the field is missing, null, blank or equal to the placeholder
    /// text.
    /// </summary>
    private static string ResolveDisplayName(string stableFallbackName, Dictionary<QuoteField, object> fields)
    {
        if (!fields.TryGetValue(QuoteFields.security_name, out var value) || value == null)
        {
            return stableFallbackName;
        }

        var text = value.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(text) || text == PlaceholderText ? stableFallbackName : text;
    }
}
