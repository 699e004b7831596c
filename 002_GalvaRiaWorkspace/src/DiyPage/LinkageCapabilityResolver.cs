/*
 * Derives a control's PanelCapabilities by searching its tree through LinkageControlResolver.
 * Security search and security linkage are granted together when any Widget can send a security
 * selection or any receiver accepts one from panel-linkage sync. Time linkage is granted when an
 * ITimeLinkage resolves. Nothing is cached; every call searches again.
 */
using Avalonia.Controls;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using System.Linq;

namespace GalvaRia.Workspace.DiyPage;

public sealed class LinkageCapabilityResolver
{
    public PanelCapabilities Resolve(Control widget)
    {
        var capabilities = PanelCapabilities.None;

        // 只有当控件树里确实能发送或接收标的选择时，才把这个 UI 控件暴露成标的联动面板。
        var hasSecurityLinkage =
            LinkageControlResolver.ResolveAll<Widget>(widget).Distinct().Any(linkageWidget => linkageWidget.CanSendSecuritySelection)
            || LinkageControlResolver.ResolveAll<ISecuritySelectionReceiver>(widget).Distinct().Any(receiver => receiver.CanApplySecuritySelection(SecuritySelectionSource.PanelLinkageSync));

        if (hasSecurityLinkage)
        {
            capabilities |= PanelCapabilities.SecuritySearch;
            capabilities |= PanelCapabilities.SecurityLinkage;
        }

        if (LinkageControlResolver.TryResolve<ITimeLinkage>(widget, out _))
        {
            capabilities |= PanelCapabilities.TimeLinkage;
        }

        return capabilities;
    }

    /// <summary>
    /// Runs a full Resolve on each call and tests only the SecuritySearch bit, which is always set
    /// together with SecurityLinkage.
    /// </summary>
    public bool SupportsSecuritySearch(Control widget)
    {
        return (Resolve(widget) & PanelCapabilities.SecuritySearch) != 0;
    }
}
