/*
 * Finds a readable name for a quote field by trying four sources in turn: the field's own display
 * name, its entry in the field info dictionary, the display name of the field mapped from its id
 * and trade class, and that mapped field's dictionary name. Null, empty and whitespace values are
 * skipped, and an empty string is returned when every step fails.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public static class FieldEx
    {
        public static string GetFieldDisplayName(this QuoteField field)
        {
            if (!string.IsNullOrWhiteSpace(field.DisplayName))
                return field.DisplayName;

            if (field is QuoteField quoteField)
            {
                if (!string.IsNullOrWhiteSpace(quoteField.DisplayName))
                    return quoteField.DisplayName;

                if (DataModelConstants.QuoteFieldDictionary.TryGetValue(quoteField, out var info))
                {
                    if (!string.IsNullOrWhiteSpace(info?.Name))
                        return info.Name;
                }

                var mapped = DataModelConstants.GetQuoteField(quoteField.FieldID, quoteField.FieldTradeClass);
                if (!string.IsNullOrWhiteSpace(mapped.DisplayName))
                    return mapped.DisplayName;

                if (DataModelConstants.QuoteFieldDictionary.TryGetValue(mapped, out var mappedInfo))
                {
                    if (!string.IsNullOrWhiteSpace(mappedInfo?.Name))
                        return mappedInfo.Name;
                }
            }

            return string.Empty;
        }
    }
}
