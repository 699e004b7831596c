namespace GalvaRia.Capabilities.Decision;

/// <summary>
/// market_mark 평가 계산 결과입니다.
/// </summary>
public sealed record DecisionOutcomeEvaluationResult(
    DecisionMarketMarkOutcome Outcome,
    DecisionOutcomeQuality Quality,
    long VerifiedAtMs);
