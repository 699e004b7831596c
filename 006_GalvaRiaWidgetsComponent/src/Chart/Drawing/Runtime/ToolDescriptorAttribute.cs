using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// Describes a drawing tool class: its type, display name, icon, menu group, anchor count and the
/// legacy source files it was ported from. The tool's own overrides are what the chart reads.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class ToolDescriptorAttribute : Attribute
{
    public ToolDescriptorAttribute(DrawingToolType toolType)
    {
        ToolType = toolType;
    }

    public DrawingToolType ToolType { get; }

    public string DisplayName { get; set; } = string.Empty;

    public string IconKey { get; set; } = string.Empty;

    public DrawingToolCategory Category { get; set; } = DrawingToolCategory.Other;

    public int RequiredAnchorCount { get; set; }

    public string[] SourceFiles { get; set; } = [];
}
