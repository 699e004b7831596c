/*
 * Payload of HuntGoldResponse: an update-time string and separate lists of tradable, option and
 * arbitrage varieties, any of which may be null.
 */
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    public class VarietyResponse
    {
        public string? updateTime { get; set; }

        public List<HuntGoldVariety>? trade_contract { get; set; }

        public List<HuntGoldOptionVariety>? option { get; set; }

        public List<ArbitrageVarietyModel>? arbitrage { get; set; }
    }
}
