using System.Collections.Generic;

namespace GalvaRia.Model.Models
{



    /// <summary>
    /// Property names follow the backend field names in snake_case, so renaming them can break
    /// serialization.
    /// </summary>
    public class ArbitrageVarietyModel
    {
        /// <summary>
        /// 市场ID	Character	20	xh_fxhy
        /// </summary>
        public string market_code { get; set; }

        /// <summary>
        ///品种ID	Character	20	创	
        /// </summary>
        public string variety_code { get; set; }

        /// <summary>
        ///交易所品种	Character	128	1804
        /// </summary>
        public string exchange_variety { get; set; }

        /// <summary>
        /// 品种名称	Character	20	甘汽油
        /// </summary>
        public string variety_name { get; set; }

        /// <summary>
        /// 报价单位	Character	20	元
        /// </summary>
        public string price_unit { get; set; }

        /// <summary>
        /// 价格系数	float			16
        /// </summary>
        public double price_coefficient { get; set; }

        /// <summary>
        /// 交易单位	Character	20	公斤/吨
        /// </summary>
        public string trading_unit { get; set; }

        /// <summary>
        /// 手数	float			16
        /// </summary>
        public double trade_amount { get; set; }

        /// <summary>
        /// 最小变动	float			8
        /// </summary>
        public double min_change { get; set; }

        /// <summary>
        ///市场ID	Character	10	xh_dsfz
        /// </summary>
        public string market_id { get; set; }

        /// <summary>
        /// 新市场ID	Character	10	xh_dsfz
        /// </summary>
        public string new_market_id { get; set; }

        /// <summary>
        /// 新市场ID	Character	10	xh_dsfz
        /// </summary>
        public string num_market_id { get; set; }
        /// <summary>
        /// 交易时间
        /// </summary>
        public List<HuntGoldTradeTime> trade_time { get; set; }

    }
}
