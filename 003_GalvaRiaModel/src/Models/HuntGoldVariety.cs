/*
 * Data shape for one tradable variety, with market and variety names and codes, units, minimum
 * change, price coefficient and trading-time spans; VarietyResponse lists these under
 * trade_contract.
 */
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    public class HuntGoldVariety
    {
        public string? market_name { get; set; }

        public string? market_id { get; set; }

        public string? market_code { get; set; }

        public string? variety_name { get; set; }

        public string? variety_code { get; set; }

        public string? exchange_variety { get; set; }

        public string? price_unit { get; set; }

        public double min_change { get; set; }

        public string? trade_unit { get; set; }
        public double trade_amount { get; set; }

        /// <summary>
        /// A plain double, so a coefficient that is not set reads as 0 rather than null, unlike the
        /// nullable field on HuntGoldOptionVariety.
        /// </summary>
        public double price_coefficient { get; set; }

        public string? new_market_id { get; set; }

        public string? num_market_id { get; set; }

        public List<HuntGoldTradeTime>? trade_time { get; set; }
    }
}
