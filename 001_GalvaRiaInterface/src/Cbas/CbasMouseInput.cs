namespace GalvaRia.Interface.Cbas;

/// <summary>
/// CBAS Mouse 세부 조건과 비교하기 위한 마우스 입력 표현이다.
/// </summary>
public sealed class CbasMouseInput {
    /// <summary>
    /// 특별한 버튼이나 휠 입력이 없는 대기 이벤트를 나타낸다.
    /// </summary>
    public static CbasMouseInput None { get; } = new();

    /// <summary>
    /// 단일 클릭 이벤트다.
    /// </summary>
    public static CbasMouseInput Click { get; } = new() { LeftAction = CbasMouseLeftAction.Click };

    /// <summary>
    /// 더블 클릭 이벤트다.
    /// </summary>
    public static CbasMouseInput DoubleClick { get; } = new() { LeftAction = CbasMouseLeftAction.DoubleClick };

    /// <summary>
    /// 호버 이벤트다.
    /// </summary>
    public static CbasMouseInput Hover { get; } = new() { LeftAction = CbasMouseLeftAction.Hover };

    /// <summary>
    /// 위 방향 휠 이벤트다.
    /// </summary>
    public static CbasMouseInput WheelUp { get; } = new() { WheelDirection = CbasMouseWheelDirection.Up };

    /// <summary>
    /// 아래 방향 휠 이벤트다.
    /// </summary>
    public static CbasMouseInput WheelDown { get; } = new() { WheelDirection = CbasMouseWheelDirection.Down };

    /// <summary>
    /// 우측 버튼 클릭 이벤트다.
    /// </summary>
    public static CbasMouseInput RightButton { get; } = new() { RightClick = true };

    /// <summary>
    /// 단일 클릭, 더블 클릭, 호버 계열 입력이다.
    /// </summary>
    public CbasMouseLeftAction LeftAction { get; init; }

    /// <summary>
    /// 휠 이벤트의 방향이다.
    /// </summary>
    public CbasMouseWheelDirection WheelDirection { get; init; }

    /// <summary>
    /// 우측 버튼 클릭 여부다.
    /// </summary>
    public bool RightClick { get; init; }
}
