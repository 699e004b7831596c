using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    /// <summary>
    /// Trading status of one contract, pushed as the data of a TradeMsg of type InstrumentStatus;
    /// the trade caller keeps the latest status per code.
    /// </summary>
    public class ContractStatusClass
    {
        public string Code { get; set; } = string.Empty;
        public Exchange_F Exchange { get; set; }
        public TradeStatus Status { get; set; }
    }
}
