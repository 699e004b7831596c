/*
 * Exposes workspace layout operations as named client capabilities. Each class pairs a descriptor
 * (dotted key, display name, the "layout" category, a risk level, a flag, description text and
 * sample user phrasings) with an ExecuteAsync that checks the request's required strings, forwards
 * the request to a layout port and wraps the port's JSON output. Reads and template management go
 * through IWorkspaceLayoutPort, and page-level actions on custom pages go through
 * IWorkspaceLayoutPagePort. Mutating capabilities turn the port's Success flag into Ok with the
 * port message, or Fail with a capability-specific code, and attach the parsed result JSON either
 * way. The request types at the end are property bags whose attributes annotate each field.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>
/// Read-only capability that returns the layout tree of the current or a given page. It has no Fail
/// branch, so it reports success unless the port or the parser throws.
/// </summary>
public sealed class LayoutGetCurrentCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutGetCurrentCapabilityRequest>
{
    /// <summary>
    /// The injected port is the only field, so the capability keeps no state between calls.
    /// </summary>
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    /// <summary>
    /// Created once per instance. The arguments are the dotted key, the display name, the category,
    /// the risk, a flag and the description text, followed by example phrasings. The flag is false
    /// here and in layout.inspect, the two Readonly capabilities, and true in every other
    /// capability in this file. The description sends callers to layout.inspect when they need
    /// bounds or screenshots.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.get-current",
            "读取布局",
            "layout",
            CapabilityRisk.Readonly,
            false,
            "读取当前或指定页面的布局树和面板结构；适用于准备布局编辑、确认面板层级和 Tab 关系。不包含真实渲染 bounds/截图，精细定位使用 layout.inspect。",
            ["读取当前自定义页面布局", "看看当前页面有哪些面板"]);

    /// <summary>
    /// No request field is checked here, so a null PageKey is passed to the port unchanged.
    /// </summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutGetCurrentCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var json = await _workspaceLayoutPort.GetLayoutSnapshotAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        // The snapshot string is parsed into a JsonElement, so the result carries structured JSON
        // rather than an escaped string.
        var data = new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json));
        return CapabilityResult.Ok("已读取布局", data);
    }
}

/// <summary>
/// Read-only companion to layout.get-current. It asks the port for three JSON payloads: the layout
/// tree, the widgets actually displayed, and screenshot data.
/// </summary>
public sealed class LayoutInspectCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutInspectCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.inspect",
            "读取真实布局",
            "layout",
            CapabilityRisk.Readonly,
            false,
            "只读读取当前或指定页面的布局树、真实展示控件、渲染 bounds、截图和布局诊断告警；用于判断拥挤、遮挡、控件实际位置和选择 instanceHint，不修改页面。",
            ["检查当前自定义页面布局是否拥挤", "看看盘口现在在什么位置"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutInspectCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A single port call returns an object with three JSON strings, and each string is parsed
        // separately below.
        var inspect = await _workspaceLayoutPort.InspectLayoutAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        // The argument order must match the record's positional parameters: Layout,
        // DisplayedWidgets, Screenshot. All three are JsonElement, so swapping two of them would
        // mislabel the data without any compile error.
        var data = new LayoutInspectCapabilityResult(
            LayoutJsonParser.Parse(inspect.LayoutJson),
            LayoutJsonParser.Parse(inspect.DisplayedWidgetsJson),
            LayoutJsonParser.Parse(inspect.ScreenshotJson));
        return CapabilityResult.Ok("已读取真实布局", data);
    }
}

/// <summary>
/// Applies caller-supplied layout JSON to a page. The flow below is shared by the mutating
/// capabilities in this file: reject missing input with Fail before the port is touched, call the
/// port once, parse its ResultJson, and map Success onto Ok or Fail.
/// </summary>
public sealed class LayoutApplyTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutApplyTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    /// <summary>
    /// The description advises running layout.validate-template or layout.preview-template first.
    /// Their request types are declared at the end of this file.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.apply-template",
            "应用布局模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "应用 GalvaRia Layout DSL 到支持布局的页面；适用于已有 JSON 模板的整体布局变更，建议先用 layout.validate-template 或 layout.preview-template。固定页面必须保留宿主核心布局，需要确认。",
            ["应用一个交易模板到自定义页", "把这个布局 JSON 应用到当前自定义页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutApplyTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Whitespace counts as empty here. A TemplateJson of "  " fails with invalid_template and
        // the port is never called.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        // Replace defaults to false when it is omitted. layout.apply-named-template uses the
        // opposite default, so the same omission behaves differently in the two capabilities.
        var result = await _workspaceLayoutPort.ApplyLayoutTemplateAsync(
            request.TemplateJson,
            request.PageKey,
            request.Replace ?? false,
            cancellationToken).ConfigureAwait(false);
        // The parsed port output is attached to both outcomes, so a caller can still read the
        // result JSON after a failed apply.
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        // The port's Message becomes the result message in both branches. The code
        // layout_apply_failed lets callers tell this failure apart from the other capabilities'
        // failures.
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_apply_failed", result.Message, data);
    }
}

/// <summary>
/// Same shape as layout.apply-template, except that the template is identified by name rather than
/// supplied as JSON.
/// </summary>
public sealed class LayoutApplyNamedTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutApplyNamedTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.apply-named-template",
            "应用命名布局模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "按名称应用系统模板或用户模板到支持布局的页面；适用于整体切换模板，不适用于单个控件微调。固定页面必须保留宿主核心结构，自定义页签管理仍只属于自定义页；需要确认。",
            ["把普通交易模板应用到当前自定义页", "把我的日内模板应用到当前自定义页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutApplyNamedTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A blank name fails with invalid_template_name before any port call.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // Replace defaults to true here. A request without Replace therefore applies the named
        // template in replace mode, while layout.apply-template treats the same omission as false.
        var result = await _workspaceLayoutPort.ApplyNamedLayoutTemplateAsync(
            request.TemplateName,
            request.PageKey,
            request.Replace ?? true,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_apply_named_failed", result.Message, data);
    }
}

/// <summary>
/// Incremental edit driven by an operation string. The descriptor lists seven operations, but only
/// set-group gets extra checks in this method, and every other operation string goes to the port
/// unchecked.
/// </summary>
public sealed class LayoutEditCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutEditCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.edit",
            "编辑布局",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "对当前或指定支持布局的页面做增量编辑。支持 dock-widget、move-panel、stack-as-tabs、set-split-ratio、set-active-tab、set-group、remove-panel；适用于停靠、移动、合并 Tab、比例、分组和删除已有面板，不用于新增组件或切换合约。set-group 需要 targetPanelId/targetIndex，只修改目标面板当前激活 Tab 的分组；groupName 支持 1-9，空字符串取消分组。需要确认。",
            ["把盘口停靠到右边", "把 K 线和分时叠成 tab", "把右侧交易栏调宽一点", "把大单和成交明细都改为 2 组", "把右侧螺纹钢的图表删除"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutEditCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A null or blank operation is rejected first. This also guarantees that Operation is
        // non-null for the Trim call below.
        if (string.IsNullOrWhiteSpace(request.Operation))
        {
            return CapabilityResult.Fail("invalid_operation", "operation 不能为空");
        }

        // The comparison trims and ignores case, so " Set-Group " counts as set-group. The
        // untrimmed Operation is still what gets passed to the port.
        if (request.Operation.Trim().Equals("set-group", StringComparison.OrdinalIgnoreCase))
        {
            // Only null is rejected. An empty string passes, because the error text defines it as
            // clearing the group, and whitespace also reaches the port. A check with
            // IsNullOrWhiteSpace here would make clearing a group impossible.
            if (request.GroupName is null)
            {
                return CapabilityResult.Fail("invalid_group_name", "set-group 必须提供 groupName；取消分组请传空字符串");
            }

            // Either target is enough on its own. For example, TargetPanelId "  " with TargetIndex
            // 0 passes because the index is set, while both missing fails with
            // invalid_target_panel.
            if (string.IsNullOrWhiteSpace(request.TargetPanelId) && request.TargetIndex is null)
            {
                return CapabilityResult.Fail("invalid_target_panel", "set-group 必须提供 targetPanelId 或 targetIndex");
            }
        }

        // Every edit field is forwarded whatever the operation, so the port must handle fields an
        // operation does not use. cancellationToken comes before GroupName, following the port's
        // parameter order.
        var result = await _workspaceLayoutPort.EditLayoutAsync(
            request.Operation,
            request.PageKey,
            request.SourcePanelId,
            request.SourceIndex,
            request.TargetPanelId,
            request.TargetIndex,
            request.WidgetKey,
            request.Position,
            request.Ratio,
            request.TabIndex,
            cancellationToken,
            request.GroupName).ConfigureAwait(false);
        // As in the other mutating capabilities, the parsed ResultJson travels with both the Ok
        // and the Fail result.
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_edit_failed", result.Message, data);
    }
}

/// <summary>
/// Closes a custom page through the page port. Nothing is validated, so PageKey, null included,
/// goes straight to the port.
/// </summary>
public sealed class LayoutClosePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutClosePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.close-page",
            "关闭页面",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "关闭当前自定义页页签；在自定义页语义下等同于删除该页面，只适用于自定义页，不用于关闭固定产品页，需要确认。",
            ["关闭当前自定义页面"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutClosePageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The port alone decides whether the page can be closed. This method only maps the
        // outcome, with layout_close_page_failed as the failure code.
        var result = await _workspaceLayoutPagePort.CloseLayoutPageAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_close_page_failed", result.Message, data);
    }
}

/// <summary>
/// Closes all work pages under the current custom page. Like layout.close-page, it only forwards
/// PageKey and maps the port's outcome.
/// </summary>
public sealed class LayoutCloseAllPagesCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutCloseAllPagesCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.close-all-pages",
            "关闭所有页面",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "关闭当前自定义页下的全部工作页，仅保留模板选择页；只适用于自定义页，不会关闭固定的合约、行情、交易等产品页，需要确认。",
            ["关闭当前自定义页下所有工作页"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutCloseAllPagesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var result = await _workspaceLayoutPagePort.CloseAllLayoutPagesAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_close_all_pages_failed", result.Message, data);
    }
}

/// <summary>
/// Duplicates a custom page through the page port. PageKey is forwarded without a check, and a port
/// failure becomes layout_duplicate_page_failed.
/// </summary>
public sealed class LayoutDuplicatePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutDuplicatePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.duplicate-page",
            "复制页面",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "复制当前自定义页页签并生成新的工作页；只适用于自定义页，不复制固定产品页，需要确认。",
            ["复制当前自定义页面"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutDuplicatePageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var result = await _workspaceLayoutPagePort.DuplicateLayoutPageAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_duplicate_page_failed", result.Message, data);
    }
}

/// <summary>
/// Saves the page as a template without a caller-chosen name, using the overload of
/// SaveCurrentLayoutAsTemplateAsync that takes only PageKey and the token.
/// </summary>
public sealed class LayoutSaveCurrentTemplateCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutSaveCurrentTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.save-current-template",
            "保存当前页模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "保存当前支持布局的页面为模板；适用于把当前自定义页保存为可复用布局，不适用于覆盖系统模板；需要确认。",
            ["保存当前自定义页面为模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveCurrentTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // No input check, so the port alone decides the template name and any failure.
        var result = await _workspaceLayoutPagePort.SaveCurrentLayoutAsTemplateAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_current_template_failed", result.Message, data);
    }
}

/// <summary>
/// Named variant of layout.save-current-template. It checks TemplateName, then calls the
/// SaveCurrentLayoutAsTemplateAsync overload that also takes a name.
/// </summary>
public sealed class LayoutSaveTemplateAsCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutSaveTemplateAsCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.save-template-as",
            "另存布局模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "把当前支持布局的页面另存为指定名称的模板；适用于保存当前自定义页并给模板命名，不访问客户端文件路径；需要确认。",
            ["把当前自定义页面另存为我的模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateAsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // The argument order is PageKey then TemplateName, which differs from the name-first order
        // of SaveLayoutTemplateAsync on the other port.
        var result = await _workspaceLayoutPagePort.SaveCurrentLayoutAsTemplateAsync(
            request.PageKey,
            request.TemplateName,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_template_as_failed", result.Message, data);
    }
}

/// <summary>
/// Stores a template from JSON in the request rather than from a page. That is why it uses the
/// layout port and takes no PageKey.
/// </summary>
public sealed class LayoutSaveTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutSaveTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.save-template",
            "保存布局模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "保存 JSON 布局模板；适用于把已验证的 GalvaRia Layout DSL 保存为模板，不直接改变当前页面，;需要确认。",
            ["保存这个布局模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The name is checked before the JSON, so a request missing both reports
        // invalid_template_name.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // Because TemplateJson defaults to an empty string, an unset property fails here rather
        // than reaching the port.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        var result = await _workspaceLayoutPort.SaveLayoutTemplateAsync(
            request.TemplateName,
            request.TemplateJson,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_template_failed", result.Message, data);
    }
}

/// <summary>
/// Renames a custom page. PageName must be non-blank, while PageKey is optional and forwarded as
/// is.
/// </summary>
public sealed class LayoutRenamePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    : ClientCapabilityBase<LayoutRenamePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort = workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.rename-page",
            "重命名页面",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "重命名当前自定义页页签，只修改页面名称；只适用于自定义页，不改变合约、行情源或产品语义，需要确认。",
            ["把当前自定义页重命名为波段监控"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutRenamePageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A blank new name fails before the port is called, so a rename to "   " never reaches it.
        if (string.IsNullOrWhiteSpace(request.PageName))
        {
            return CapabilityResult.Fail("invalid_page_name", "pageName 不能为空");
        }

        var result = await _workspaceLayoutPagePort.RenameLayoutPageAsync(
            request.PageKey,
            request.PageName,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_rename_page_failed", result.Message, data);
    }
}

/// <summary>
/// Copies an existing template under a new name. It is marked HighRisk, as layout.delete-template
/// is, while the other template operations here are ConfirmRequired.
/// </summary>
public sealed class LayoutDuplicateTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutDuplicateTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.duplicate-template",
            "复制布局模板",
            "layout",
            CapabilityRisk.HighRisk,
            true,
            "复制一个系统模板或用户模板为新的用户模板；适用于保留原模板并继续编辑，不会直接应用到页面，需要确认。",
            ["复制普通交易模板为我的交易模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutDuplicateTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The source name is checked first, then the new name. Identical old and new names are not
        // rejected here and reach the port.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        if (string.IsNullOrWhiteSpace(request.NewTemplateName))
        {
            return CapabilityResult.Fail("invalid_new_template_name", "newTemplateName 不能为空");
        }

        var result = await _workspaceLayoutPort.DuplicateLayoutTemplateAsync(
            request.TemplateName,
            request.NewTemplateName,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_duplicate_template_failed", result.Message, data);
    }
}

/// <summary>
/// Renames a template using the same two-name checks and order as layout.duplicate-template.
/// Failures use the codes invalid_template_name, invalid_new_template_name and
/// layout_rename_template_failed.
/// </summary>
public sealed class LayoutRenameTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutRenameTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.rename-template",
            "重命名布局模板",
            "layout",
            CapabilityRisk.ConfirmRequired,
            true,
            "重命名一个用户布局模板；系统模板不可重命名。它只修改模板名称，不改变模板 JSON 内容或当前页面，需要确认。",
            ["把我的日内模板重命名为盘前模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutRenameTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        if (string.IsNullOrWhiteSpace(request.NewTemplateName))
        {
            return CapabilityResult.Fail("invalid_new_template_name", "newTemplateName 不能为空");
        }

        var result = await _workspaceLayoutPort.RenameLayoutTemplateAsync(
            request.TemplateName,
            request.NewTemplateName,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_rename_template_failed", result.Message, data);
    }
}

/// <summary>
/// Deletes a template by name. TemplateName is the only input, and it must be non-blank.
/// </summary>
public sealed class LayoutDeleteTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    : ClientCapabilityBase<LayoutDeleteTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort = workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "layout.delete-template",
            "删除布局模板",
            "layout",
            CapabilityRisk.HighRisk,
            true,
            "删除一个用户布局模板；系统模板不可删除。它只删除模板定义，不影响已经打开的页面，需要确认。",
            ["删除刚才保存的布局模板"]);

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutDeleteTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // The port decides which templates may be deleted. This method only maps the outcome, with
        // layout_delete_template_failed as the failure code.
        var result = await _workspaceLayoutPort.DeleteLayoutTemplateAsync(request.TemplateName, cancellationToken)
            .ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(result.Success, result.Message, LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_delete_template_failed", result.Message, data);
    }
}

/// <summary>
/// Result of layout.get-current: the whole parsed snapshot held as one JsonElement.
/// </summary>
public sealed record LayoutSnapshotCapabilityResult(System.Text.Json.JsonElement Data);

/// <summary>
/// Result payload shared by all mutating capabilities. It repeats the port's Success and Message so
/// they travel with the parsed data even inside a Fail result.
/// </summary>
public sealed record LayoutMutationCapabilityResult(
    bool Success,
    string Message,
    System.Text.Json.JsonElement Data);

/// <summary>
/// Result of layout.inspect. Its positional order fixes the argument order used where it is built.
/// </summary>
public sealed record LayoutInspectCapabilityResult(
    System.Text.Json.JsonElement Layout,
    System.Text.Json.JsonElement DisplayedWidgets,
    System.Text.Json.JsonElement Screenshot);

/// <summary>
/// Request for a template preview. Replace is nullable, so an omitted value can be told apart from
/// an explicit false.
/// </summary>
public sealed class LayoutPreviewTemplateCapabilityRequest
{
    public string? PageKey { get; set; }

    [Description("是否以 replace 模式预览")]
    public bool? Replace { get; set; }

    /// <summary>
    /// Initialised to an empty string, so an unset value is "" rather than null.
    /// </summary>
    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;
}

/// <summary>
/// PageKey is nullable to allow the current page to be targeted. PageName is checked as non-blank
/// by layout.rename-page.
/// </summary>
public sealed class LayoutRenamePageCapabilityRequest
{
    public string? PageKey { get; set; }

    [Required]
    [Description("新页面名（用户可见）")]
    public string PageName { get; set; } = string.Empty;
}

/// <summary>
/// Both names are Required. layout.rename-template also checks each one with IsNullOrWhiteSpace,
/// source name first.
/// </summary>
public sealed class LayoutRenameTemplateCapabilityRequest
{
    [Required]
    [Description("原模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    [Required]
    [Description("新模板名称")]
    public string NewTemplateName { get; set; } = string.Empty;
}

/// <summary>
/// Carries only an optional page key. Nothing else is needed because the name comes from the port.
/// </summary>
public sealed class LayoutSaveCurrentTemplateCapabilityRequest
{
    public string? PageKey { get; set; }
}

/// <summary>
/// Used by layout.save-template-as. Here TemplateName is the name of the new template, and it is
/// checked as non-blank before the port call.
/// </summary>
public sealed class LayoutSaveTemplateAsCapabilityRequest
{
    public string? PageKey { get; set; }

    [Required]
    [Description("新模板名称")]
    public string TemplateName { get; set; } = string.Empty;
}

/// <summary>
/// Used by layout.save-template. Both strings default to empty, and each is checked as non-blank
/// before the port call, name first.
/// </summary>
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
/// Holds only an optional page key, like the other page-scoped requests in this file.
/// </summary>
public sealed class LayoutUndoCapabilityRequest
{
    public string? PageKey { get; set; }
}

/// <summary>
/// Same fields as the preview request except Replace. TemplateJson is Required and defaults to an
/// empty string.
/// </summary>
public sealed class LayoutValidateTemplateCapabilityRequest
{
    public string? PageKey { get; set; }

    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;
}
