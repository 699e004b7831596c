/*
 * Computes percentage change: the latest price minus a reference price, over the reference's
 * absolute value, times 100. The reference comes from RiseFallReferenceResolver, using the
 * previous close, previous settlement and open with this security's display strategy.
 */
using System;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorRisePercentage : CalculatorBase, ICalculatorInterface
    {
        public CalculatorRisePercentage() : base(QuoteFields.rise_percentage,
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
                object ltp = DataPool.GetValue(security, QuoteFields.latest);
                if (ltp == null)
                {
                    return double.NaN;
                }
                if (IsDouble(ltp))
                {
                    // Candidates whose pooled values fail IsDouble are handed to the resolver as
                    // NaN.
                    object sprevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    double preClose = IsDouble(sprevClose) ? (double)sprevClose : double.NaN;
                    object preSettlement = DataPool.GetValue(security, QuoteFields.pre_settlement);
                    double settlement = IsDouble(preSettlement) ? (double)preSettlement : double.NaN;
                    object open = DataPool.GetValue(security, QuoteFields.open);
                    double openPrice = IsDouble(open) ? (double)open : double.NaN;
                    double referencePrice = RiseFallReferenceResolver.GetReferencePrice(preClose, settlement, openPrice, RiseFallReferenceResolver.GetDisplayStrategy(security));
                    double _ltp = (double)ltp;
                    // A zero reference returns NaN. A NaN reference passes the != 0 test, and the
                    // arithmetic then gives NaN. Example: latest 11 against reference 10 gives 10,
                    // and latest 9 gives -10. Math.Abs keeps the sign following the price move
                    // even when the reference is negative.
                    if(referencePrice!= 0)
                        return (_ltp - referencePrice) / Math.Abs(referencePrice) * 100;
                    else if(referencePrice == 0) {
                        return double.NaN;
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
