/*
 * Writes a panel's linkage identity (layout scope, container hash, group name) into the
 * LinkageParam of every Widget found under a control. A per-control dictionary holds the latest
 * context. Loaded and DetachedFromVisualTree handlers are hooked on the first Bind. Each load
 * re-applies the stored context. Detaching drops the entry and unhooks both handlers, so a later
 * Bind starts the control afresh.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;

namespace GalvaRia.Workspace.DiyPage;

public sealed class LinkageBindingAdapter
{
    private readonly Dictionary<Control, BindingState> _bindingStates = new();

    public void Bind(Control widget, PanelLinkageContext context)
    {
        if (widget is null)
        {
            return;
        }

        // Handlers are attached only when the control is first tracked, so repeated Bind calls
        // replace the stored context instead of stacking subscriptions.
        if (!_bindingStates.TryGetValue(widget, out var state))
        {
            state = new BindingState();
            _bindingStates[widget] = state;
            widget.Loaded += WidgetOnLoaded;
            widget.DetachedFromVisualTree += WidgetOnDetachedFromVisualTree;
        }

        state.Context = context;
        Apply(widget, context);
    }

    /// <summary>
    /// Re-applies the latest stored context on every load, so widgets the resolver finds at that
    /// point receive the same identifiers.
    /// </summary>
    private void WidgetOnLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && _bindingStates.TryGetValue(control, out var state) && state is not null)
        {
            Apply(control, state.Context);
        }
    }

    private void WidgetOnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Remove returns false for an untracked control, so the handlers are unhooked at most once
        // per tracked Bind.
        if (sender is Control control && _bindingStates.Remove(control))
        {
            control.Loaded -= WidgetOnLoaded;
            control.DetachedFromVisualTree -= WidgetOnDetachedFromVisualTree;
        }
    }

    private static void Apply(Control widget, PanelLinkageContext context)
    {
        // Distinct keeps a widget that the resolver reaches more than once from being written
        // twice; a null GroupName is written as an empty string.
        var widgets = LinkageControlResolver.ResolveAll<Widget>(widget).Distinct();
        foreach (var linkageWidget in widgets)
        {
            linkageWidget.LinkageParam.LayoutScopeHashCode = context.LayoutScopeHashCode;
            linkageWidget.LinkageParam.DiyContainerHashCode = context.DiyContainerHashCode;
            linkageWidget.LinkageParam.DiyGroupName = context.GroupName ?? string.Empty;
        }
    }

    private sealed class BindingState
    {
        public PanelLinkageContext Context { get; set; }
    }
}
