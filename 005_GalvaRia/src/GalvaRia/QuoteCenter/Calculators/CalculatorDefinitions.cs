/*
 * Computes derived quote fields for one security from values already held in DataPool. Each
 * calculator passes its base class the field it produces and the same-security fields it reads.
 * The two futures calculators also register a set of index securities and their latest field
 * through RegestorReleatedCodeInfo, then pick one of those indexes from the first two characters
 * of the futures code. Every Calculator returns a boxed double and turns any exception into NaN
 * rather than letting it escape.
 */
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    internal sealed class CalculatorNewInVolume : CalculatorBase, ICalculatorInterface
    {
        /// <summary>
        /// The array names the two fields Calculator reads from the same security.
        /// </summary>
        public CalculatorNewInVolume()
            : base(QuoteFields.new_in_volume, new QuoteField[] { QuoteFields.transaction_volume, QuoteFields.out_volume })
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                var transactionVolume = DataPool.GetValue(security, QuoteFields.transaction_volume).ValueAsDouble();
                var outVolume = DataPool.GetValue(security, QuoteFields.out_volume).ValueAsDouble();
                // If either volume is NaN the result is NaN.
                if (double.IsNaN(transactionVolume) || double.IsNaN(outVolume))
                {
                    return double.NaN;
                }

                // Example: transaction volume 500 and out volume 320 give 180.
                return transactionVolume - outVolume;
            }
            catch (Exception)
            {
                // Any failure while reading or converting the pooled values gives NaN.
                return double.NaN;
            }
        }

        public Model.QuoteField GetCalcField() => calc_field;
    }

    internal sealed class CalculatorPositionIncreaseDailyPercent : CalculatorBase, ICalculatorInterface
    {
        public CalculatorPositionIncreaseDailyPercent()
            : base(QuoteFields.position_increase_daily_percent, new QuoteField[] { QuoteFields.position, QuoteFields.pre_posistion })
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                var position = DataPool.GetDoubleValue(security, QuoteFields.position);
                var prePosition = DataPool.GetDoubleValue(security, QuoteFields.pre_posistion);
                // A zero or NaN previous position has no usable base for a percentage, so it gives
                // NaN instead of dividing by zero, which would give Infinity or NaN.
                if (prePosition == 0d || double.IsNaN(prePosition))
                {
                    return double.NaN;
                }

                // Example: position 1200 and previous position 1000 give (1200 - 1000) / 1000 *
                // 100 = 20. A NaN current position carries through the arithmetic as NaN.
                return (position - prePosition) / prePosition * 100d;
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        public Model.QuoteField GetCalcField() => calc_field;
    }

    internal class calculator_futures_price_diff : CalculatorBase, ICalculatorInterface
    {
        private Security IndexSecurity016 = new Security("USHI1B0016");
        private Security IndexSecurity905 = new Security("USHI1B0905");
        private Security IndexSecurity300 = new Security("USZI399300");
        private Security IndexSecurityZZ1000 = new Security("USHI1B0852");
        private Security IndexSecuritySZ100 = new Security("USzi399330");

        public calculator_futures_price_diff()
            : base(QuoteFields.futures_price_diff, new QuoteField[] { QuoteFields.latest })
        {
            // Registers the index securities and their latest field alongside this calculator's
            // own dependency on the futures latest price.
            CalculatorReleatedCodeInfo subcalclatorReleatedCodeInfo = new CalculatorReleatedCodeInfo();
            subcalclatorReleatedCodeInfo.Securities = new Model.Security[] { this.IndexSecurity016, this.IndexSecurity905, this.IndexSecurityZZ1000, this.IndexSecurity300, this.IndexSecuritySZ100 };
            subcalclatorReleatedCodeInfo.Fields = new QuoteField[] { QuoteFields.latest };

            RegestorReleatedCodeInfo(subcalclatorReleatedCodeInfo);
        }

        public object Calculator(Model.Security currentSecurity)
        {
            try
            {
                // Only index futures have a matching index, so any other market gives NaN.
                if (currentSecurity.Market.Equals(Markets.IndexFuture))
                {
                    object returnValue = DataPool.GetValue(currentSecurity, QuoteFields.latest);
                    double spotprice = 0;
                    // Substring(0, 2) throws for a code shorter than two characters, and the catch
                    // turns that into NaN. The prefix chooses which index supplies the spot price.
                    if (currentSecurity.Code.ToString().Substring(0, 2) == "IH")
                    {
                        // The (double) cast unboxes, so it throws unless the pooled value is a
                        // boxed double. A missing or differently typed value therefore ends in NaN
                        // through the catch.
                        spotprice = (double)DataPool.GetValue(IndexSecurity016, QuoteFields.latest);
                    }
                    else if (currentSecurity.Code.ToString().Substring(0, 2) == "IC")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USHI1B0905"), QuoteFields.latest);
                    }
                    else if (currentSecurity.Code.ToString().Substring(0, 2) == "IM")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USHI1B0852"), QuoteFields.latest);
                    }
                    else if (currentSecurity.Code.ToString().Substring(0, 2) == "IF")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USZI399300"), QuoteFields.latest);
                    }
                    else if (currentSecurity.Code.ToString().Substring(0, 2) == "IZ")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USZI399330"), QuoteFields.latest);
                    }
                    else
                    {
                        // A futures code whose prefix matches none of the five branches has no
                        // mapped index and gives NaN.
                        return double.NaN;
                    }

                    // The result is spot minus futures, and returnValue goes through the same
                    // unboxing cast. Example: spot 3000 and futures 2980 give 20.
                    return spotprice - (double)returnValue;
                }

                return double.NaN;
            }
            catch (Exception ex)
            {
                return double.NaN;
            }
        }

        public Model.QuoteField GetCalcField()
        {

            return calc_field;
        }

    }

    internal class calculator_futures_sport_price : CalculatorBase, ICalculatorInterface
    {
        private Security IndexSecurity016 = new Security("USHI1B0016");
        private Security IndexSecurity905 = new Security("USHI1B0905");
        private Security IndexSecurity300 = new Security("USZI399300");
        private Security IndexSecurityZZ1000 = new Security("USHI1B0852");
        private Security IndexSecuritySZ100 = new Security("USZI399330");

        /// <summary>
        /// Passes an empty list of same-security fields, because the result depends only on index
        /// prices. The indexes are registered as two groups of latest-price dependencies.
        /// </summary>
        public calculator_futures_sport_price()
            : base(QuoteFields.futures_spot_price, new List<QuoteField>())
        {
            CalculatorReleatedCodeInfo subcalclatorReleatedCodeInfo = new CalculatorReleatedCodeInfo();
            subcalclatorReleatedCodeInfo.Securities = new Model.Security[] { this.IndexSecurity016, this.IndexSecurity905, this.IndexSecurityZZ1000 };
            subcalclatorReleatedCodeInfo.Fields = new QuoteField[] { QuoteFields.latest };
            RegestorReleatedCodeInfo(subcalclatorReleatedCodeInfo);

            subcalclatorReleatedCodeInfo = new CalculatorReleatedCodeInfo();
            subcalclatorReleatedCodeInfo.Securities = new Model.Security[] { this.IndexSecurity300, this.IndexSecuritySZ100 };
            subcalclatorReleatedCodeInfo.Fields = new QuoteField[] { QuoteFields.latest };
            RegestorReleatedCodeInfo(subcalclatorReleatedCodeInfo);
        }

        public object Calculator(Model.Security security)
        {
            try
            {
                if (security.Market.Equals(Markets.IndexFuture))
                {
                    double spotprice = 0;
                    if (security.Code.ToString().Substring(0, 2) == "IH")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USHI1B0016"), QuoteFields.latest);
                    }
                    else if (security.Code.ToString().Substring(0, 2) == "IC")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USHI1B0905"), QuoteFields.latest);
                    }
                    else if (security.Code.ToString().Substring(0, 2) == "IM")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USHI1B0852"), QuoteFields.latest);
                    }
                    else if (security.Code.ToString().Substring(0, 2) == "IZ")
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USZI399330"), QuoteFields.latest);
                    }
                    else if (security.Code.ToString().Substring(0, 1) == "T")
                    {
                        return double.NaN;
                    }
                    else
                    {
                        spotprice = (double)DataPool.GetValue(new Model.Security("USZI399300"), QuoteFields.latest);
                    }

                    // Only a spot price accepted by the base IsDouble check is returned. Otherwise
                    // execution falls through to the NaN at the end.
                    if (IsDouble(spotprice))
                    {
                        return spotprice;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Reached for non-index-future markets, rejected spot prices and any exception
            // swallowed by the empty catch.
            return double.NaN;
        }

        public Model.QuoteField GetCalcField()
        {

            return calc_field;
        }

    }

    internal class calculator_position_increase_daily : CalculatorBase, ICalculatorInterface
    {
        public calculator_position_increase_daily()
            : base(QuoteFields.position_increase_daily, new QuoteField[] { QuoteFields.position, QuoteFields.pre_posistion })
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                // Has no guard here, so a NaN position or previous position makes the difference
                // NaN. Example: 1200 and 1000 give 200.
                var theposition = DataPool.GetDoubleValue(security, QuoteFields.position);
                var preposition = DataPool.GetDoubleValue(security, QuoteFields.pre_posistion);
                var positionincreaseDaily = theposition - preposition;
                return positionincreaseDaily;
            }
            catch (Exception ex)
            {
                return double.NaN;
            }
        }

        public Model.QuoteField GetCalcField()
        {

            return calc_field;
        }

    }
}
