/*
 * Produces a security's bid order count by fallback. It returns the pool's bid_count if that is a
 * number, otherwise all_buy_count, otherwise the sum of the ten per-level bid counts. The result
 * field is bid_count itself, which is also the first of its inputs.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using static GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.QuoteCenter.Calculators;

public class CalculatorSecurityBidCount : CalculatorBase, ICalculatorInterface
{
    readonly QuoteField[] levelBidCountFields =
        new[]{bid_count_1, bid_count_2, bid_count_3, bid_count_4, bid_count_5, bid_count_6, bid_count_7, bid_count_8, bid_count_9, bid_count_10};

    public CalculatorSecurityBidCount() : base(bid_count, new[]
    {
        bid_count, //委买笔数 券商行情服务器给出数据
        all_buy_count, //总报盘量（限价单）量
        bid_count_1,//价差 1档委买订单总笔数
        bid_count_2,//价差 2档委买订单总笔数
        bid_count_3,//价差 3档委买订单总笔数
        bid_count_4,//价差 4档委买订单总笔数
        bid_count_5,//价差 5档委买订单总笔数
        bid_count_6,//价差 6档委买订单总笔数
        bid_count_7,//价差 7档委买订单总笔数
        bid_count_8,//价差 8档委买订单总笔数
        bid_count_9,//价差 9档委买订单总笔数
        bid_count_10//价差10档委买订单总笔数
    })
    {
    }

    public object Calculator(Security security)
    {
        try
        {
            var value = DataPool.GetValue(security, bid_count).ValueAsDouble();
            if (!double.IsNaN(value))
                return value;
            value = DataPool.GetValue(security, all_buy_count).ValueAsDouble();
            if (!double.IsNaN(value))
                return value;
            // NaN levels are skipped, e.g. levels of 3, NaN and 5 give 8; if every level is NaN
            // the result is 0, not NaN.
            double sum = 0;
            foreach (var field in levelBidCountFields)
            {
                value = DataPool.GetValue(security, field).ValueAsDouble();
                if (!double.IsNaN(value))
                    sum += value;
            }

            return sum;
        }
        catch (Exception e)
        {
        }

        // Reached only after an exception from one of the pool reads.
        return double.NaN;
    }

    public QuoteField GetCalcField()
    {
        return calc_field;
    }
}
