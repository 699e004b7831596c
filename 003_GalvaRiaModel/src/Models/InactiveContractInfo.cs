/*
 * String fields for one contract: variety, contract_code, ifind_code and market_id.
 */
namespace GalvaRia.Model.Models
{
    public class InactiveContractInfo
    {
        public string variety { get; set; }
        public string contract_code { get; set; }
        public string ifind_code { get; set; }
        public string market_id { get; set; }
    }
}
