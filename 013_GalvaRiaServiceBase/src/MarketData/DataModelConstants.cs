/*
 * Loads quote-field and market metadata from embedded XML resources when the type is first used,
 * and serves field lookups from it. `QuoteFieldDictionary` and `MarketDictionary` are filled by
 * `LoadQuoteFields` and `LoadMarketInfos` through `DataModelResourceHelper`. `KnownQuoteFields` is
 * a lazily built index by field id over the keys of `QuoteFieldDictionary`. `GetQuoteField`
 * answers from that index, or creates a text-typed field for an unlisted id or trade class and
 * caches it in `OtherQuoteFields` under a lock. `MarketDictionary` is also written to by
 * `MarketEx`, which adds default entries for unlisted markets.
 */
using GalvaRia.Model;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class DataModelConstants
    {
        // 行情字段配置文件 QuoteFieldData.xml 中的名词描述
        private const string DisplayValueAttributeName = "value";

        /// <summary>
        /// Created on first access with buckets for trade classes 0, 1 and 2 only, so any other
        /// trade class has no bucket to look up.
        /// </summary>
        public static Dictionary<int, Dictionary<uint, QuoteField>> OtherQuoteFields
        {
            get
            {
                if (_otherQuoteFields == null)
                {
                    _otherQuoteFields = new Dictionary<int, Dictionary<uint, QuoteField>>
                          {
                              { 0,new Dictionary<uint,QuoteField>()},
                              { 1,new Dictionary<uint,QuoteField>()},
                              { 2,new Dictionary<uint,QuoteField>()}
                          };
                }
                return _otherQuoteFields;
            }
        }
        public static Dictionary<uint, QuoteField> KnownQuoteFields
        {
            get
            {
                // Built once from the keys of `QuoteFieldDictionary`, which must already be
                // loaded; the dictionary is keyed by `FieldID`.
                if (_KnownQuoteFields == null)
                    _KnownQuoteFields = QuoteFieldDictionary.ToDictionary(kv => kv.Key.FieldID, kv => kv.Key);
                return _KnownQuoteFields;
            }
        }
        /// <summary>
        /// Checks in order: the per-trade-class cache, then the known fields. A known field is
        /// returned as-is only when its `FieldTradeClass` equals `tradeclass`. A `tradeclass` other
        /// than 0, 1 or 2 makes the indexer throw `KeyNotFoundException`.
        /// </summary>
        public static QuoteField GetQuoteField(uint id, int tradeclass = 1)
        {
            lock (OtherQuoteFieldsLock)
            {
                if (OtherQuoteFields[tradeclass].TryGetValue(id, out var quoteField))
                {
                    return quoteField;
                }
                else if (!KnownQuoteFields.TryGetValue(id, out quoteField) || quoteField.FieldTradeClass != tradeclass)
                {
                    // Unlisted id or mismatched trade class: build a `Text` field named from the
                    // known entry if there is one (else empty name) and cache it, so later calls
                    // return the same instance.
                    quoteField = new QuoteField(id, GetQuoteFieldDisplayName(id), FieldDataType.Text, tradeclass);
                    OtherQuoteFields[tradeclass].Add(id, quoteField);
                }
                return quoteField;
            }
        }
        /// <summary>
        /// `fieldType` is not used; the lookup always runs with the default trade class 1.
        /// </summary>
        public static QuoteField GetField(int fieldType, uint id)
        {
            return GetQuoteField(id);
        }

        /// <summary>
        /// Each child element of the resource root becomes one `QuoteField`, built with 1 as its
        /// last constructor argument, and is paired with a `PrivotecFieldInfo` carrying the same
        /// name.
        /// </summary>
        static Dictionary<QuoteField, PrivotecFieldInfo> LoadQuoteFields()
        {
            var dictionary = new Dictionary<QuoteField, PrivotecFieldInfo>();
            // Runs from the static property initializer, so an exception here or in the id parse
            // surfaces as a type initialization failure of the whole class.
            var root = DataModelResourceHelper.LoadDataModelResourceToXElement("MarketData.QuoteFieldData.xml");
            foreach (XElement fieldElement in root.Elements())
            {
                string name = GetDisplayText(fieldElement.Element("Name"));
                // A missing or non-numeric `id` attribute throws outside the try block and is not
                // skipped.
                QuoteField fieldId = new QuoteField(Convert.ToUInt32(fieldElement.Attribute("id").Value), name, FieldDataType.Text, 1);
                // Only the add is guarded: if `Add` rejects the key as already present, that
                // element is skipped and the first entry stays.
                try
                {
                    PrivotecFieldInfo fieldInfo = new PrivotecFieldInfo() { Name = name };
                    fieldId.Info = fieldInfo;
                    dictionary.Add(fieldId, fieldInfo);
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Prefers the known field's `DisplayName`, then the `Name` of its `PrivotecFieldInfo`; an
        /// unknown id or blank names give an empty string.
        /// </summary>
        static string GetQuoteFieldDisplayName(uint id)
        {
            if (KnownQuoteFields.TryGetValue(id, out QuoteField field))
            {
                if (!string.IsNullOrWhiteSpace(field.DisplayName))
                    return field.DisplayName;
                if (QuoteFieldDictionary.TryGetValue(field, out PrivotecFieldInfo info))
                {
                    if (!string.IsNullOrWhiteSpace(info?.Name))
                        return info.Name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Every market element must carry `id`, `old_id`, `ShareCountPerUnit` and `DecimalDigits`
        /// attributes; a missing one or a repeated market throws and is not caught.
        /// </summary>
        static Dictionary<Market, MarketInfo> LoadMarketInfos()
        {
            Dictionary<Market, MarketInfo> dictionary = new Dictionary<Market, MarketInfo>();
            var root = DataModelResourceHelper.LoadDataModelResourceToXElement("MarketData.MarketData.xml");
            foreach (XElement marketElement in root.Elements())
            {
                Market marketCode = Market.Parse(marketElement.Attribute("id").Value);
                XElement xeName = marketElement.Element("Name");
                XElement xeShortPrompt = marketElement.Element("ShortPrompt");
                Int16 oldID = Convert.ToInt16(marketElement.Attribute("old_id").Value);
                uint shareCountPerUnit = Convert.ToUInt32(marketElement.Attribute("ShareCountPerUnit").Value);
                uint decimalDigits = Convert.ToUInt32(marketElement.Attribute("DecimalDigits").Value);
                dictionary.Add(marketCode, new MarketInfo()
                {
                    OldID = oldID,
                    Name = GetDisplayText(xeName),
                    ShortPrompt = GetDisplayText(xeShortPrompt),
                    ShareCountPerUnit = shareCountPerUnit,
                    DecimalDigits = decimalDigits
                });
            }
            return dictionary;
        }

        /// <summary>
        /// Reads the `value` attribute; a missing element or attribute yields an empty string
        /// instead of null.
        /// </summary>
        static string GetDisplayText(XElement element)
        {
            return element?.Attribute(DisplayValueAttributeName)?.Value ?? string.Empty;
        }

        static Dictionary<int, Dictionary<uint, QuoteField>> _otherQuoteFields = null;
        static Dictionary<uint, QuoteField> _KnownQuoteFields = null;
        /// <summary>
        /// Guards only `GetQuoteField`, which reads and adds to the `OtherQuoteFields` buckets.
        /// </summary>
        static readonly object OtherQuoteFieldsLock = new object();

        /// <summary>
        /// Static initializers run in textual order, so the backing fields above are set before
        /// these two loads run.
        /// </summary>
        public static Dictionary<QuoteField, PrivotecFieldInfo> QuoteFieldDictionary { get; } = LoadQuoteFields();
        public static Dictionary<Market, MarketInfo> MarketDictionary { get; } = LoadMarketInfos();
    }
}
