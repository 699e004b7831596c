/*
 * Computes a security's price change as the latest price minus a reference price.
 * RiseFallReferenceResolver picks that reference from the previous close, previous settlement and
 * open, under the display strategy it reports for this security.
 */
using System;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorRiseAmount : CalculatorBase, ICalculatorInterface
    {
        public CalculatorRiseAmount() : base(QuoteFields.rise_amount,
            new QuoteField[]{
                            QuoteFields.latest,
                            QuoteFields.prev_close,
                            QuoteFields.pre_settlement,
                            QuoteFields.open
            })
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                // A null latest price returns NaN at once; a non-double latest skips to the final
                // NaN.
                object ltp = DataPool.GetValue(security, QuoteFields.latest);
                if (ltp == null)
                {
                    return double.NaN;
                }
                if (IsDouble(ltp))
                {
                    // Each of the three candidate prices becomes NaN when its pooled value fails
                    // IsDouble, so the resolver always receives doubles.
                    double preClose = double.NaN;
                    object sprevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    if (IsDouble(sprevClose))
                        preClose = (double)sprevClose;
                    object preSettlement = DataPool.GetValue(security, QuoteFields.pre_settlement);
                    double settlement = IsDouble(preSettlement) ? (double)preSettlement : double.NaN;
                    object open = DataPool.GetValue(security, QuoteFields.open);
                    double openPrice = IsDouble(open) ? (double)open : double.NaN;
                    // preClose is reused to hold the resolved reference, which comes from
                    // whichever candidate the resolver selects. Example: latest 10.8 with a
                    // resolved reference of 10 gives about 0.8; a NaN on either side gives NaN.
                    preClose = RiseFallReferenceResolver.GetReferencePrice(preClose, settlement, openPrice, RiseFallReferenceResolver.GetDisplayStrategy(security));
                    double _ltp = (double)ltp;
                    if (!double.IsNaN(_ltp) && !double.IsNaN(preClose))
                    {
                        return _ltp - preClose;
                    }
                }
            }
            catch (Exception)
            {
                return double.NaN;
            }
            return double.NaN;
        }

        public QuoteField GetCalcField()
        {
            return calc_field;
        }
    }
}
