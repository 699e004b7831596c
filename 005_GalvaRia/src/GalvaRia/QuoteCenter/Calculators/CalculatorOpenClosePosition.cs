/*
 * Labels a trade as an opening, closing or turnover type, using the sign of the position increase
 * and the volclass value. It returns the label as a string.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorOpenClosePosition : CalculatorBase, ICalculatorInterface {
        public CalculatorOpenClosePosition() : base(QuoteFields.open_close_position,
            new QuoteField[]{
                QuoteFields.position_increase,
                QuoteFields.volclass
                })
        {
        }

        public object Calculator(Security security) {
            try {
                double j = Convert.ToDouble(DataPool.GetValue(security, QuoteFields.position_increase));
                double p = Convert.ToDouble(DataPool.GetValue(security, QuoteFields.volclass));
                object prevClose = DataPool.GetValue(security, QuoteFields.prev_close);//前收价
                string result = string.Empty;
                //开仓
                if (j > 0) {
                    //双开
                    if (p == 0) {
                        // On a rising position, volclass 0 gives 双开. Volclass 4 or more gives 多开,
                        // and so does NaN, since !(p < 4) is then true; anything below 4 gives 空开.
                        // Example: an increase of 5 with volclass 2 gives 空开.
                        result = "双开";
                    }
                    else if (!(p < 4)) {
                        result = "多开";
                    }
                    else {
                        result = "空开";
                    }
                }
                //平仓
                else if (j < 0) {
                    //平仓
                    if (p == 0) {
                        // On a falling position the mapping flips: volclass 0 gives 双平, 4 or more
                        // gives 空平, and below 4 gives 多平.
                        result = "双平";
                    }
                    else if (!(p < 4)) {
                        result = "空平";
                    } else {
                        result = "多平";
                    }
                }
                //换手
                else {
                    // A zero increase is labelled 换手, and so is a NaN one, since it fails both
                    // comparisons.
                    result ="换手";
                }
                return result;
            } catch (Exception) {
                return double.NaN;
            }
        }

        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
