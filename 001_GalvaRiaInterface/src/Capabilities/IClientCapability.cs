namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// 客户端能力定义 - 包含描述符和执行逻辑
/// </summary>
public interface IClientCapability
{
    /// <summary>
    /// 能力描述符
    /// </summary>
    CapabilityDescriptor Descriptor { get; }

    /// <summary>
    /// 请求类型
    /// </summary>
    Type RequestType { get; }

    /// <summary>
    /// 执行能力
    /// </summary>
    Task<CapabilityResult> ExecuteAsync(
        object request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// 类型化的客户端能力接口
/// </summary>
public interface IClientCapability<in TRequest> : IClientCapability
{
    /// <summary>
    /// 类型安全的执行方法
    /// </summary>
    Task<CapabilityResult> ExecuteAsync(
        TRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}
