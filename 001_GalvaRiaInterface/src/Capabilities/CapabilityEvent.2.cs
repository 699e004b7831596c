namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// 기능 실행을 관측하기 위한 최소 이벤트 형태다.
/// </summary>
public sealed record CapabilityEvent(
    string Type,
    string CapabilityId,
    string Source,
    string Message,
    DateTime Timestamp,
    string? TraceId = null)
{
    /// <summary>
    /// 기능 실행 결과를 뜻하는 이벤트 종류다.
    /// </summary>
    public const string CapabilityExecutedType = "capability.executed";
}
