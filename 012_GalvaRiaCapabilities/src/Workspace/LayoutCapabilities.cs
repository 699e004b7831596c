/*
 * Defines workspace layout capabilities and the request and result shapes they exchange with
 * callers. Each capability class receives a layout port through its constructor. It may first
 * reject a blank required string, then forwards the request fields to one port method and turns
 * the port's outcome into a CapabilityResult. The outcome's ResultJson is parsed into a
 * JsonElement and wrapped, together with Success and Message, in LayoutMutationCapabilityResult,
 * which is attached on both the success and failure paths. Each capability reports failure under
 * its own error code, and every descriptor shown sets RequiresConfirmation.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>
/// Input for applying a stored template by name. TemplateName is checked again inside ExecuteAsync,
/// so a blank name fails even when attribute validation has not run.
/// </summary>
public sealed class LayoutApplyNamedTemplateCapabilityRequest
{
    [Required]
    [Description("模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    /// <summary>
    /// Forwarded to the port unchanged, including when null; the port resolves which page is meant.
    /// </summary>
    public string? PageKey { get; set; }

    /// <summary>
    /// Nullable so that an omitted value can be told apart from false; the capability substitutes
    /// true when it is null.
    /// </summary>
    [Description("是否先清空现有面板")]
    public bool? Replace { get; set; }
}

/// <summary>
/// Applies a template looked up by name. Unlike LayoutApplyTemplateCapability, it defaults to
/// clearing existing panels first.
/// </summary>
public sealed class LayoutApplyNamedTemplateCapability : ClientCapabilityBase<LayoutApplyNamedTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public LayoutApplyNamedTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    /// <summary>
    /// Created once per instance. UiMutation risk plus RequiresConfirmation marks a visible layout
    /// change that needs approval before it runs.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "layout_apply_named_template",
        DisplayName: "应用命名布局模板",
        "layout",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "按名称应用系统模板或用户模板到支持布局的页面；适用于整体切换模板，不适用于单个控件微调。固定页面必须保留宿主核心结构，自定义页签管理仍只属于自定义页；需要确认。",
        Examples: ["把普通交易模板应用到当前自定义页", "把我的日内模板应用到当前自定义页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutApplyNamedTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only names count as empty, so "   " returns invalid_template_name without
        // reaching the port.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // Replace ?? true means a request that omits Replace clears existing panels before
        // applying; only an explicit false keeps them. Nothing after the await depends on the
        // calling context, so ConfigureAwait(false) is harmless here.
        var mutation = await _workspaceLayoutPort
            .ApplyNamedLayoutTemplateAsync(request.TemplateName, request.PageKey, request.Replace ?? true, cancellationToken)
            .ConfigureAwait(false);
        // Built before branching so that the same Success, Message and parsed ResultJson reach the
        // caller whether the mutation succeeded or failed.
        var payload = new LayoutMutationCapabilityResult(mutation.Success, mutation.Message, LayoutJsonParser.Parse(mutation.ResultJson));
        // The port's message becomes the result message in both branches; a failure is tagged
        // layout_apply_named_failed.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, payload)
            : CapabilityResult.Fail("layout_apply_named_failed", mutation.Message, payload);
    }
}

/// <summary>
/// Input for applying a layout passed directly as JSON text rather than by template name.
/// </summary>
public sealed class LayoutApplyTemplateCapabilityRequest
{
    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    /// <summary>
    /// Here null means keep existing panels, which is the opposite default to the named-template
    /// request.
    /// </summary>
    [Description("是否先清空现有面板")]
    public bool? Replace { get; set; }
}

/// <summary>
/// Applies raw template JSON. The JSON is only checked for blankness here, not parsed, so malformed
/// JSON is left for the port to reject.
/// </summary>
public sealed class LayoutApplyTemplateCapability : ClientCapabilityBase<LayoutApplyTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public LayoutApplyTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "layout_apply_template",
        DisplayName: "应用布局模板",
        "layout",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "应用 GalvaRia Layout DSL 到支持布局的页面；适用于已有 JSON 模板的整体布局变更，建议先用 layout_validate_template 或 layout_preview_template。固定页面必须保留宿主核心布局，需要确认。",
        Examples: ["应用一个交易模板到自定义页", "把这个布局 JSON 应用到当前自定义页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutApplyTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace-only TemplateJson returns invalid_template before any port call.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        // Replace ?? false means a request with templateJson and no replace flag adds to the page
        // instead of clearing it; only an explicit true replaces.
        var mutation = await _workspaceLayoutPort
            .ApplyLayoutTemplateAsync(request.TemplateJson, request.PageKey, request.Replace ?? false, cancellationToken)
            .ConfigureAwait(false);
        var payload = new LayoutMutationCapabilityResult(mutation.Success, mutation.Message, LayoutJsonParser.Parse(mutation.ResultJson));
        // A failure is tagged layout_apply_failed and still carries the parsed payload.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, payload)
            : CapabilityResult.Fail("layout_apply_failed", mutation.Message, payload);
    }
}

/// <summary>
/// The only input. It may be null and is passed straight to the port.
/// </summary>
public sealed class LayoutCloseAllPagesCapabilityRequest
{
    public string? PageKey { get; set; }
}

/// <summary>
/// Closes every work page under a page through the page port. Nothing is validated first, so the
/// port alone decides whether the request is acceptable.
/// </summary>
public sealed class LayoutCloseAllPagesCapability : ClientCapabilityBase<LayoutCloseAllPagesCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort;

    public LayoutCloseAllPagesCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    {
        _workspaceLayoutPagePort = workspaceLayoutPagePort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "layout_close_all_pages",
        DisplayName: "关闭所有页面",
        "layout",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "关闭当前自定义页下的全部工作页，仅保留模板选择页；只适用于自定义页，不会关闭固定的合约、行情、交易等产品页，需要确认。",
        Examples: ["关闭当前自定义页下所有工作页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutCloseAllPagesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The single port call is the whole operation; its Success flag chooses between Ok and
        // layout_close_all_pages_failed.
        var mutation = await _workspaceLayoutPagePort.CloseAllLayoutPagesAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        var payload = new LayoutMutationCapabilityResult(mutation.Success, mutation.Message, LayoutJsonParser.Parse(mutation.ResultJson));
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, payload)
            : CapabilityResult.Fail("layout_close_all_pages_failed", mutation.Message, payload);
    }
}

/// <summary>
/// Both fields are optional and are forwarded unchanged; the port decides how they select the page
/// to close.
/// </summary>
public sealed class LayoutClosePageCapabilityRequest
{
    public string? PageKey { get; set; }

    public string? TargetPageName { get; set; }
}

/// <summary>
/// Closes one page through the page port, passing both optional selectors without any local checks.
/// </summary>
public sealed class LayoutClosePageCapability : ClientCapabilityBase<LayoutClosePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort;

    public LayoutClosePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    {
        _workspaceLayoutPagePort = workspaceLayoutPagePort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "layout_close_page",
        DisplayName: "关闭页面",
        "layout",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "关闭当前或按名称指定的自定义页页签；在自定义页语义下等同于删除该页面，只适用于自定义页，不用于关闭固定产品页，需要确认。",
        Examples: ["关闭当前自定义页面", "删除自定义页面夜盘观察"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutClosePageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Null values for PageKey and TargetPageName reach the port as null.
        var mutation = await _workspaceLayoutPagePort
            .CloseLayoutPageAsync(request.PageKey, request.TargetPageName, cancellationToken)
            .ConfigureAwait(false);
        var payload = new LayoutMutationCapabilityResult(mutation.Success, mutation.Message, LayoutJsonParser.Parse(mutation.ResultJson));
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, payload)
            : CapabilityResult.Fail("layout_close_page_failed", mutation.Message, payload);
    }
}

/// <summary>
/// Names the single template to delete; blankness is checked again at run time.
/// </summary>
public sealed class LayoutDeleteTemplateCapabilityRequest
{
    [Required]
    [Description("待删除的模板名称")]
    public string TemplateName { get; set; } = string.Empty;
}

/// <summary>
/// Deletes a stored template. Its descriptor uses PreferenceMutation risk, unlike the UiMutation
/// risk of the other capabilities here.
/// </summary>
public sealed class LayoutDeleteTemplateCapability : ClientCapabilityBase<LayoutDeleteTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public LayoutDeleteTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "layout_delete_template",
        DisplayName: "删除布局模板",
        "layout",
        Risk: CapabilityRisk.PreferenceMutation,
        RequiresConfirmation: true,
        Description: "删除一个用户布局模板；系统模板不可删除。它只删除模板定义，不影响已经打开的页面，需要确认。",
        Examples: ["删除刚才保存的布局模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutDeleteTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Same blank-name guard and invalid_template_name code as the named-template capability.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        var mutation = await _workspaceLayoutPort.DeleteLayoutTemplateAsync(request.TemplateName, cancellationToken).ConfigureAwait(false);
        var payload = new LayoutMutationCapabilityResult(mutation.Success, mutation.Message, LayoutJsonParser.Parse(mutation.ResultJson));
        // A failure is tagged layout_delete_template_failed, again with the parsed payload
        // attached.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, payload)
            : CapabilityResult.Fail("layout_delete_template_failed", mutation.Message, payload);
    }
}

public sealed class LayoutDuplicatePageCapabilityRequest
{
    public string? PageKey { get; set; }

    public string? TargetPageName { get; set; }
}

public sealed class LayoutDuplicateTemplateCapabilityRequest
{
    [Required]
    [Description("原模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    [Required]
    [Description("新模板名称")]
    public string NewTemplateName { get; set; } = string.Empty;
}

/// <summary>
/// One request type serves several edit operations. Operation selects which of the optional fields
/// matter, and the rest can stay null.
/// </summary>
public sealed class LayoutEditCapabilityRequest
{
    public string? PageKey { get; set; }

    public string? SourcePanelId { get; set; }

    /// <summary>
    /// Nullable so that an absent index is distinct from index 0.
    /// </summary>
    public int? SourceIndex { get; set; }

    public string? TargetPanelId { get; set; }

    public int? TargetIndex { get; set; }

    public string? WidgetKey { get; set; }

    [Description("位置描述：left / right / top / bottom / center")]
    public string? Position { get; set; }

    /// <summary>
    /// Nullable so that an absent ratio is distinct from 0.
    /// </summary>
    public double? Ratio { get; set; }

    public int? TabIndex { get; set; }

    /// <summary>
    /// Its description gives an empty string the meaning of cancelling the group, so callers send
    /// an empty string for that instead of omitting the field.
    /// </summary>
    [Description("set-group 的联动分组编号：1-9；传空字符串取消分组")]
    public string? GroupName { get; set; }

    [Required]
    [Description("布局编辑操作类型：dock-widget / move-panel / stack-as-tabs / set-split-ratio / set-active-tab / set-group / remove-panel")]
    public string Operation { get; set; } = string.Empty;
}

public sealed class LayoutGetCurrentCapabilityRequest
{
    public string? PageKey { get; set; }
}

public sealed class LayoutInspectCapabilityRequest
{
    public string? PageKey { get; set; }
}

/// <summary>
/// Keeps layout, displayed widgets and screenshot as three separate raw JsonElement values rather
/// than typed objects.
/// </summary>
public sealed record LayoutInspectCapabilityResult(JsonElement Layout, JsonElement DisplayedWidgets, JsonElement Screenshot);

/// <summary>
/// Has no members because listing templates takes no input.
/// </summary>
public sealed class LayoutListTemplatesCapabilityRequest
{
}

/// <summary>
/// The shared result shape returned by every mutating capability in this file. Data holds whatever
/// LayoutJsonParser.Parse produced from the port's ResultJson.
/// </summary>
public sealed record LayoutMutationCapabilityResult(bool Success, string Message, JsonElement Data);

public sealed class LayoutPreviewTemplateCapabilityRequest
{
    public string? PageKey { get; set; }

    /// <summary>
    /// Nullable so that an omitted flag is distinct from an explicit false.
    /// </summary>
    [Description("是否以 replace 模式预览")]
    public bool? Replace { get; set; }

    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;
}

public sealed class LayoutRenamePageCapabilityRequest
{
    public string? PageKey { get; set; }

    public string? TargetPageName { get; set; }

    /// <summary>
    /// The only required field; the page to rename is identified by the optional PageKey and
    /// TargetPageName.
    /// </summary>
    [Required]
    [Description("新页面名（用户可见）")]
    public string PageName { get; set; } = string.Empty;
}

public sealed class LayoutRenameTemplateCapabilityRequest
{
    [Required]
    [Description("原模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    /// <summary>
    /// Both the old and the new name are required, so a rename always names its source and its
    /// target.
    /// </summary>
    [Required]
    [Description("新模板名称")]
    public string NewTemplateName { get; set; } = string.Empty;
}

public sealed class LayoutSaveCurrentTemplateCapabilityRequest
{
    public string? PageKey { get; set; }
}

public sealed class LayoutSaveTemplateAsCapabilityRequest
{
    public string? PageKey { get; set; }

    [Required]
    [Description("新模板名称")]
    public string TemplateName { get; set; } = string.Empty;
}

public sealed class LayoutSaveTemplateCapabilityRequest
{
    [Required]
    [Description("模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    [Required]
    [Description("模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;
}

/// <summary>
/// Wraps a single JsonElement with no success flag or message, unlike
/// LayoutMutationCapabilityResult.
/// </summary>
public sealed record LayoutSnapshotCapabilityResult(JsonElement Data);

public sealed class LayoutUndoCapabilityRequest
{
    public string? PageKey { get; set; }
}

public sealed class LayoutValidateTemplateCapabilityRequest
{
    public string? PageKey { get; set; }

    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;
}
