/*
 * Sends a layout template JSON string and an optional page key to the workspace layout port for
 * checking, without changing any page, and returns the port's reply as a JSON payload.
 * LayoutJsonParser turns that reply into a standalone JsonElement. Blank text becomes an empty
 * object, valid JSON is kept as parsed, and unparseable text is wrapped as a "raw" string
 * property. Because of this, every reply yields a JsonElement.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System.Text.Json;

namespace GalvaRia.Capabilities.Workspace;

public sealed class LayoutValidateTemplateCapability : ClientCapabilityBase<LayoutValidateTemplateCapabilityRequest>
{
    private readonly IWorkspaceLayoutPort _workspaceLayoutPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "layout_validate_template",
        "校验布局模板",
        "layout",
        CapabilityRisk.ReadOnly,
        false,
        "校验 GalvaRia Layout DSL 的结构、组件和固定页面约束，不修改页面；适用于 apply 前发现模板错误。",
        ["校验这个布局模板", "检查这段布局 JSON 是否有效"]);

    public LayoutValidateTemplateCapability(IWorkspaceLayoutPort workspaceLayoutPort)
    {
        _workspaceLayoutPort = workspaceLayoutPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        LayoutValidateTemplateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A blank template fails locally before the port is called.
        if (string.IsNullOrWhiteSpace(request.TemplateJson))
            return CapabilityResult.Fail("invalid_template", "templateJson 不能为空");

        var json = await _workspaceLayoutPort.ValidateLayoutTemplateAsync(
            request.TemplateJson,
            request.PageKey,
            cancellationToken).ConfigureAwait(false);
        // The result is Ok whenever the port call completes, so any validity verdict the port
        // gives travels inside the returned JSON, not in the result status.
        return CapabilityResult.Ok("已校验布局模板", new LayoutSnapshotCapabilityResult(LayoutJsonParser.Parse(json)));
    }
}

internal static class LayoutJsonParser
{
    public static JsonElement Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            using var emptyDocument = JsonDocument.Parse("{}");
            // Clone is required because the using declaration disposes the document at scope end,
            // and an element that is not cloned would point into its released buffer.
            return emptyDocument.RootElement.Clone();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Serializing the text as a JSON string escapes it, so a reply of abc becomes
            // {"raw":"abc"} and the outer parse cannot fail.
            using var rawDocument = JsonDocument.Parse("{\"raw\":" + JsonSerializer.Serialize(json) + "}");
            return rawDocument.RootElement.Clone();
        }
    }
}
