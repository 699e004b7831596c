namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Outcome of MarketCapabilityMath.EvaluateFactorConditions for one candidate: every condition
/// passed, one failed, or a field it needs is missing so it could not be checked.
/// </summary>
internal enum FactorConditionEvaluation
{
    Match,
    NoMatch,
    Unevaluable
}
