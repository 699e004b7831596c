/*
 * Pairs a contract code string with an integer offset value.
 */
namespace GalvaRia.Business.DiyArbitrage
{
    public class ContractTickOffset
    {
        public string ContractCode { get; set; }
        public int Offset { get; set; }
    }
}
