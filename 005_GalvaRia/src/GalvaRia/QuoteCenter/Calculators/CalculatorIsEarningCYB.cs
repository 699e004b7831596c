/*
 * Maps a security's stock_type field to "是", "否" or "--" using the last decimal digit of its
 * integer value.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorIsEarningCYB : CalculatorBase, ICalculatorInterface
    {
        public CalculatorIsEarningCYB() : base(QuoteFields.IsEarningCYB,
                            new QuoteField[] { QuoteFields.stock_type })
    {

        }

        public object Calculator(Security security)
        {
            //先做异常处理

            try
            {
                object dataPoolValue = DataPool.GetValue(security, QuoteFields.stock_type);
                if (dataPoolValue == null)
                {
                    return "--";
                }
                String strValue = dataPoolValue.ToString();
                int tValue = 0;
                // A value that does not parse as Int32 falls through to "--". The digit is tValue
                // % 10, so 21 gives 1 and "否", 32 gives 2 and "是". Any other digit, including
                // negative remainders such as -11 % 10 = -1, yields "--".
                if (Int32.TryParse(strValue, out tValue))
                    switch (tValue % 10)
                    {
                        case 1:
                            return "否";
                        case 2:
                            return "是";
                    }

            }
            catch(Exception) {}
            return "--";
        }

        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
