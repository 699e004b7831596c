namespace GalvaRia.Widgets.Header;
using GalvaRia.Business.Formatting;
using GalvaRia.ServiceBase.MarketData;

/// <summary>
/// Configures the quote section of a header card.
/// </summary>
internal sealed class SecurityHeaderSectionOptions
{
    public string? Presentation { get; set; }
    public bool ShowCommission { get; set; } = true;
    public bool ShowLargeOrderHint { get; set; }
    public SecurityHeaderFieldOption[] Fields { get; set; } = null!;

    /// <summary>
    /// Rejects ambiguous presentation, invalid field definitions or collections too large to reconcile safely.
    /// </summary>
    internal void Validate()
    {
        // Null Presentation passes.
        if (Presentation is not null and not "Summary" and not "Fields") throw new ArgumentException("Unsupported quote presentation.");
        if (Fields is not null && Fields.Length > 32) throw new ArgumentException("Too many quote fields.");
        // Null Fields validates as empty.
        foreach (var field in Fields ?? [])
        {
            if (string.IsNullOrWhiteSpace(field.Label) || !Enum.IsDefined(field.Format) || !Enum.IsDefined(field.Color))
                throw new ArgumentException("Invalid quote field presentation.");
            // Field is read only so that resolving FieldId runs during validation instead of at
            // the first Build.
            _ = field.Field;
        }
    }
}

/// <summary>
/// Declares a source field together with the formatting and color semantics with which it is displayed.
/// </summary>
internal sealed class SecurityHeaderFieldOption
{
    public uint FieldId { get; set; }
    public string Label { get; set; } = string.Empty;
    public FieldValueFormat Format { get; set; }
    public FieldValueColor Color { get; set; }
    public bool IsInnerVolume { get; set; }

    internal GalvaRia.Model.QuoteField Field => DataModelConstants.GetQuoteField(FieldId, 1);

    /// <summary>
    /// Derives one display item from quote data without allocating a per-security view model.
    /// </summary>
    internal SecurityHeaderDetailItem Build(GalvaRia.Model.Security security,
        Dictionary<GalvaRia.Model.QuoteField, object> fields)
    {
        var source = fields;
        if (IsInnerVolume)
        {
            // Inner volume replaces the quote data with a map holding only the derived value under
            // Field. For example, total 1200 and outer 450 give 750. If either input is missing,
            // unparsable or non-finite, or outer exceeds total, Field stays absent and the text
            // falls back to "--".
            source = [];
            if (fields.TryGetValue(QuoteFields.transaction_volume, out var total) &&
                fields.TryGetValue(QuoteFields.out_volume, out var outside) &&
                double.TryParse(Convert.ToString(total, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var totalValue) &&
                double.TryParse(Convert.ToString(outside, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var outsideValue) && double.IsFinite(totalValue) && double.IsFinite(outsideValue) &&
                totalValue >= outsideValue)
                source[Field] = totalValue - outsideValue;
        }
        var text = source.TryGetValue(Field, out var value) && value is not null
            ? FieldTextConverter.Convert(security, Field, source, Format)
            : "--";
        // A blank converter result also becomes "--", which keeps the brush check consistent.
        if (string.IsNullOrWhiteSpace(text))
            text = "--";
        // The placeholder, inner volume and neutral fields always use the primary brush and never
        // reach the colour converter.
        var brush = text == "--" || IsInnerVolume || Color == FieldValueColor.plain
            ? "Brush.TextPrimary"
            : FieldColorKeyConverter.Convert(security, Field, source, Color, text, false);
        return new(Label, text, brush);
    }
}

/// <summary>
/// Immutable visual representation of one header field.
/// </summary>
internal sealed record SecurityHeaderDetailItem(string Label, string Text, string BrushKey, bool FullRow = false);
