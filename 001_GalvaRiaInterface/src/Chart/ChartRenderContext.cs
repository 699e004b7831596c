using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 차트 렌더링 시 필요한 컨텍스트 정보를 캡슐화하는 클래스
/// </summary>
public class ChartRenderContext
{
    /// <summary>
    /// 차트 영역 (PlotArea)
    /// </summary>
    public Rect PlotArea { get; init; }

    /// <summary>
    /// 메인 차트 여부 (false면 보조차트)
    /// </summary>
    public bool IsMainChart { get; init; }

    /// <summary>
    /// 보조차트 인덱스 (메인차트는 -1, 보조차트는 0부터)
    /// </summary>
    public int SubChartIndex { get; init; } = -1;

    /// <summary>
    /// 드로잉 지표가 표시되는 보조차트 ID
    /// </summary>
    public string DrawingIndicatorId { get; init; } = string.Empty;

    /// <summary>
    /// 드로잉 지표 차트 키(code_period)
    /// </summary>
    public string DrawingIndicatorKey { get; init; } = string.Empty;

    /// <summary>
    /// Y축 변환기
    /// </summary>
    public IYAxisConverter YAxisConverter { get; init; } = default!;

    /// <summary>
    /// 보조지표 Y축 변환기 (같은 ChartLayout에서 파생)
    /// </summary>
    public IYAxisConverter? SecondaryYAxisConverter { get; init; }

    /// <summary>
    /// 상승 캔들 채움 브러시
    /// </summary>
    public IBrush IndicatorRiseBrush { get; init; } = default!;

    /// <summary>
    /// 하락 캔들 채움 브러시
    /// </summary>
    public IBrush IndicatorFallBrush { get; init; } = default!;
}
