namespace GalvaRia.Interface.Chart;

/// <summary>
/// GalvaRia 차트에 기본으로 통합되지 않는 특수 보조지표를 전달하는 값 객체다.
/// </summary>
public readonly record struct SpecialIndicatorTitleLine(
    string Name,
    string ColorKey,
    double[] Values,
    IndicatorDrawType DrawType = IndicatorDrawType.Curve);
