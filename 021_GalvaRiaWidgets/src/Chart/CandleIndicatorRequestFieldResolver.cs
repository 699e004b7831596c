/*
 * Works out which extra quote fields to request so a set of indicators can be computed. Two
 * specific indicator ids add fixed fields. Every indicator's formula source is also scanned for
 * volume, amount and open-interest tokens. The result is a set, so a field needed by several
 * indicators appears only once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Chart
{
    public static partial class CandleIndicatorRequestFieldResolver
    {
        /// <summary>
        /// Matches whole words only, ignoring case. "vol" and "MA(V,5)" match, but "VOLUME" does
        /// not, because no word boundary follows its V or its VOL.
        /// </summary>
        [GeneratedRegex(@"\b(?:V|VOL|AMOUNT|OPI)\b", RegexOptions.IgnoreCase)]
        private static partial Regex FormulaFieldTokenRegex();

        public static HashSet<QuoteField> GetAdditionalRequestFields(IEnumerable<IndicatorModel> indicators)
        {
            var fields = new HashSet<QuoteField>();

            foreach (var indicator in indicators)
            {
                if (indicator.IndicatorId == IndicatorIds.CandleFutureQZXIndicatorId)
                {
                    // These checks are not exclusive: an indicator with either id still has its
                    // formula scanned below.
                    fields.Add(QuoteFields.QZXCJL);
                }

                if (indicator.IndicatorId == IndicatorIds.CandleZLJEIndicatorId)
                {
                    fields.UnionWith(new[]
                    {
                        QuoteFields.BIGBUYMONEY1,
                        QuoteFields.BIGSELLMONEY1,
                        QuoteFields.BIGBUYMONEY2,
                        QuoteFields.BIGSELLMONEY2,
                        QuoteFields.P_BIGBUYMONEY1,
                        QuoteFields.P_BIGSELLMONEY1,
                        QuoteFields.P_BIGBUYMONEY2,
                        QuoteFields.P_BIGSELLMONEY2
                    });
                }

                // Each occurrence is handled, so a formula that uses V twice adds the volume field
                // twice, and the set keeps one copy.
                foreach (Match match in FormulaFieldTokenRegex().Matches(indicator.SourceCode))
                {
                    // Upper-casing is needed because the case-insensitive regex returns the source
                    // text as written, for example "vol", and the cases are upper-case.
                    switch (match.Value.ToUpperInvariant())
                    {
                        case "V":
                        case "VOL":
                            fields.Add(QuoteFields.transaction_volume);
                            break;
                        case "AMOUNT":
                            fields.Add(QuoteFields.transaction_amount);
                            break;
                        case "OPI":
                            fields.Add(QuoteFields.position);
                            break;
                    }
                }
            }

            return fields;
        }
    }
}
