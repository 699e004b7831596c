/*
 * Derives a panel's capability flags by searching its control tree for linkage widgets, selection
 * receivers and time-linkage parts.
 */
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// Resolves the capabilities exposed by a widget tree.
/// </summary>
public sealed class LinkageCapabilityResolver
{
	public PanelCapabilities Resolve(Avalonia.Controls.Control widget)
	{
		var resolvedCapabilities = PanelCapabilities.None;

		// Both security flags are set together when any widget can send a selection or any
		// receiver accepts one from exchange linkage; a tree holding only an ITimeLinkage part
		// yields TimeLinkage alone.
		if (LinkageControlResolver.ResolveAll<Widget>(widget).Distinct().Any(linkageWidget => linkageWidget.CanSendSecuritySelection)
			|| LinkageControlResolver.ResolveAll<ISecuritySelectionReceiver>(widget).Distinct().Any(receiver => receiver.CanApplySecuritySelection(SecuritySelectionSource.ExchangeLinkage)))
		{
			resolvedCapabilities |= PanelCapabilities.SecuritySearch;
			resolvedCapabilities |= PanelCapabilities.SecurityLinkage;
		}

		if (LinkageControlResolver.TryResolve<ITimeLinkage>(widget, out _))
		{
			resolvedCapabilities |= PanelCapabilities.TimeLinkage;
		}
		return resolvedCapabilities;
	}

	public bool SupportsSecuritySearch(Avalonia.Controls.Control widget)
	{
		// Runs the full Resolve on each call, so the tree is searched again every time.
		return (Resolve(widget) & PanelCapabilities.SecuritySearch) != PanelCapabilities.None;
	}
}
