/*
 * Applies one configuration change, such as a period switch or a drawing operation, to an existing
 * widget of a given type. Only the widget type and config key are required here. The value, page
 * key and instance hint are passed through to the widget port, which decides whether the change is
 * supported and which instance it lands on. The port's success flag picks between a failure and a
 * result that echoes the request.
 */
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

public sealed class WidgetSetConfigCapability : ClientCapabilityBase<WidgetSetConfigCapabilityRequest>
{
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    public WidgetSetConfigCapability(IWorkspaceWidgetPort workspaceWidgetPort)
    {
        _workspaceWidgetPort = workspaceWidgetPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "widget_set_config",
        DisplayName: "设置控件配置",
        Category: "widget",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "对当前页面指定类型的 Widget 应用配置变更：既可以切换图表周期（ComboChart 支持 period=TICK/逐笔），也可以在支持的图表（TrendChart/CandleChart/ComboChart）上增删画线。调用前先读取 widget_get_state 的 supportedConfigs；ComboChart 处于 Tick 周期时只支持 period，不支持 drawing.* 或 indicator.*。画线走 configKey=\"drawing.add\"，configValue 是 JSON 字符串，形如 {\"toolType\":\"horizontal\",\"anchors\":[{\"time\":\"now\",\"price\":1234.5}]}；toolType 支持 horizontal(水平线)/vertical(垂直线)/straight-line(直线)/ray(射线)/segment(线段)/rectangle(矩形)。删除、清空、显隐分别用 configKey=\"drawing.remove\"（configValue 传画线 id）/\"drawing.clear\"/\"drawing.toggle-visibility\"。同一页面可能同时摆多个同类型 Widget（比如自选页同时有分时和日K两个 ComboChart），此时必须传 instanceHint 精确指定目标实例——先用 widget_get_state 或 context_get_displayed_widgets 读到每个实例的 aiState.period（如 \"TREND\"/\"TICK\"/\"1d\"），把对应值传给 instanceHint；不传时默认落到页面上第一个同类型实例，可能不是你想要的那一个。它只修改已存在控件配置，不新增组件、不改变页面布局，也不切换当前合约。",
        Examples: new[] { "把组合图切到 Tick", "把 K 线图改成 5 分钟", "在分时图上画一条 1234.5 的水平线", "在日K图（instanceHint=\"1d\"）上画一条阻力线" },
        OutputSchema: """{"type":"object","properties":{"widgetTypeKey":{"type":"string"},"configKey":{"type":"string"},"configValue":{"type":"string"},"message":{"type":"string"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        WidgetSetConfigCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The widget type key is the one field used to choose the target widget, so a blank value
        // fails immediately.
        if (string.IsNullOrWhiteSpace(request.WidgetTypeKey))
            return CapabilityResult.Fail("widget_type_required", "必须指定 widgetTypeKey");

        // The config key selects the operation, so a blank value fails before the port is called.
        if (string.IsNullOrWhiteSpace(request.ConfigKey))
            return CapabilityResult.Fail("config_key_required", "必须指定 configKey");

        // ConfigValue is not validated and may be null or empty, as with "drawing.clear".
        // InstanceHint is the last argument, after the cancellation token.
        var result = await _workspaceWidgetPort.SetWidgetConfigAsync(
            request.WidgetTypeKey,
            request.ConfigKey,
            request.ConfigValue,
            request.PageKey,
            cancellationToken,
            request.InstanceHint).ConfigureAwait(false);

        // Every port failure is reported under one error code. Only the port's message tells the
        // failures apart.
        if (!result.Success)
            return CapabilityResult.Fail("widget_config_failed", result.Message);

        // The result echoes the request's type, key and value rather than anything read back from
        // the widget, plus the port's message.
        return CapabilityResult.Ok(result.Message, new WidgetSetConfigCapabilityResult(
            request.WidgetTypeKey,
            request.ConfigKey,
            request.ConfigValue,
            result.Message));
    }
}
