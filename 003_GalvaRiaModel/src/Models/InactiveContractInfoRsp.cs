/*
 * Response envelope carrying a list of InactiveContractInfo entries with string code and msg
 * fields.
 */
using System.Collections.Generic;
namespace GalvaRia.Model.Models
{
    public class InactiveContractInfoRsp
    {
        public List<InactiveContractInfo> data { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
    }
}
