/*
 * Adds a widget to a workspace page by handing the request to an injected widget port, and reports
 * the host's answer as a capability result. ExecuteAsync rejects a blank widget key itself, then
 * passes the key, the optional page key and the cancellation token to the port. It maps the port's
 * success flag and message onto a failed or successful result. Any check beyond the blank key is
 * left to the port.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

public sealed class AddWidgetCapability : ClientCapabilityBase<AddWidgetCapabilityRequest>
{
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_add_widget",
        "添加组件",
        "layout",
        CapabilityRisk.UiMutation,
        true,
        "在合约、自定义、市场、账户页面或自选页右侧图表区增加一个 Widget；自选页左侧期货/股票/套利来源列表和发现页不是组件布局区。该能力只负责请求宿主添加组件，WidgetKey 校验与真实创建由工作区宿主完成。",
        ["添加一个 K 线图"],
        """{"type":"object","properties":{"widgetKey":{"type":"string"},"pageKey":{"type":"string"},"message":{"type":"string"}}}""");

    public AddWidgetCapability(IWorkspaceWidgetPort workspaceWidgetPort)
    {
        _workspaceWidgetPort = workspaceWidgetPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        AddWidgetCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A whitespace-only key such as "  " also fails here, so the port is never called with it.
        if (string.IsNullOrWhiteSpace(request.WidgetKey))
            return CapabilityResult.Fail("invalid_widget_key", "组件键名不能为空");

        var result = await _workspaceWidgetPort.AddWidgetAsync(
            request.WidgetKey,
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        // On failure the fixed code add_widget_failed is paired with the port's own message.
        if (!result.Success)
            return CapabilityResult.Fail("add_widget_failed", result.Message);

        // On success the request's key and page key (which may be null) are echoed back, and the
        // port's message is used both as the result text and inside the payload.
        return CapabilityResult.Ok(
            result.Message,
            new AddWidgetCapabilityResult(request.WidgetKey, request.PageKey, result.Message));
    }
}
