/*
 * Holds one broker's settings for condition orders: three identifier strings, two 1/0 support
 * flags, a "market" or "trade" type string and the order gateway address.
 */
namespace GalvaRia.Model.Models
{
    /// <summary>
    /// 条件单交易对接券商信息
    /// </summary>
    public class ConditionItem
    {
        public string company_id { get; set; }
        public string qs_id { get; set; }
        public string wt_id { get; set; }
        //券商是否支持止盈止损，1支持止盈止损，0不支持止盈止损
        public int can_stop { get; set; }
        //券商是否支持条件单，1支持条件单，0不支持条件单
        public int can_condition { get; set; }
        //"market" or "trade"
        public string condition_type { get; set; }
        //条件单下单url地址
        public string gateway_address { get; set; }
    }
}
