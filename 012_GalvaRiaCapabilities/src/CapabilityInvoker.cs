/*
 * Runs a capability by id in a fixed order. It looks the id up in the registry, refuses the call
 * when confirmation is required but missing, and executes the capability. It then publishes a
 * "capability.executed" event for successful, non-read-only runs when an event bus was supplied.
 * Lookup and confirmation failures come back as failed result values.
 */
namespace GalvaRia.Capabilities;

/// <summary>
/// 能力执行器。
/// </summary>
/// <remarks>统一处理能力查询、确认门禁、执行结果和事实事件发布，让 AI 工具调用与直接能力调用使用同一条规则。</remarks>
public sealed class CapabilityInvoker : Interface.Capabilities.ICapabilityInvoker
{
    /// <summary>
    /// 能力注册表。
    /// </summary>
    private readonly Interface.Capabilities.ICapabilityRegistry _registry;
    /// <summary>
    /// 能力事件总线。
    /// </summary>
    private readonly Interface.Capabilities.ICapabilityEventBus? _eventBus;

    /// <summary>
    /// 初始化能力执行器。
    /// </summary>
    /// <param name="registry">能力注册表。</param>
    /// <param name="eventBus">能力事件总线；未接入时跳过事实事件发布。</param>
    public CapabilityInvoker(Interface.Capabilities.ICapabilityRegistry registry, Interface.Capabilities.ICapabilityEventBus? eventBus = null)
    {
        _registry = registry;
        _eventBus = eventBus;
    }

    /// <summary>
    /// 调用指定能力。
    /// </summary>
    /// <param name="capabilityId">能力标识。</param>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public async Task<Interface.Capabilities.CapabilityResult> InvokeAsync(
        string capabilityId,
        object? request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Lookup comes first, so an unknown id fails with capability_not_found before confirmation
        // is checked; the registry decides how ids are matched.
        var capability = _registry.Find(capabilityId);
        if (capability is null)
        {
            return Interface.Capabilities.CapabilityResult.Fail("capability_not_found", $"未找到客户端能力 {capabilityId}");
        }

        // The gate is checked before execution, so a capability flagged RequiresConfirmation is
        // not run unless the context has IsConfirmed set.
        if (capability.Descriptor.RequiresConfirmation && !context.IsConfirmed)
        {
            return Interface.Capabilities.CapabilityResult.Fail("capability_confirmation_required", "该能力需要确认后才能执行");
        }

        var result = await capability.ExecuteAsync(request, context, cancellationToken).ConfigureAwait(false);
        // Only successful runs of capabilities whose risk is not ReadOnly are published; failed
        // results and read-only capabilities produce no event, and a null bus skips publishing.
        if (_eventBus is not null && result.Success && capability.Descriptor.Risk != Interface.Capabilities.CapabilityRisk.ReadOnly)
        {
            // The event records the descriptor's id rather than the capabilityId argument, the
            // result message, and a local-time DateTime.Now timestamp.
            _eventBus.Publish(new Interface.Capabilities.CapabilityEvent(
                "capability.executed",
                capability.Descriptor.Id,
                context.Source,
                result.Message,
                DateTime.Now,
                context.TraceId));
        }

        return result;
    }
}
