/*
 * Input and result shapes for the workspace layout capabilities. Each request class holds what one
 * layout action takes: Required marks mandatory fields and Description supplies field text. Most
 * actions accept an optional PageKey, while template actions are keyed by template name or raw
 * template JSON.
 */
using GalvaRia.Interface.Capabilities;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace GalvaRia.Capabilities.Workspace;

public sealed class LayoutApplyNamedTemplateCapabilityRequest
{
    [Required]
    [Description("模板名称")]
    public string TemplateName { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    /// <summary>
    /// Nullable, so an omitted value can be told apart from an explicit false.
    /// </summary>
    [Description("是否先清空现有面板")]
    public bool? Replace { get; set; }
}

public sealed class LayoutApplyTemplateCapabilityRequest
{
    [Required]
    [Description("布局模板 JSON 字符串")]
    public string TemplateJson { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    [Description("是否先清空现有面板")]
    public bool? Replace { get; set; }
}

public sealed class LayoutCloseAllPagesCapabilityRequest
{
    public string? PageKey { get; set; }
}

public sealed class LayoutClosePageCapabilityRequest
{
    public string? PageKey { get; set; }
}

public sealed class LayoutDeleteTemplateCapabilityRequest
{
    [Required]
    [Description("待删除的模板名称")]
    public string TemplateName { get; set; } = string.Empty;
}

public sealed class LayoutDuplicatePageCapabilityRequest
{
    public string? PageKey { get; set; }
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
/// Operation decides which of the optional fields below are relevant; the rest may stay null.
/// </summary>
public sealed class LayoutEditCapabilityRequest
{
    [Required]
    [Description("布局编辑操作类型：dock-widget / move-panel / stack-as-tabs / set-split-ratio / set-active-tab / set-group / remove-panel")]
    public string Operation { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    public string? WidgetKey { get; set; }

    [Description("位置描述：left / right / top / bottom / center")]
    public string? Position { get; set; }

    public double? Ratio { get; set; }

    public int? TabIndex { get; set; }

    public string? SourcePanelId { get; set; }

    public int? SourceIndex { get; set; }

    public string? TargetPanelId { get; set; }

    public int? TargetIndex { get; set; }

    /// <summary>
    /// Null and empty string differ here: an empty string clears the grouping.
    /// </summary>
    [Description("set-group 的联动分组编号：1-9；传空字符串取消分组")]
    public string? GroupName { get; set; }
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
/// JsonElement fields carry layout, widget and screenshot data as raw JSON with no fixed schema.
/// </summary>
public sealed record LayoutInspectCapabilityResult(
    JsonElement Layout,
    JsonElement DisplayedWidgets,
    JsonElement Screenshot);

/// <summary>
/// Has no members, so listing templates takes no input.
/// </summary>
public sealed class LayoutListTemplatesCapabilityRequest
{
}
