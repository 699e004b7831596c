using GalvaRia.Model;
using GalvaRia.ServiceBase.Http;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Misc;
using GalvaRia.Util.OrderRecord;

namespace GalvaRia.Business.DiyArbitrage
{
    /// <summary>
    /// Settings for the passive leg. The defaults are None with zero seconds and ticks.
    /// </summary>
    public class UnInitiativeLegRiskAttach
    {
        public UnInitiativeLegRiskAttachType RiskAttachType { get; set; }
        public int OrderNotFilledSeconds { get; set; }
        public int TickOffset { get; set; }
    }
}
