/*
 * Reads widget state for the current or a named page without changing anything, so no confirmation
 * is required. The page key is forwarded unchecked, and whatever JSON text the port returns is
 * handed back to the caller.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

public sealed class WidgetGetStateCapability : ClientCapabilityBase<WidgetGetStateCapabilityRequest>
{
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    public WidgetGetStateCapability(IWorkspaceWidgetPort workspaceWidgetPort)
    {
        _workspaceWidgetPort = workspaceWidgetPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "widget_get_state",
        DisplayName: "读取控件状态",
        Category: "widget",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取当前或指定页面的 Widget 类型、实例和控件自身状态，用于确认目标控件、周期或 instanceHint；不返回底层行情、交易、完整布局几何或表格业务数据，精细布局使用 layout_inspect。",
        Examples: new[] { "读取当前页面所有 Widget 状态", "确认当前页面有几个 ComboChart" },
        OutputSchema: """{"type":"object","properties":{"widgets":{"type":"array","items":{"type":"object"}}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        WidgetGetStateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var stateJson = await _workspaceWidgetPort.GetWidgetStateJsonAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        // stateJson is placed as-is under "widgets". It is not parsed or filtered here.
        return CapabilityResult.Ok("已读取 Widget 状态", new { widgets = stateJson });
    }
}
