/*
 * Holds one panel's linkage settings and turns them into group and time linkage parameters that
 * carry its identity.
 */
using GalvaRia.Interface.DiyPage;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// Describes the linkage behavior for a dynamic panel.
/// </summary>
public sealed class PanelLinkageContext
{
	public PanelLinkageContext(Guid panelId)
	{
		PanelId = panelId;
		// The container code is derived deterministically from the panel id, so the same id always
		// gives the same code; the setter can still overwrite it.
		DiyContainerHashCode = LinkageIdentityHelper.ToDeterministicInt(panelId);
	}

	public Guid PanelId { get; }
	public WidgetGroupType GroupType { get; set; }
	public bool LinkTime { get; set; }
	/// <summary>
	/// Rebuilt through ToLinkageParam on every read, so it reflects the current property values.
	/// </summary>
	public string DiyGroupId => ToLinkageParam().DiyGroupId;
	public int LayoutScopeHashCode { get; set; } = -1;
	public int DiyContainerHashCode { get; set; } = -1;
	public string GroupName { get; set; } = string.Empty;
	public bool LinkSecurity { get; set; } = true;
	public string WidgetKey { get; set; } = string.Empty;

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
	/// Keeps the times, period, security code and cross-line fields from param but replaces its
	/// group identity with this context's. A null Period or SecurityCode becomes empty, and param
	/// must not be null.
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
