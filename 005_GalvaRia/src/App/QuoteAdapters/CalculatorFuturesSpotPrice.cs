/*
 * Gives the spot index price that matches an index future. The calculator depends on no fields of
 * the future itself. Instead it registers two groups of spot securities, each with latest, and
 * Calculator picks one by the contract code's prefix and returns its latest price. Securities that
 * are not index futures, codes starting with T and any failure give NaN.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters;

using System.Collections.Generic;
using GalvaRia.QuoteCenter.Calculators;

class CalculatorFuturesSpotPrice : CalculatorBase, ICalculatorInterface
{
    private readonly Security HS300 = new("USHI1B0016");
    private readonly Security ZZ500 = new("USHI1B0905");
    private readonly Security CSI300_INDEX = new("USZI399300");
    private readonly Security ZZ1000 = new("USHI1B0852");
    private readonly Security SZ100 = new("USZI399330");

    /// <summary>
    /// The empty list means none of the future's own fields are inputs; only the spot prices
    /// registered below are.
    /// </summary>
    public CalculatorFuturesSpotPrice() : base(QuoteFields.futures_spot_price, new List<QuoteField>())
    {
        // 依赖的现货指数
        CalculatorReleatedCodeInfo info = new CalculatorReleatedCodeInfo
        {
            Securities = new[] { HS300, ZZ500, ZZ1000 },
            Fields = new[] { QuoteFields.latest }
        };
        RegestorReleatedCodeInfo(info);

        info = new CalculatorReleatedCodeInfo
        {
            Securities = new[] { CSI300_INDEX, SZ100 },
            Fields = new[] { QuoteFields.latest }
        };
        RegestorReleatedCodeInfo(info);
    }

    public object Calculator(Security security)
    {
        try
        {
            if (security.Market.Equals(Markets.IndexFuture)) //期货只有股指期才计算
            {
                double indexPrice = 0;

                // Prefixes IH, IC, IM and IZ map to fixed spot codes, and a code starting with T
                // returns NaN; any other prefix, such as IF2406, falls through to the last branch
                // and reads USZI399300.
                if (security.Code.ToString().Substring(0, 2) == "IH")
                {
                    indexPrice = (double)DataPool.GetValue(new Security("USHI1B0016"), QuoteFields.latest);
                }
                else if (security.Code.ToString().Substring(0, 2) == "IC")
                {
                    indexPrice = (double)DataPool.GetValue(new Security("USHI1B0905"), QuoteFields.latest);
                }
                else if (security.Code.ToString().Substring(0, 2) == "IM")
                {
                    indexPrice = (double)DataPool.GetValue(new Security("USHI1B0852"), QuoteFields.latest);
                }
                else if (security.Code.ToString().Substring(0, 2) == "IZ")
                {
                    indexPrice = (double)DataPool.GetValue(new Security("USZI399330"), QuoteFields.latest);
                }
                else if (security.Code.ToString().Substring(0, 1) == "T") //国债期货价格没有计算价差
                {
                    return Double.NaN;
                }
                else
                {
                    indexPrice = (double)DataPool.GetValue(new Security("USZI399300"), QuoteFields.latest);
                }


                if (IsDouble(indexPrice))
                    return indexPrice;
            }
        }
        catch (Exception e)
        {
        }

        // Reached when the security is not an index future or when an exception was swallowed,
        // e.g. Substring on a code shorter than two characters.
        return double.NaN;
    }

    public QuoteField GetCalcField()
    {
        return calc_field;
    }
}
