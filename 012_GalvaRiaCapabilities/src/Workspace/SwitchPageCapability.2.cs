/*
 * Switches the workspace to an existing page, given by key or title. Only a non-blank page key is
 * sent to the navigation port, and the port's boolean reply decides between failure and success.
 * Because the port returns no text, the success message is built here from the requested key.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>切换页面的结果预览载荷</summary>
public sealed record SwitchPageCapabilityResult(string PageKey, string Message);

/// <summary>切换页面的客户端能力</summary>
public sealed class SwitchPageCapability : ClientCapabilityBase<SwitchPageCapabilityRequest>
{
    private readonly IWorkspaceNavigationPort _workspaceNavigationPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("workspace.switch-page", "切换页面", "workspace", CapabilityRisk.Confirm, requiresConfirmation: true,
        "切换 GalvaRia 主工作区的当前页面；只用于用户明确要求进入某个已有页面，不创建页面、不修改页面布局，也不切换当前合约。自定义页的创建/复制/关闭使用 layout.* 页面能力。",
        ["切到自定义页面", "打开行情页"],
        "{\"type\":\"object\",\"properties\":{\"message\":{\"type\":\"string\"}}}");

    /// <summary>构造切换页面能力</summary>
    public SwitchPageCapability(IWorkspaceNavigationPort workspaceNavigationPort) => _workspaceNavigationPort = workspaceNavigationPort;

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(SwitchPageCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Blank keys are rejected before any navigation is attempted.
        if (string.IsNullOrWhiteSpace(request.PageKey))
        {
            return CapabilityResult.Fail("invalid_page_key", "目标页面不能为空");
        }

        // The port reports only true or false, so the failure text is a fixed message with no
        // detail.
        if (!await _workspaceNavigationPort.SwitchToPageAsync(request.PageKey, cancellationToken).ConfigureAwait(false))
        {
            return CapabilityResult.Fail("switch_page_failed", "页面切换失败");
        }

        // The message echoes the key exactly as given, e.g. PageKey "自定义" yields "已切换到页面 自定义"; the
        // same text is reused in the payload.
        var message = $"已切换到页面 {request.PageKey}";
        return CapabilityResult.Ok(message, new SwitchPageCapabilityResult(request.PageKey, message));
    }
}

/// <summary>切换页面能力请求</summary>
public sealed class SwitchPageCapabilityRequest
{
    /// <summary>目标页面键名或页面标题</summary>
    public string PageKey { get; set; } = "";
}
