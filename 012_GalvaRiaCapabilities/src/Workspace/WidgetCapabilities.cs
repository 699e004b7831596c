/*
 * Holds two capabilities over the same widget port. One is a read-only call that returns a page's
 * widget state as JSON; the other is a confirmable call that applies a single config key and value
 * to a widget of a given type. The descriptor text directs callers to read state first, to learn
 * the supported configs and the instance hint for pages with several widgets of one type, and only
 * then set config. Neither class keeps state between calls; each request goes straight to the
 * port, and the port's reply becomes the result.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>读取页面控件状态的客户端能力请求</summary>
public sealed class WidgetGetStateCapabilityRequest
{
    /// <summary>控件键名</summary>
    public string? WidgetTypeKey { get; set; }

    /// <summary>页面标题或键名</summary>
    public string? PageKey { get; set; }
}

/// <summary>读取页面 Widget 状态的客户端能力</summary>
public sealed class WidgetGetStateCapability : ClientCapabilityBase<WidgetGetStateCapabilityRequest>
{
    /// <summary>
    /// Widget port used for reading; it is assigned once through the constructor.
    /// </summary>
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("widget.get-state", "读取控件状态", "widget",
        CapabilityRisk.ReadOnly, requiresConfirmation: false,
        "读取当前或指定页面的 Widget 类型、实例和控件自身状态，用于确认目标控件、周期或 instanceHint；不返回底层行情、交易、完整布局几何或表格业务数据，精细布局使用 layout.inspect。",
        ["读取当前页面所有 Widget 状态", "确认当前页面有几个 ComboChart"],
        "{\"type\":\"object\",\"properties\":{\"widgets\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}}}}");

    /// <summary>构造读取控件状态能力</summary>
    public WidgetGetStateCapability(IWorkspaceWidgetPort workspaceWidgetPort) => _workspaceWidgetPort = workspaceWidgetPort;

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(WidgetGetStateCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Only the page key is passed to the port, which returns the state already serialized as a
        // JSON string.
        var json = await _workspaceWidgetPort.GetWidgetStateJsonAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        // The JSON string is wrapped as-is, so the payload's shape is whatever the port produced.
        return CapabilityResult.Ok("已读取 Widget 状态", new JsonPayload<string>(json));
    }
}

/// <summary>设置页面控件配置的客户端能力请求</summary>
public sealed class WidgetSetConfigCapabilityRequest
{
    /// <summary>控件键名，例如 TrendChart</summary>
    public string WidgetTypeKey { get; set; } = "";

    /// <summary>配置项键名</summary>
    public string ConfigKey { get; set; } = "";

    /// <summary>配置项值</summary>
    public string ConfigValue { get; set; } = "";

    /// <summary>页面标题或键名</summary>
    public string? PageKey { get; set; }

    /// <summary>同类型 Widget 实例定位提示</summary>
    public string? InstanceHint { get; set; }
}

/// <summary>设置 Widget 配置的结果预览载荷</summary>
public sealed record WidgetSetConfigCapabilityResult(string WidgetTypeKey, string ConfigKey, string ConfigValue, string Message);

/// <summary>设置页面 Widget 配置的客户端能力</summary>
public sealed class WidgetSetConfigCapability : ClientCapabilityBase<WidgetSetConfigCapabilityRequest>
{
    /// <summary>
    /// Port that locates the target widget and applies the change.
    /// </summary>
    private readonly IWorkspaceWidgetPort _workspaceWidgetPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("widget.set-config", "设置控件配置", "widget",
        CapabilityRisk.Confirm, requiresConfirmation: true,
        "对当前页面指定类型的 Widget 应用配置变更：既可以切换图表周期（ComboChart 支持 period=TICK/逐笔），也可以在支持的图表（TrendChart/CandleChart/ComboChart）上增删画线。调用前先读取 widget.get-state 的 supportedConfigs；ComboChart 处于 Tick 周期时只支持 period，不支持 drawing.* 或 indicator.*。画线走 configKey=\"drawing.add\"，configValue 是 JSON 字符串，形如 {\"toolType\":\"horizontal\",\"anchors\":[{\"time\":\"now\",\"price\":1234.5}]}；toolType 支持 horizontal(水平线)/vertical(垂直线)/straight-line(直线)/ray(射线)/segment(线段)/rectangle(矩形)。删除、清空、显隐分别用 configKey=\"drawing.remove\"（configValue 传画线 id）/\"drawing.clear\"/\"drawing.toggle-visibility\"。同一页面可能同时摆多个同类型 Widget（比如自选页同时有分时和日K两个 ComboChart），此时必须传 instanceHint 精确指定目标实例——先用 widget.get-state 或 context.get-displayed-widgets 读到每个实例的 aiState.period（如 \"TREND\"/\"TICK\"/\"1d\"），把对应值传给 instanceHint；不传时默认落到页面上第一个同类型实例，可能不是你想要的那一个。它只修改已存在控件配置，不新增组件、不改变页面布局，也不切换当前合约。",
        ["把组合图切到 Tick", "把 K 线图改成 5 分钟", "在分时图上画一条 1234.5 的水平线", "在日K图（instanceHint=\"1d\"）上画一条阻力线"],
        "{\"type\":\"object\",\"properties\":{\"widgetTypeKey\":{\"type\":\"string\"},\"configKey\":{\"type\":\"string\"},\"configValue\":{\"type\":\"string\"},\"message\":{\"type\":\"string\"}}}");

    /// <summary>构造设置控件配置能力</summary>
    public WidgetSetConfigCapability(IWorkspaceWidgetPort workspaceWidgetPort) => _workspaceWidgetPort = workspaceWidgetPort;

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(WidgetSetConfigCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Both the type key and the config key are required and are checked before any port call.
        // The type key is checked first, so a request missing both reports the type error.
        if (string.IsNullOrWhiteSpace(request.WidgetTypeKey))
        {
            return CapabilityResult.Fail("widget_type_required", "必须指定 widgetTypeKey");
        }

        // A whitespace-only config key fails here just as an empty one does.
        if (string.IsNullOrWhiteSpace(request.ConfigKey))
        {
            return CapabilityResult.Fail("config_key_required", "必须指定 configKey");
        }

        // ConfigValue is passed unchecked and may be empty, leaving its meaning to the port;
        // drawing.add, for example, expects JSON text. InstanceHint comes last, after the
        // cancellation token, and may be null; per the descriptor, a null hint targets the first
        // widget of that type on the page.
        var result = await _workspaceWidgetPort.SetWidgetConfigAsync(request.WidgetTypeKey, request.ConfigKey, request.ConfigValue, request.PageKey, cancellationToken, request.InstanceHint).ConfigureAwait(false);
        if (!result.Success)
        {
            // The port's message is forwarded under a fixed failure code.
            return CapabilityResult.Fail("widget_config_failed", result.Message);
        }

        // The preview echoes the requested type, key and value rather than values read back from
        // the widget.
        return CapabilityResult.Ok(result.Message, new WidgetSetConfigCapabilityResult(
            request.WidgetTypeKey,
            request.ConfigKey,
            request.ConfigValue,
            result.Message));
    }
}
