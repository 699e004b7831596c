/*
 * Computes the gap between a stock index future and its spot index. It reads the future's latest
 * price, picks a spot index by the contract code's first two letters, and returns spot minus
 * future. The constructor registers latest as the calculator's own input. It also registers the
 * five spot securities with latest, so the pool can hold their prices when Calculator reads them.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters;

class CalculatorFuturesPriceDiff : GalvaRia.QuoteCenter.Calculators.CalculatorBase,
    GalvaRia.QuoteCenter.Calculators.ICalculatorInterface
{
    /// <summary>
    /// These are the spot index securities, and all five are registered in the constructor;
    /// Calculator reads only HS300 directly and builds new Security objects from code strings for
    /// the other lookups.
    /// </summary>
    Security HS300 = new Security("USHI1B0016");
    Security ZZ500 = new Security("USHI1B0905");
    Security CSI300 = new Security("USZI399300");
    Security ZZ1000 = new Security("USHI1B0852");
    Security ZZ_CSI300 = new Security("USzi399330");

    public CalculatorFuturesPriceDiff() : base(QuoteFields.futures_price_diff, new[]
    {
        QuoteFields.latest, //最新价格(最新的价格)
    })
    {
        var info = new GalvaRia.QuoteCenter.Calculators.CalculatorReleatedCodeInfo();
        info.Securities = new[]
        {
            HS300, ZZ500, ZZ1000, CSI300, ZZ_CSI300
        };
        info.Fields = new[] { QuoteFields.latest };
        RegestorReleatedCodeInfo(info);
    }

    public object Calculator(Security currentSecurity)
    {
        try
        {
            if (!currentSecurity.Market.Equals(Markets.IndexFuture))
                return double.NaN; //非股指期都是空的

            var latest_futures_price = DataPool.GetValue(currentSecurity, QuoteFields.latest);
            double latest_stock_price = 0;
            // A code shorter than two characters makes Substring throw, which lands in the catch
            // and yields NaN; any prefix not listed below also gives NaN.
            if (currentSecurity.Code.ToString().Substring(0, 2) == "IH") //上证50期货对应现货指数
                latest_stock_price = (double)DataPool.GetValue(HS300, QuoteFields.latest);
            else if (currentSecurity.Code.ToString().Substring(0, 2) == "IC") //中证500期货对应现货指数
                latest_stock_price =
                    (double)DataPool.GetValue(new Security("USHI1B0905"), QuoteFields.latest);
            else if (currentSecurity.Code.ToString().Substring(0, 2) == "IM") //中证1000期货对应现货指数
                latest_stock_price =
                    (double)DataPool.GetValue(new Security("USHI1B0852"), QuoteFields.latest);
            else if (currentSecurity.Code.ToString().Substring(0, 2) ==
                     "IF") //沪深300期货对应现货指数
                latest_stock_price =
                    (double)DataPool.GetValue(new Security("USZI399300"), QuoteFields.latest);
            else if (currentSecurity.Code.ToString().Substring(0, 2) == "IZ")
                latest_stock_price =
                    (double)DataPool.GetValue(new Security("USZI399330"), QuoteFields.latest);
            else
                return double.NaN;

            // The result is spot minus future, e.g. spot 4000.0 and future 3990.0 give 10.0; any
            // exception from reading or casting a value is caught and returned as NaN.
            return latest_stock_price - (double)latest_futures_price;
        }
        catch (Exception e)
        {
            return double.NaN;
        }
    }

    public QuoteField GetCalcField()
    {
        return calc_field;
    }
}
