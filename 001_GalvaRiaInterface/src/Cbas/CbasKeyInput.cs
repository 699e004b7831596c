namespace GalvaRia.Interface.Cbas;

/// <summary>
/// CBAS Key 세부 조건과 비교하기 위한 키 입력 표현이다.
/// </summary>
public sealed class CbasKeyInput {
    /// <summary>
    /// 아무 키도 지정되지 않은 입력을 나타낸다.
    /// </summary>
    public static CbasKeyInput None { get; } = new();

    /// <summary>
    /// GalvaRia Core 키 이름이다. 표현층은 이 이름을 Avalonia Key로 변환한다.
    /// </summary>
    public string KeyValue { get; init; } = string.Empty;

    /// <summary>
    /// Ctrl 수정자 상태를 나타낸다.
    /// </summary>
    public bool CtrlPress { get; init; }

    /// <summary>
    /// Shift 수정자 상태를 나타낸다.
    /// </summary>
    public bool ShiftPress { get; init; }

    /// <summary>
    /// Alt 수정자 상태를 나타낸다.
    /// </summary>
    public bool AltPress { get; init; }
}
