/*
 * Routes a security picked through search selection for one panel: when the controller says the
 * panel broadcasts, the security is published from the page; otherwise it goes straight to the
 * active widget. CanHandleSelection makes the same two-way choice, so it answers whether Apply has
 * a path to try.
 */
using System;
using Avalonia.Controls;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.KeyboardElf;

internal sealed class KeyboardElfApplyService : IPanelSecuritySearchSelectionHandler
{
    private readonly PanelLinkageController _panelLinkageController;

    public KeyboardElfApplyService(PanelLinkageController panelLinkageController)
    {
        _panelLinkageController = panelLinkageController;
    }

    public bool CanHandleSelection(Guid panelId, Control? activeWidget)
    {
        // A broadcasting panel accepts without checking the widget, even when activeWidget is
        // null.
        if (_panelLinkageController.ShouldBroadcastSecurity(panelId))
        {
            return true;
        }

        return _panelLinkageController.CanApplySecurityToWidget(activeWidget, SecuritySelectionSource.SearchSelection);
    }

    public bool Apply(Guid panelId, Control? activeWidget, Security security)
    {
        // Null or bad securities stop here, before either path runs.
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        if (_panelLinkageController.ShouldBroadcastSecurity(panelId))
        {
            _panelLinkageController.PublishSecurityFromPage(panelId, security, SecuritySelectionSource.SearchSelection);
            return true;
        }

        return _panelLinkageController.TryApplySecurityToWidget(activeWidget, security, SecuritySelectionSource.SearchSelection);
    }
}
