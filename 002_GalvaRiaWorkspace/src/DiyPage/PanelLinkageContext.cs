/*
 * Holds one panel's linkage identity: its id, a container hash derived from that id, a layout
 * scope, and group name and type. It also carries flags for security and time linkage. It converts
 * this identity into the DiyGroupLinkageParam and TimeLinkageParam objects that linked widgets
 * exchange.
 */
using System;
using GalvaRia.Interface.DiyPage;

namespace GalvaRia.Workspace.DiyPage;

public sealed class PanelLinkageContext
{
    public PanelLinkageContext(Guid panelId)
    {
        PanelId = panelId;
        // The same Guid always yields the same value of 1 or more, replacing the -1 initializer,
        // though the public setter can still override it.
        DiyContainerHashCode = LinkageIdentityHelper.ToDeterministicInt(panelId);
    }

    public Guid PanelId { get; }

    public int LayoutScopeHashCode { get; set; } = -1;

    public int DiyContainerHashCode { get; set; } = -1;

    public string GroupName { get; set; } = string.Empty;

    public WidgetGroupType GroupType { get; set; }

    public bool LinkSecurity { get; set; } = true;

    public bool LinkTime { get; set; }

    public string WidgetKey { get; set; } = string.Empty;

    /// <summary>
    /// Builds a new DiyGroupLinkageParam on every read, so the id reflects the current scope,
    /// container hash and group name.
    /// </summary>
    public string DiyGroupId => ToLinkageParam().DiyGroupId;

    public DiyGroupLinkageParam ToLinkageParam()
    {
        return new DiyGroupLinkageParam
        {
            LayoutScopeHashCode = LayoutScopeHashCode,
            DiyContainerHashCode = DiyContainerHashCode,
            DiyGroupName = GroupName ?? string.Empty
        };
    }

    /// <summary>
    /// Keeps the time, period, security and crosshair fields from the given param but replaces its
    /// three identity fields with this context's; a null Period or SecurityCode becomes an empty
    /// string.
    /// </summary>
    public TimeLinkageParam ToTimeParam(TimeLinkageParam param)
    {
        var linkageParam = ToLinkageParam();
        return new TimeLinkageParam
        {
            LayoutScopeHashCode = linkageParam.LayoutScopeHashCode,
            DiyContainerHashCode = linkageParam.DiyContainerHashCode,
            DiyGroupName = linkageParam.DiyGroupName,
            BeginTime = param.BeginTime,
            EndTime = param.EndTime,
            Period = param.Period ?? string.Empty,
            SecurityCode = param.SecurityCode ?? string.Empty,
            CrossLinePrice = param.CrossLinePrice,
            MenuIsShowCrossLine = param.MenuIsShowCrossLine
        };
    }
}
