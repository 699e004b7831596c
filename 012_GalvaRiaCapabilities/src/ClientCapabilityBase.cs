namespace GalvaRia.Capabilities;

/// <summary>
/// 客户端能力基础类型。
/// </summary>
/// <typeparam name="TRequest">能力请求类型。</typeparam>
/// <remarks>基础类型负责把通用能力调用转换为具体请求类型，降低 MCP 工具和客户端运行时的重复转换代码。</remarks>
public abstract class ClientCapabilityBase<TRequest> : Interface.Capabilities.IClientCapability<TRequest>
{
    /// <summary>
    /// 能力描述信息。
    /// </summary>
    public abstract Interface.Capabilities.CapabilityDescriptor Descriptor { get; }

    /// <summary>
    /// 请求类型。
    /// </summary>
    public Type RequestType => typeof(TRequest);

    /// <summary>
    /// 执行能力调用。
    /// </summary>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(object? request, Interface.Capabilities.CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // A type pattern never matches null, so a null request or one of another type fails here
        // with invalid_capability_request instead of throwing.
        if (request is not TRequest typedRequest)
        {
            return Task.FromResult(Interface.Capabilities.CapabilityResult.Fail("invalid_capability_request", $"能力 {Descriptor.Id} 需要请求类型 {typeof(TRequest).Name}"));
        }

        // typedRequest is statically TRequest, so this binds to the abstract typed overload and
        // does not re-enter the object overload.
        return ExecuteAsync(typedRequest, context, cancellationToken);
    }

    /// <summary>
    /// 执行能力调用。
    /// </summary>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public abstract Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(TRequest request, Interface.Capabilities.CapabilityExecutionContext context, CancellationToken cancellationToken = default);
}
