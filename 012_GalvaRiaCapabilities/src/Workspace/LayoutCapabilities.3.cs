/*
 * Each capability class here checks its required string fields, awaits one port call and wraps
 * what comes back in a CapabilityResult. LayoutJsonParser turns the port's JSON string into a
 * JsonElement first. List, preview and validate get a plain JSON string from the port and return a
 * snapshot result. After their input checks, they always return Ok. The mutating capabilities get
 * an object with Success, Message and ResultJson, and map Success to Ok or to Fail with a
 * capability-specific error code. LayoutJsonParser never lets empty or malformed text throw, so a
 * bad payload from the port cannot turn a finished port call into an exception.
 */
namespace GalvaRia.Capabilities.Workspace;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Lists layout templates without touching any page. The request object is accepted but none of its
/// members are read.
/// </summary>
public sealed class LayoutListTemplatesCapability : ClientCapabilityBase<LayoutListTemplatesCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    /// <summary>
    /// The descriptor is built once per instance. Its ReadOnly risk and RequiresConfirmation false
    /// mark it apart from the mutating capabilities below, which set confirmation to true.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.list-templates",
        "列出布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "列出内置和用户保存的布局模板及其可用范围；只读，不应用、不修改模板。",
        ExampleTexts: ["有哪些布局模板", "列出我保存的布局模板"]);

    public LayoutListTemplatesCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutListTemplatesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The list call takes only the cancellation token. ConfigureAwait(false) lets the
        // continuation run without returning to the caller's synchronization context.
        var json = await _workspaceLayoutPort.ListLayoutTemplatesAsync(cancellationToken)
            .ConfigureAwait(false);
        // Parse cannot fail on an empty or non-JSON reply, so this path returns Ok even when the
        // port sends plain text. That text arrives as {"raw": ...} instead.
        return CapabilityResult.Ok("已读取布局模板", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

public sealed class LayoutPreviewTemplateCapability : ClientCapabilityBase<LayoutPreviewTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.preview-template",
        "预览布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "预览布局模板将创建或修改的组件、位置、固定结构冲突和影响范围，不修改页面；适用于在 apply 前检查模板风险。",
        ExampleTexts: ["预览交易布局模板", "预览这个布局 JSON 会怎么改页面"]);

    public LayoutPreviewTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutPreviewTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the port is called, so whitespace-only JSON never reaches it.
        // Both an empty string and "   " fail here with invalid_template.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        var json = await _workspaceLayoutPort.PreviewLayoutTemplateAsync(
            request.TemplateJson,
            request.PageKey,
            request.Replace ?? false,
            cancellationToken).ConfigureAwait(false);
        return CapabilityResult.Ok("已生成布局预览", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

/// <summary>
/// This is the only capability here that uses the page port instead of the layout port. It passes
/// the new name and an optional page key to that port.
/// </summary>
public sealed class LayoutRenamePageCapability : ClientCapabilityBase<LayoutRenamePageCapabilityRequest>
{
    private readonly IWorkspaceLayoutPagePort _workspaceLayoutPagePort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.rename-page",
        "重命名页面",
        "layout",
        CapabilityRisk.LocalMutation,
        RequiresConfirmation: true,
        Description: "重命名当前自定义页页签；只改变页面名称，不改变布局和组件，需要确认。",
        ExampleTexts: ["把当前自定义页面改名成螺纹日内"]);

    public LayoutRenamePageCapability(IWorkspaceLayoutPagePort workspaceLayoutPagePort)
    {
        _workspaceLayoutPagePort = workspaceLayoutPagePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutRenamePageCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace name is rejected locally. The port is only called with a
        // non-blank PageName.
        if (string.IsNullOrWhiteSpace(request.PageName))
        {
            return CapabilityResult.Fail("invalid_page_name", "pageName 不能为空");
        }

        var result = await _workspaceLayoutPagePort.RenameLayoutPageAsync(
            request.PageName,
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        // The data object is built before branching, so a failed rename still carries the port's
        // message and its parsed ResultJson back to the caller.
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        // The port's Success flag alone picks the outcome. The port's Message is reused as the
        // result message on both paths.
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_rename_page_failed", result.Message, data);
    }
}

public sealed class LayoutRenameTemplateCapability : ClientCapabilityBase<LayoutRenameTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.rename-template",
        "重命名布局模板",
        "layout",
        CapabilityRisk.Destructive,
        RequiresConfirmation: true,
        Description: "重命名一个用户布局模板；系统模板不支持重命名，只改变模板名称，不修改已打开页面，需要确认。",
        ExampleTexts: ["把普通交易模板改名为日用模板"]);

    public LayoutRenameTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutRenameTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The two names are checked in order, each with its own error code. When both are blank,
        // only invalid_template_name is reported.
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
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        // The same mapping is used as the other mutations. Only the failure code
        // layout_rename_template_failed is specific to this capability.
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_rename_template_failed", result.Message, data);
    }
}

public sealed class LayoutSaveCurrentTemplateCapability : ClientCapabilityBase<LayoutSaveCurrentTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.save-current-template",
        "保存当前模板",
        "layout",
        CapabilityRisk.Destructive,
        RequiresConfirmation: true,
        Description: "把当前自定义页的布局保存为其绑定的用户模板；只适用于自定义页，会覆盖当前模板定义，需要确认。",
        ExampleTexts: ["保存当前自定义页面为模板"]);

    public LayoutSaveCurrentTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveCurrentTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Nothing is checked locally before this call. A null PageKey goes straight to the port,
        // and any refusal comes back through result.Success.
        var result = await _workspaceLayoutPort.SaveCurrentLayoutTemplateAsync(
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_current_failed", result.Message, data);
    }
}

public sealed class LayoutSaveTemplateAsCapability : ClientCapabilityBase<LayoutSaveTemplateAsCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.save-template-as",
        "模板另存为",
        "layout",
        CapabilityRisk.Destructive,
        RequiresConfirmation: true,
        Description: "把当前自定义页另存为新的用户模板；适用于保留原模板并创建新名称，不会切换页面，需要确认。",
        ExampleTexts: ["把当前自定义页面保存为日内模板"]);

    public LayoutSaveTemplateAsCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateAsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Only the new template name is required. PageKey stays optional and is forwarded
        // unchanged.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        var result = await _workspaceLayoutPort.SaveLayoutTemplateAsAsync(
            request.TemplateName,
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_template_as_failed", result.Message, data);
    }
}

public sealed class LayoutSaveTemplateCapability : ClientCapabilityBase<LayoutSaveTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.save-template",
        "保存布局模板",
        "layout",
        CapabilityRisk.Destructive,
        RequiresConfirmation: true,
        Description: "按名称保存一份 GalvaRia Layout DSL 用户模板；适用于已有模板 JSON 的落盘，不会自动应用到页面，需要确认。",
        ExampleTexts: ["保存当前布局为我的模板"]);

    public LayoutSaveTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutSaveTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The name is validated before the JSON. A request missing both fails with
        // invalid_template_name.
        if (string.IsNullOrWhiteSpace(request.TemplateName))
        {
            return CapabilityResult.Fail("invalid_template_name", "templateName 不能为空");
        }

        // This field only has to be non-blank. Its JSON content is not parsed or validated here
        // and is handed to the port as a string.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template_json", "templateJson 不能为空");
        }

        var result = await _workspaceLayoutPort.SaveLayoutTemplateAsync(
            request.TemplateName,
            request.TemplateJson,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_save_template_failed", result.Message, data);
    }
}

public sealed class LayoutUndoCapability : ClientCapabilityBase<LayoutUndoCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.undo",
        "撤销布局变更",
        "layout",
        CapabilityRisk.LocalMutation,
        RequiresConfirmation: true,
        Description: "撤销当前页面最近一次 AI 布局变更；只回滚布局编辑历史，不撤销自选、行情、交易或模板保存操作，需要确认。",
        ExampleTexts: ["撤销刚才的布局调整"]);

    public LayoutUndoCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutUndoCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Undo needs no other input. The port gets only the optional page key and reports through
        // Success whether anything was undone.
        var result = await _workspaceLayoutPort.UndoLayoutAsync(
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        var data = new LayoutMutationCapabilityResult(
            result.Success,
            result.Message,
            LayoutJsonParser.Parse(result.ResultJson));
        // A failed undo still returns the parsed ResultJson alongside the layout_undo_failed code.
        return result.Success
            ? CapabilityResult.Ok(result.Message, data)
            : CapabilityResult.Fail("layout_undo_failed", result.Message, data);
    }
}

public sealed class LayoutValidateTemplateCapability : ClientCapabilityBase<LayoutValidateTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout.validate-template",
        "校验布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "校验 GalvaRia Layout DSL 的结构、组件和固定页面约束，不修改页面；适用于 apply 前发现模板错误。",
        ExampleTexts: ["校验这个布局模板", "检查这段布局 JSON 是否有效"]);

    public LayoutValidateTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutValidateTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // This is the same blank check used by the preview capability, with the same
        // invalid_template code.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
        {
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");
        }

        var json = await _workspaceLayoutPort.ValidateLayoutTemplateAsync(
            request.TemplateJson,
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        // Ok only means the port was reached and answered. Any validation findings are inside the
        // returned JSON, not in the result status.
        return CapabilityResult.Ok("已校验布局模板", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

/// <summary>
/// This helper is shared by every capability above. It turns port output into a standalone
/// JsonElement that outlives the JsonDocument it was parsed from.
/// </summary>
internal static class LayoutJsonParser
{
    public static JsonElement Parse(string json)
    {
        // Null, empty and whitespace-only input all map to an empty object, so callers never
        // receive a default or undefined JsonElement.
        if (string.IsNullOrWhiteSpace(json))
        {
            using var empty = JsonDocument.Parse("{}");
            // The document is disposed at the end of this scope, and its RootElement would be
            // unusable after that. Clone copies the element so it survives.
            return empty.RootElement.Clone();
        }

        try
        {
            // JsonDocument.Parse throws a JsonException-derived exception on malformed text. That
            // is caught below, and a successful parse returns the cloned root.
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // JsonSerializer.Serialize quotes and escapes the original text, so this wrapper is
            // always valid JSON. For example, the input not json becomes {"raw":"not json"}, and
            // embedded quotes are escaped so they stay inside the string.
            using var wrapper = JsonDocument.Parse("{\"raw\":" + JsonSerializer.Serialize(json) + "}");
            return wrapper.RootElement.Clone();
        }
    }
}
