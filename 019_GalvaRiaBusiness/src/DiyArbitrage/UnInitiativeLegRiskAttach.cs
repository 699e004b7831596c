/*
 * Holds the UnInitiativeRiskAttach type plus OrderNotFilledSeconds and TickOffset, which are None
 * and zero by default.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.DiyArbitrage
{
    public class UnInitiativeLegRiskAttach
    {
        public UnInitiativeLegRiskAttachType RiskAttachType { get; set; }
        public int OrderNotFilledSeconds { get; set; }
        public int TickOffset { get; set; }
    }
}
