/*
 * Reads quote fields from a dictionary that may be null. A missing entry becomes an empty string
 * or null, and numbers are parsed from text.
 */
using System.Globalization;

namespace GalvaRia.Business.Options;

internal static class OptionQuoteFieldReader
{
    internal static string ReadFieldString(
        IReadOnlyDictionary<GalvaRia.Model.QuoteField, object>? fields,
        GalvaRia.Model.QuoteField field)
    {
        if (fields == null || !fields.TryGetValue(field, out var value))
            return string.Empty;

        return value?.ToString() ?? string.Empty;
    }

    internal static double? TryGetDouble(
        IReadOnlyDictionary<GalvaRia.Model.QuoteField, object>? fields,
        GalvaRia.Model.QuoteField field)
    {
        if (fields == null || !fields.TryGetValue(field, out var value) || value == null)
            return null;

        // The value is parsed from its ToString text with the invariant culture. NumberStyles.Any
        // accepts thousands separators and currency symbols.
        if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture,
                out var parsed))
            return null;

        // NaN and infinity are treated as having no value.
        return !double.IsNaN(parsed) && !double.IsInfinity(parsed) ? parsed : null;
    }
}
