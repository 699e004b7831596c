/*
 * Moves the main workspace to an existing page, optionally down to a primary and secondary tab
 * inside it. The input is checked before the navigation port is called. The port only answers
 * success or failure, and the confirmation message is built from the request itself.
 */
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

public sealed class SwitchPageCapability : ClientCapabilityBase<SwitchPageCapabilityRequest>
{
    private readonly IWorkspaceNavigationPort _workspaceNavigationPort;

    public SwitchPageCapability(IWorkspaceNavigationPort workspaceNavigationPort)
    {
        _workspaceNavigationPort = workspaceNavigationPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "workspace_switch_page",
        DisplayName: "切换页面",
        Category: "workspace",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "切换 GalvaRia 主工作区的当前页面；只用于用户明确要求进入某个已有页面，不创建页面、不修改页面布局，也不切换当前合约。自定义页的创建/复制/关闭使用 layout_* 页面能力。",
        Examples: new[] { "切到自定义页面", "打开行情页" },
        OutputSchema: """{"type":"object","properties":{"message":{"type":"string"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        SwitchPageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A page key is mandatory. Blank or whitespace-only keys fail before navigation is
        // attempted.
        if (string.IsNullOrWhiteSpace(request.PageKey))
            return CapabilityResult.Fail("invalid_page_key", "目标页面不能为空");
        // The tab path must be all or nothing. Both tabs may be blank, or both must be filled. For
        // example, primary "A" with a blank secondary fails as invalid_page_path.
        if (string.IsNullOrWhiteSpace(request.PrimaryTab) != string.IsNullOrWhiteSpace(request.SecondaryTab))
            return CapabilityResult.Fail("invalid_page_path", "页面内页签路径必须完整");

        var switched = await _workspaceNavigationPort
            .SwitchToPagePathAsync(request.PageKey, request.PrimaryTab, request.SecondaryTab, cancellationToken)
            .ConfigureAwait(false);
        // The port returns only a boolean, so the failure message cannot say why navigation
        // failed.
        if (!switched)
            return CapabilityResult.Fail("switch_page_failed", "页面切换失败");

        // With no tabs the message names just the page. Otherwise it shows page → primary →
        // secondary.
        var message = string.IsNullOrWhiteSpace(request.PrimaryTab)
            ? $"已切换到页面 {request.PageKey}"
            : $"已切换到页面 {request.PageKey} → {request.PrimaryTab} → {request.SecondaryTab}";
        return CapabilityResult.Ok(message, new SwitchPageCapabilityResult(request.PageKey, message));
    }
}
