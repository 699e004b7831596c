/*
 * Maps a security's sign field to "是" or "否", with "--" when the field cannot be read.
 */
using System;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorIsEarning : CalculatorBase, ICalculatorInterface
    {
        public CalculatorIsEarning():base(QuoteFields.IsEarning,
                            new QuoteField[] { QuoteFields.sign })
        {

        }

        public object Calculator(Security security)
        {
            //先做异常处理

            try
            {
                // A null sign makes ToString throw, and the empty catch turns that into "--"; an
                // empty string also ends at "--". Only the eighth character is checked: it gives
                // "否" when it is "U", and "是" for shorter strings or any other character.
                string strValue = DataPool.GetValue(security, QuoteFields.sign).ToString();
                if (!string.IsNullOrEmpty(strValue))
                {
                    if (strValue.Length >= 8 && strValue.Substring(7, 1) == "U")
                    {
                        return "否";
                    }
                    return "是";
                }
            }
            catch (Exception)
            {
            }
            return "--";
        }

        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
