/*
 * Exposes workspace layout and template operations as capabilities, each a sealed class that holds
 * one injected port and a fixed descriptor. Every ExecuteAsync follows the same path. It rejects
 * blank required request fields with CapabilityResult.Fail before touching the port, forwards the
 * fields to the port, runs the returned JSON through LayoutJsonParser.Parse and wraps it in a
 * result object. Read-only capabilities return Ok once the port answers. Mutating ones map the
 * port's Success flag to Ok, or to Fail with their own error code, and attach the parsed result
 * either way. The execution context is never read, and exceptions from the port or parser are not
 * caught.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Workspace;
/// <summary>
/// Read-only preview: asks the port what a template would change on a page and returns the parsed
/// answer.
/// </summary>
public sealed class LayoutPreviewTemplateCapability : ClientCapabilityBase<LayoutPreviewTemplateCapabilityRequest>
{
    /// <summary>
    /// The only dependency, set once in the constructor and used by every call; no other state is
    /// kept between calls.
    /// </summary>
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    /// <summary>
    /// Descriptor arguments in order: capability id, Chinese display name, the shared "layout"
    /// category, risk level, a flag (false here and true in each descriptor whose text says
    /// confirmation is needed), the description, and sample user phrasings.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_preview_template",
        "预览布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        false,
        "预览布局模板将创建或修改的组件、位置、固定结构冲突和影响范围，不修改页面；适用于在 apply 前检查模板风险。",
        ["预览交易布局模板", "预览这个布局 JSON 会怎么改页面"]);

    public LayoutPreviewTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutPreviewTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Only the template text is required; whitespace-only text counts as empty, and PageKey is
        // forwarded unchecked, so null reaches the port.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        // Replace is nullable and compared with true, so null and false both send false; only an
        // explicit true sends true.
        var resultJson = await _workspaceLayoutPort
            .PreviewLayoutTemplateAsync(request.TemplateJson, request.PageKey, request.Replace == true, cancellationToken)
            .ConfigureAwait(false);
        // PreviewLayoutTemplateAsync returns plain JSON with no success flag, so this path always
        // reports Ok and wraps whatever the parser yields as a snapshot.
        return CapabilityResult.Ok("已生成布局预览", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(resultJson)));
    }
}

/// <summary>
/// Saves the current page's layout under a new template name; only the name is checked locally.
/// </summary>
public sealed class LayoutSaveTemplateAsCapability : ClientCapabilityBase<LayoutSaveTemplateAsCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_save_template_as",
        "模板另存为",
        "layout",
        CapabilityRisk.PreferenceMutation,
        true,
        "把当前自定义页另存为新的用户模板；适用于保留原模板并创建新名称，不会切换页面，需要确认。",
        ["把当前自定义页面保存为日内模板"]);

    public LayoutSaveTemplateAsCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateAsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A name of only spaces counts as blank, so "  " fails with invalid_template_name and the
        // port is never called.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // PageKey is passed as given, null included, to pick the page being saved.
        var mutation = await _workspaceLayoutPort
            .SaveLayoutTemplateAsAsync(request.TemplateName, request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        // The port's Success, Message and parsed ResultJson are copied into the result before
        // branching, so callers get the message and JSON on failure too.
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Success picks Ok with the port's message; otherwise Fail carries
        // layout_save_template_as_failed together with the same message and result.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_save_template_as_failed", mutation.Message, result);
    }
}

/// <summary>
/// Overwrites the template bound to a page; it takes no name, so there is no local validation and
/// every request reaches the port.
/// </summary>
public sealed class LayoutSaveCurrentTemplateCapability : ClientCapabilityBase<LayoutSaveCurrentTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_save_current_template",
        "保存当前模板",
        "layout",
        CapabilityRisk.PreferenceMutation,
        true,
        "把当前自定义页的布局保存为其绑定的用户模板；只适用于自定义页，会覆盖当前模板定义，需要确认。",
        ["保存当前自定义页面为模板"]);

    public LayoutSaveCurrentTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveCurrentTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Only PageKey and the token are sent, so which template is overwritten is not chosen
        // here.
        var mutation = await _workspaceLayoutPort
            .SaveCurrentLayoutTemplateAsync(request.PageKey, cancellationToken)
            .ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // The failure code is layout_save_current_failed, distinct from the other save
        // capabilities' codes.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_save_current_failed", mutation.Message, result);
    }
}

/// <summary>
/// Reads a page's layout tree and panel structure as a snapshot; returns Ok whenever the port call
/// completes.
/// </summary>
public sealed class LayoutGetCurrentCapability : ClientCapabilityBase<LayoutGetCurrentCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    /// <summary>
    /// The description points callers to layout_inspect for rendered bounds and screenshots, which
    /// this capability does not return.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_get_current",
        "读取布局",
        "layout",
        CapabilityRisk.ReadOnly,
        false,
        "读取当前或指定页面的布局树和面板结构；适用于准备布局编辑、确认面板层级和 Tab 关系。不包含真实渲染 bounds/截图，精细定位使用 layout_inspect。",
        ["读取当前自定义页面布局", "看看当前页面有哪些面板"]);
    public LayoutGetCurrentCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutGetCurrentCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // PageKey may be null and is forwarded as is.
        var json = await _workspaceLayoutPort.GetLayoutSnapshotAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        return CapabilityResult.Ok("已读取布局", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

/// <summary>
/// Like layout_get_current, but the port returns rendered-view data split into three JSON parts
/// instead of one string.
/// </summary>
public sealed class LayoutInspectCapability : ClientCapabilityBase<LayoutInspectCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_inspect",
        "读取真实布局",
        "layout",
        CapabilityRisk.ReadOnly,
        false,
        "只读读取当前或指定页面的布局树、真实展示控件、渲染 bounds、截图和布局诊断告警；用于判断拥挤、遮挡、控件实际位置和选择 instanceHint，不修改页面。",
        ["检查当前自定义页面布局是否拥挤", "看看盘口现在在什么位置"]);
    public LayoutInspectCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutInspectCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // The port result holds three JSON strings: layout, displayed widgets and screenshot. Each
        // is parsed separately, in that order, into the matching slot of
        // LayoutInspectCapabilityResult.
        var json = await _workspaceLayoutPort.InspectLayoutAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        return CapabilityResult.Ok(
            "已读取真实布局",
            new LayoutInspectCapabilityResult(
                LayoutJsonParser.Parse(json.LayoutJson),
                LayoutJsonParser.Parse(json.DisplayedWidgetsJson),
                LayoutJsonParser.Parse(json.ScreenshotJson)));
    }
}

/// <summary>
/// Lists built-in and user templates; request fields are not read at all.
/// </summary>
public sealed class LayoutListTemplatesCapability : ClientCapabilityBase<LayoutListTemplatesCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_list_templates",
        "列出布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        false,
        "列出内置和用户保存的布局模板及其可用范围；只读，不应用、不修改模板。",
        ["有哪些布局模板", "列出我保存的布局模板"]);

    public LayoutListTemplatesCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutListTemplatesCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // The port call takes only the token, so every request gets the same listing.
        var json = await _workspaceLayoutPort.ListLayoutTemplatesAsync(cancellationToken).ConfigureAwait(false);
        return CapabilityResult.Ok("已读取布局模板", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

/// <summary>
/// Persists given template JSON under a name without applying it; both fields must be non-blank.
/// </summary>
public sealed class LayoutSaveTemplateCapability : ClientCapabilityBase<LayoutSaveTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_save_template",
        "保存布局模板",
        "layout",
        CapabilityRisk.PreferenceMutation,
        true,
        "按名称保存一份 GalvaRia Layout DSL 用户模板；适用于已有模板 JSON 的落盘，不会自动应用到页面，需要确认。",
        ["保存当前布局为我的模板"]);

    public LayoutSaveTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The name is checked before the JSON, so a request with both blank reports
        // invalid_template_name, not invalid_template_json.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template_json", "templateJson 不能为空");
        }

        // The JSON is not parsed or checked locally before saving; only the port's ResultJson is
        // parsed afterwards.
        var mutation = await _workspaceLayoutPort
            .SaveLayoutTemplateAsync(request.TemplateName, request.TemplateJson, cancellationToken)
            .ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // On failure the code is layout_save_template_failed, with the port's message and parsed
        // result attached.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_save_template_failed", mutation.Message, result);
    }
}

/// <summary>
/// Copies an existing template to a new user template; both the source and the new name are
/// required.
/// </summary>
public sealed class LayoutDuplicateTemplateCapability : ClientCapabilityBase<LayoutDuplicateTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_duplicate_template",
        "复制布局模板",
        "layout",
        CapabilityRisk.PreferenceMutation,
        true,
        "复制一个系统模板或用户模板为新的用户模板；适用于保留原模板并继续编辑，不会直接应用到页面，需要确认。",
        ["复制普通交易模板为我的交易模板"]);

    public LayoutDuplicateTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutDuplicateTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The source name is checked first; the two names are only tested for blankness, so equal
        // names are not rejected here.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        if (string.IsNullOrWhiteSpace(request.NewTemplateName))
        {
            return CapabilityResult.Fail("invalid_new_template_name", "newTemplateName 不能为空");
        }

        // Arguments go source first, new name second, matching the rename call below.
        var mutation = await _workspaceLayoutPort
            .DuplicateLayoutTemplateAsync(request.TemplateName, request.NewTemplateName, cancellationToken)
            .ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_duplicate_template_failed", mutation.Message, result);
    }
}

/// <summary>
/// Renames a user template; both the current and the new name must be non-blank, in the same order
/// as duplicate.
/// </summary>
public sealed class LayoutRenameTemplateCapability : ClientCapabilityBase<LayoutRenameTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_rename_template",
        "重命名布局模板",
        "layout",
        CapabilityRisk.PreferenceMutation,
        true,
        "重命名一个用户布局模板；系统模板不支持重命名，只改变模板名称，不修改已打开页面，需要确认。",
        ["把普通交易模板改名为日用模板"]);

    public LayoutRenameTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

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

        // Whether a system template may be renamed is not checked here; any such outcome arrives
        // as the port's Success and Message.
        var mutation = await _workspaceLayoutPort
            .RenameLayoutTemplateAsync(request.TemplateName, request.NewTemplateName, cancellationToken)
            .ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Failure reports layout_rename_template_failed with the port's message and parsed result.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_rename_template_failed", mutation.Message, result);
    }
}

/// <summary>
/// Applies one incremental edit, named by Operation, to a page's layout; most operation parameters
/// pass through untouched.
/// </summary>
public sealed class LayoutEditCapability : ClientCapabilityBase<LayoutEditCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    /// <summary>
    /// Only this descriptor passes the three extra trailing arguments (null, false and
    /// CapabilityExposureKind.AtomicTool); the others use the seven-argument form.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_edit",
        "编辑布局",
        "layout",
        CapabilityRisk.UiMutation,
        true,
        "对当前或指定支持布局的页面做增量编辑。支持 dock-widget、move-panel、stack-as-tabs、set-split-ratio、set-active-tab、set-group、remove-panel；适用于停靠、移动、合并 Tab、比例、分组和删除已有面板，不用于新增组件或切换合约。set-group 需要 targetPanelId/targetIndex，只修改目标面板当前激活 Tab 的分组；groupName 支持 1-9，空字符串取消分组。需要确认。",
        ["把盘口停靠到右边", "把 K 线和分时叠成 tab", "把右侧交易栏调宽一点", "把大单和成交明细都改为 2 组", "把右侧螺纹钢的图表删除"],
        null,
        false,
        CapabilityExposureKind.AtomicTool);

    public LayoutEditCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutEditCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Operation is required for every edit; apart from set-group, no operation gets further
        // local checks.
        if (string.IsNullOrWhiteSpace(request.Operation))
        {
            return CapabilityResult.Fail("invalid_operation", "operation 不能为空");
        }

        // The match trims and ignores case, so " Set-Group " enters this branch, while the port
        // still receives the untrimmed request.Operation.
        if (request.Operation.Trim().Equals("set-group", StringComparison.OrdinalIgnoreCase))
        {
            // Null and empty differ: null fails here, while an empty string passes and, per the
            // descriptor, cancels the grouping.
            if (request.GroupName is null)
            {
                return CapabilityResult.Fail("invalid_group_name", "set-group 必须提供 groupName；取消分组请传空字符串");
            }

            // Either target is enough. TargetIndex 0 counts as given because only null is
            // rejected, while a whitespace TargetPanelId with no index fails.
            if (string.IsNullOrWhiteSpace(request.TargetPanelId) && request.TargetIndex is null)
            {
                return CapabilityResult.Fail("invalid_target_panel", "set-group 必须提供 targetPanelId 或 targetIndex");
            }
        }

        // Every location field is forwarded raw, nulls included; GroupName comes after the
        // cancellation token as the last argument.
        var mutation = await _workspaceLayoutPort.EditLayoutAsync(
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
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Failure reports layout_edit_failed with the port's message and the parsed result.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_edit_failed", mutation.Message, result);
    }
}

/// <summary>
/// Rolls back the latest layout change on a page through the port; there is no local validation.
/// </summary>
public sealed class LayoutUndoCapability : ClientCapabilityBase<LayoutUndoCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_undo",
        "撤销布局变更",
        "layout",
        CapabilityRisk.UiMutation,
        true,
        "撤销当前页面最近一次 AI 布局变更；只回滚布局编辑历史，不撤销自选、行情、交易或模板保存操作，需要确认。",
        ["撤销刚才的布局调整"]);

    public LayoutUndoCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutUndoCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Only PageKey is sent; which change is undone is not decided here.
        var mutation = await _workspaceLayoutPort.UndoLayoutAsync(request.PageKey, cancellationToken).ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Failure, for example when the port reports nothing to undo, still carries the port's
        // message and result under layout_undo_failed.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_undo_failed", mutation.Message, result);
    }
}

/// <summary>
/// Renames a page tab through IWorkspaceLayoutPagePort, a separate port from the layout and
/// template capabilities above.
/// </summary>
public sealed class LayoutRenamePageCapability : ClientCapabilityBase<LayoutRenamePageCapabilityRequest>
{
    /// <summary>
    /// Page operations use this port; the field is set once in the constructor.
    /// </summary>
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_rename_page",
        "重命名页面",
        "layout",
        CapabilityRisk.UiMutation,
        true,
        "重命名当前自定义页页签；只改变页面名称，不改变布局和组件，需要确认。",
        ["把当前自定义页面改名成螺纹日内"]);

    public LayoutRenamePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    {
        _workspaceLayoutPagePort = workspaceLayoutPagePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutRenamePageCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Only the new page name is required; PageKey and TargetPageName are optional and
        // forwarded as given.
        if (string.IsNullOrWhiteSpace(request.PageName))
        {
            return CapabilityResult.Fail("invalid_page_name", "pageName 不能为空");
        }

        // Argument order is new name, PageKey, then TargetPageName; a blank TargetPageName is not
        // checked locally.
        var mutation = await _workspaceLayoutPagePort.RenameLayoutPageAsync(request.PageName, request.PageKey, request.TargetPageName, cancellationToken).ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Failure reports layout_rename_page_failed, attaching the port's message and parsed
        // result.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_rename_page_failed", mutation.Message, result);
    }
}

/// <summary>
/// Duplicates a page tab into a new work page; no field is required, so every request reaches the
/// page port.
/// </summary>
public sealed class LayoutDuplicatePageCapability : ClientCapabilityBase<LayoutDuplicatePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort;
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_duplicate_page",
        "复制页面",
        "layout",
        CapabilityRisk.UiMutation,
        true,
        "复制当前自定义页页签并生成新的工作页；只适用于自定义页，不复制固定产品页，需要确认。",
        ["复制当前自定义页面"]);

    public LayoutDuplicatePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    {
        _workspaceLayoutPagePort = workspaceLayoutPagePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(LayoutDuplicatePageCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // PageKey and TargetPageName go through unchecked, so both may be null.
        var mutation = await _workspaceLayoutPagePort.DuplicateLayoutPageAsync(request.PageKey, request.TargetPageName, cancellationToken).ConfigureAwait(false);
        var result = new LayoutMutationCapabilityResult(
            mutation.Success,
            mutation.Message,
            LayoutJsonParser.Parse(mutation.ResultJson));
        // Failure reports layout_duplicate_page_failed with the same message and parsed result as
        // a success would carry.
        return mutation.Success
            ? CapabilityResult.Ok(mutation.Message, result)
            : CapabilityResult.Fail("layout_duplicate_page_failed", mutation.Message, result);
    }
}
