namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// 能力执行上下文，由调用入口注入，用于审计和确认校验。
/// </summary>
public sealed record CapabilityExecutionContext(
    string Source,
    string? Caller = null,
    bool IsConfirmed = false,
    string? TraceId = null)
{
    /// <summary>
    /// 快捷工厂方法：AI 执行场景。
    /// </summary>
    public static CapabilityExecutionContext FromAi(bool isConfirmed = true) => new CapabilityExecutionContext(
        Source: "ai",
        IsConfirmed: isConfirmed);
}
