using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Business.AI;

/// <summary>
/// Runs an AI tool by name: "workflow.plan" through the workflow pack catalog, every other name
/// through the client capability of that id. Arguments are bound strictly to the capability's
/// request type (the confirmMutatingTool flag that mutating schemas offer is taken out first), and
/// the capability invoker applies its confirmation gate. A mutating capability also needs the
/// context to allow mutating tools.
/// </summary>
public sealed class DefaultToolInvoker : IToolInvoker
{
    private readonly ICapabilityRegistry _capabilityRegistry;
    private readonly ICapabilityInvoker _capabilityInvoker;

    public DefaultToolInvoker(ICapabilityRegistry capabilityRegistry, ICapabilityInvoker capabilityInvoker)
    {
        _capabilityRegistry = capabilityRegistry ?? throw new ArgumentNullException(nameof(capabilityRegistry));
        _capabilityInvoker = capabilityInvoker ?? throw new ArgumentNullException(nameof(capabilityInvoker));
    }

    public async Task<AICommandResult> InvokeAsync(
        string toolName,
        string argumentsJson,
        AIExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(toolName))
            return AICommandResult.Fail("tool_not_found", "缺少工具名。");

        if (string.Equals(toolName, CapabilityCatalog.WorkflowPlan, StringComparison.OrdinalIgnoreCase))
            return CallaTro.CallaTroWorkflowPackCatalog.ExecutePlanAsync(argumentsJson);

        // Blocked capabilities are never run, as the command catalog never lists them.
        if (CapabilityCatalog.IsAgentExecutionBlocked(toolName))
            return AICommandResult.Fail("tool_blocked", $"工具 {toolName} 不允许由 AI 调用。");

        var capability = _capabilityRegistry.Find(toolName);
        if (capability is null)
            return AICommandResult.Fail("tool_not_found", $"未找到工具: {toolName}");

        if (capability.Descriptor.Risk != CapabilityRisk.ReadOnly && !context.AllowMutatingTools)
            return AICommandResult.Fail("mutating_tools_disabled", "当前会话未开放修改类工具。");

        object? request;
        try
        {
            request = CapabilityRequestBinder.Bind(capability.RequestType, WithoutConfirmationFlag(argumentsJson));
        }
        catch (JsonException ex)
        {
            return AICommandResult.Fail("invalid_tool_arguments", $"{toolName} 的参数无效：{ex.Message}");
        }

        if (request is null)
            return AICommandResult.Fail("invalid_tool_arguments", $"{toolName} 的参数无效。");

        var result = await _capabilityInvoker.InvokeAsync(
                capability.Descriptor.Id,
                request,
                new CapabilityExecutionContext("ai", context.UserId, context.IsUserConfirmed, context.TraceId),
                cancellationToken)
            .ConfigureAwait(false);
        return new AICommandResult
        {
            Success = result.Success,
            Message = result.Message,
            ErrorCode = result.ErrorCode,
            Data = result.Data,
            ContextMetadata = result.ContextMetadata
        };
    }

    /// <summary>
    /// Removes a top-level confirmMutatingTool member, which confirms the call rather than belonging
    /// to the request; any other text is returned as it came.
    /// </summary>
    private static string? WithoutConfirmationFlag(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson)
            || !argumentsJson.Contains(CapabilityInputSchemaGenerator.ConfirmMutatingToolProperty, StringComparison.Ordinal))
            return argumentsJson;

        if (JsonNode.Parse(argumentsJson) is not JsonObject arguments)
            return argumentsJson;
        arguments.Remove(CapabilityInputSchemaGenerator.ConfirmMutatingToolProperty);
        return arguments.ToJsonString();
    }
}
