namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 실시간 추세 틱 병합의 mutation 결과입니다.
/// </summary>
public readonly record struct TrendRealtimeMergeResult(
    bool HasChanges,
    bool HasNewPoint,
    int UpdatedIndex);
