/*
 * Holds a strategy research request: an optional goal plus defaults for universe, bar period and
 * count, contract cap and comma-separated candidate strategies.
 */
namespace GalvaRia.Capabilities.Strategy
{
    public sealed class StrategyResearchWorkflowCapabilityRequest
    {
        public string? Goal { get; set; }

        public string Universe { get; set; } = "main";

        public string Period { get; set; } = "1d";

        public int Count { get; set; } = 100;

        public int MaxContracts { get; set; } = 30;

        public string CandidateStrategies { get; set; } = "ma_cross,breakout,rsi_reversion";
    }
}
