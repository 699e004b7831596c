namespace GalvaRia.Interface.Cbas;

/// <summary>
/// CBAS 이벤트를 Adapter로 보고하기 위한 표현 중립 모델이다.
/// </summary>
public sealed class CbasEventReport {
    /// <summary>
    /// Shared empty instances back the defaults, so a report built without these fields gets an
    /// empty list rather than null and allocates nothing. Every such report shares the same list.
    /// </summary>
    private static readonly IReadOnlyList<string> EmptyPathSegments = [];
    /// <summary>
    /// A Dictionary typed as read-only is still the same object for all reports, so it must never
    /// be cast back and filled.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyExtraFields = new Dictionary<string, string>();

    /// <summary>
    /// 이벤트 종류다.
    /// </summary>
    public CbasEventKind Kind { get; init; }

    /// <summary>
    /// 경로 이벤트의 탐색 방식이다.
    /// </summary>
    public bool IsRightNow { get; init; }

    /// <summary>
    /// 이벤트 발생 시각(Unix 초)이다.
    /// </summary>
    public long OccurredAtUnixTimeSeconds { get; init; }

    /// <summary>
    /// 상대 경로 세그먼트 목록이다.
    /// </summary>
    public IReadOnlyList<string> PathSegments { get; init; } = EmptyPathSegments;

    /// <summary>
    /// 이벤트별 보조 필드다.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraFields { get; init; } = EmptyExtraFields;

    /// <summary>
    /// 키보드 이벤트의 컨트롤/쉬프트/알트 상태와 Core 키 이름이다.
    /// </summary>
    public CbasKeyInput KeyInput { get; init; } = CbasKeyInput.None;

    /// <summary>
    /// 마우스 이벤트의 입력 종류다.
    /// </summary>
    public CbasMouseInput MouseInput { get; init; } = CbasMouseInput.None;

    /// <summary>
    /// 테마 변경 이벤트의 대상 테마 이름이다.
    /// </summary>
    public string ThemeName { get; init; } = string.Empty;
}
