/*
 * Pushes a panel's linkage identity (layout scope, container code, group name) into every linkage
 * Widget found under a control. Bind records the latest context per control and applies it at
 * once. The Loaded handler applies it again so the tree is searched afresh after load, and
 * detaching from the visual tree drops the record and both handlers.
 */
using Avalonia.Interactivity;
using GalvaRia.Business.Layout;
using System.Linq;
using WidgetLinkageHost = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// Bridges a <see cref="PanelLinkageContext"/> to the Widget-based linkage path.
/// </summary>
public sealed class LinkageBindingAdapter
{
	private readonly Dictionary<Avalonia.Controls.Control, BindingState> _bindingStates = new();

	public void Bind(Avalonia.Controls.Control widget, PanelLinkageContext context)
	{
		if (widget == null)
			return;

		// Handlers are attached only the first time a control is seen, so binding it again just
		// replaces the stored context without stacking subscriptions.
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

	private void WidgetOnLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is Avalonia.Controls.Control widget
			&& _bindingStates.TryGetValue(widget, out var state)
			&& state is not null)
		{
			Apply(widget, state.Context);
		}
	}

	private void WidgetOnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
	{
		// Once the entry is removed, a later Bind treats the control as new and subscribes again.
		if (sender is Avalonia.Controls.Control widget && _bindingStates.Remove(widget))
		{
			widget.Loaded -= WidgetOnLoaded;
			widget.DetachedFromVisualTree -= WidgetOnDetachedFromVisualTree;
		}
	}

	private static void Apply(Avalonia.Controls.Control widget, PanelLinkageContext context)
	{
		// Distinct keeps a widget reached by more than one path from being written twice; a null
		// group name is stored as an empty string.
		var linkageWidgets = LinkageControlResolver.ResolveAll<WidgetLinkageHost>(widget).Distinct().ToList();
		foreach (var linkageWidget in linkageWidgets)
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
