/*
 * Exposes the host's add-widget operation as a confirmable client capability. The request's
 * WidgetKey must have content; it then goes with the optional PageKey to the workspace widget
 * port, and the port's success flag and message become the capability result. Whether the key is
 * valid, and the actual creation of the widget, are left to the port.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>添加组件的客户端能力</summary>
public sealed class AddWidgetCapability : ClientCapabilityBase<AddWidgetCapabilityRequest>
{
    /// <summary>
    /// Port that performs the addition; it is assigned once in the constructor.
    /// </summary>
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("layout.add-widget", "添加组件", "layout", CapabilityRisk.Confirm, requiresConfirmation: true,
        "在合约、自定义、市场、账户页面或自选页右侧图表区增加一个 Widget；自选页左侧期货/股票/套利来源列表和发现页不是组件布局区。该能力只负责请求宿主添加组件，WidgetKey 校验与真实创建由工作区宿主完成。",
        ["添加一个 K 线图"],
        "{\"type\":\"object\",\"properties\":{\"widgetKey\":{\"type\":\"string\"},\"pageKey\":{\"type\":\"string\"},\"message\":{\"type\":\"string\"}}}");

    /// <summary>构造添加组件能力</summary>
    public AddWidgetCapability(IWorkspaceWidgetPort workspaceWidgetPort) => _workspaceWidgetPort = workspaceWidgetPort;

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(AddWidgetCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only keys stop here, so the port is never called with them.
        if (string.IsNullOrWhiteSpace(request.WidgetKey))
        {
            return CapabilityResult.Fail("invalid_widget_key", "组件键名不能为空");
        }

        var result = await _workspaceWidgetPort.AddWidgetAsync(request.WidgetKey, request.PageKey, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // The port's message becomes the failure text under a fixed error code.
            return CapabilityResult.Fail("add_widget_failed", result.Message);
        }

        // On success the same port message is both the result text and the preview payload's
        // message.
        return CapabilityResult.Ok(result.Message, new AddWidgetCapabilityResult(request.WidgetKey, request.PageKey, result.Message));
    }
}
