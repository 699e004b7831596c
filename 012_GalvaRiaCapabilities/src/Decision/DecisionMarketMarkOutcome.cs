namespace GalvaRia.Capabilities.Decision;

/// <summary>
/// 시세 기준 실현 결과를 KERNEL result 이벤트의 outcome으로 전달하는 표현입니다.
/// </summary>
public sealed record DecisionMarketMarkOutcome(
    string RealizedReturn,
    string MaxDrawdown,
    string Basis,
    string MaxDrawdownBasis,
    string EntryPrice,
    string MarkPrice,
    long MarkObservedAtMs,
    string ResolvedCode,
    string ResolvedMarket);

/// <summary>
/// 예측 품질 평가 결과입니다.
/// </summary>
public sealed record DecisionOutcomeQuality(
    bool DirectionCorrect,
    string MagnitudeAccuracy,
    string Score,
    string ScoringSchema);
