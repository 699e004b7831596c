/*
 * Produces a security's ask-side order quantity. It prefers the pooled ask_count value, then
 * all_sell_count, and only then sums the ten per-level ask counts. ask_count is both the
 * calculated field and one of its own inputs, so an existing value passes through unchanged.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    //卖出挂单量
    public class CalculatorSecurityAskCount : CalculatorBase, ICalculatorInterface
    {
        /// <summary>
        /// These are the ten levels summed in the fallback. They match the level fields listed as
        /// inputs in the constructor; changing one list without the other would make the fallback
        /// read fields that are not listed as inputs.
        /// </summary>
        QuoteField[] m_levers = new QuoteField[]{ QuoteFields.ask_count_1,
                                                     QuoteFields.ask_count_2,
                                                     QuoteFields.ask_count_3,
                                                     QuoteFields.ask_count_4,
                                                     QuoteFields.ask_count_5,
                                                     QuoteFields.ask_count_6,
                                                     QuoteFields.ask_count_7,
                                                     QuoteFields.ask_count_8,
                                                     QuoteFields.ask_count_9,
                                                     QuoteFields.ask_count_10};

        public CalculatorSecurityAskCount() : base(QuoteFields.ask_count, 
                            new QuoteField[] { QuoteFields.ask_count, 
                                               QuoteFields.all_sell_count, 
                                               QuoteFields.ask_count_1,
                                               QuoteFields.ask_count_2,
                                               QuoteFields.ask_count_3,
                                               QuoteFields.ask_count_4,
                                               QuoteFields.ask_count_5,
                                               QuoteFields.ask_count_6,
                                               QuoteFields.ask_count_7,
                                               QuoteFields.ask_count_8,
                                               QuoteFields.ask_count_9,
                                               QuoteFields.ask_count_10 })
        {

        }

        public object Calculator(Security security)
        {
            try
            {
                // A non-NaN ask_count returns immediately, so neither all_sell_count nor the
                // levels are read.
                double askCount = FieldValueExtension.ValueAsDouble(DataPool.GetValue(security, QuoteFields.ask_count));
                if (!double.IsNaN(askCount))
                {
                    return askCount;
                }
                // Consulted only when ask_count is NaN; a non-NaN value here also skips the level
                // sum.
                double allSellCount = FieldValueExtension.ValueAsDouble(DataPool.GetValue(security, QuoteFields.all_sell_count));
                if (!double.IsNaN(allSellCount))
                {
                    return allSellCount;
                }
                // Levels that come back NaN are skipped rather than turning the sum into NaN.
                // Example: levels of 100 and 200 with eight NaN give 300. If all ten are NaN, the
                // result is 0, not NaN.
                double total = 0;
                foreach (var ask in m_levers)
                {
                    double askCount2 = FieldValueExtension.ValueAsDouble(DataPool.GetValue(security, ask));
                    if (!double.IsNaN(askCount2))
                    {
                        total += askCount2;
                    }
                }
                
                return total;
            }
            catch (Exception)
            {
                // Any exception while reading or converting a value returns NaN.
                return double.NaN;
            }
        }

        public QuoteField GetCalcField()
        {
            return calc_field;
        }
    }
}
