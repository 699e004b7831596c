/*
 * Builds the small icon buttons shown in panel headers and supplies the types that drive them. The
 * factory creates fixed 20×20 icon buttons with an automation label, an optional tooltip and a
 * right-hand gap. PanelHeaderController uses injected delegates to resolve a node's active widget
 * and capabilities, then combines them with page options into a header state and a search status.
 * The overflow types model menu rows that are either actions or separators. The store holds the
 * current list, and an attached property lets an action be kept on any control.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

public static class PanelHeaderActionButtonFactory
{
    /// <summary>
    /// This value is used for Width, Height and their minimums, so layout cannot shrink the button
    /// below 20.
    /// </summary>
    internal const double ActionButtonBoxSize = 20;

    public static FxButton CreateIconButton(
        string iconKey,
        double iconSize,
        bool isVisible,
        bool isActive,
        double opacity,
        string toolTip,
        Action<FxButton> onClick)
    {
        // isActive controls IsEnabled, while visibility and opacity are set independently, so a
        // visible button can still be disabled or dimmed.
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = iconKey,
            IconSize = iconSize,
            Size = GalvaRiaControlSize.Small,
            Width = ActionButtonBoxSize,
            Height = ActionButtonBoxSize,
            MinWidth = ActionButtonBoxSize,
            MinHeight = ActionButtonBoxSize,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            IsVisible = isVisible,
            IsEnabled = isActive,
            Opacity = opacity
        };
        // A blank or whitespace tooltip falls back to a fixed generic label, and the same text
        // goes to both string arguments, so the button always has an automation label.
        GalvaRiaAutomation.SetControl(
            button,
            string.IsNullOrWhiteSpace(toolTip)
                ? "面板操作"
                : toolTip,
            string.IsNullOrWhiteSpace(toolTip)
                ? "面板操作"
                : toolTip,
            AutomationControlType.Button);
        // Only the right margin is set, which leaves a gap before the next action button.
        button.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            AdjacentActionGapMarginMetric,
            ComponentMetricKeys.MarginNone);
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        // The visible tooltip is attached only for non-blank text, unlike the automation label,
        // which always receives a value.
        if (!string.IsNullOrWhiteSpace(toolTip))
        {
            ToolTip.SetTip(button, toolTip);
        }

        // The handler passes the clicked button itself to the caller's callback.
        button.Click += (_, _) => onClick(button);
        return button;
    }

    internal static readonly string AdjacentActionGapMarginMetric = ComponentMetricKeys.MarginMd;
}

public sealed class PanelHeaderController
{
    private readonly DiyPageOptions _options;
    private readonly IPanelSecuritySearchController _panelSecuritySearchController;
    private readonly Func<DiyLayoutNode, Control?> _activeWidgetResolver;
    private readonly Func<Control?, PanelCapabilities> _capabilityResolver;

    public PanelHeaderController(
        DiyPageOptions options,
        IPanelSecuritySearchController panelSecuritySearchController,
        Func<DiyLayoutNode, Control?> activeWidgetResolver,
        Func<Control?, PanelCapabilities> capabilityResolver)
    {
        _options = options;
        _panelSecuritySearchController = panelSecuritySearchController;
        _activeWidgetResolver = activeWidgetResolver;
        _capabilityResolver = capabilityResolver;
    }

    /// <summary>
    /// canSearch is true when the node has any tabs or a non-empty WidgetKey. The search symbol
    /// needs the page option and the per-node predicate, and a missing predicate counts as true.
    /// For example, with the option on and no predicate, showSearchSymbol is true.
    /// </summary>
    public PanelHeaderState CreateState(DiyLayoutNode node)
    {
        var activeWidget = _activeWidgetResolver(node);
        var capabilities = _capabilityResolver(activeWidget);
        var canSearch = node.Tabs.Count > 0 || !string.IsNullOrEmpty(node.WidgetKey);
        var showSearchSymbol = _options.ShowSecuritySearchButton &&
                               (_options.ShouldShowSecuritySearchButton?.Invoke(node) ?? true);

        return PanelHeaderState.CreateForPage(
            activeWidget,
            capabilities,
            canSearch,
            _options.ShowGroupButton,
            showSearchSymbol);
    }

    /// <summary>
    /// The widget cached in the state is preferred, with the resolver as fallback. The resolved
    /// widget, CanOpen and the hint are returned as content, indicator and tooltip.
    /// </summary>
    public (Control? SearchContent, bool ShowSearchIndicator, string SearchTooltip) GetSearchState(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState)
    {
        var resolvedWidget = panelHeaderState.ActiveWidget ?? _activeWidgetResolver(node);
        var canOpen = _panelSecuritySearchController.CanOpen(node.PanelId, resolvedWidget);
        var hint = _panelSecuritySearchController.GetOpenHint(node.PanelId, resolvedWidget);
        return (resolvedWidget, canOpen, hint);
    }
}

/// <summary>
/// Header calls its delegate on every read instead of caching, and CanInvoke defaults to a delegate
/// that always returns true.
/// </summary>
internal sealed class PanelHeaderOverflowAction
{
    private readonly Func<string> _resolveHeader;

    public PanelHeaderOverflowAction(
        Func<string> resolveHeader,
        Action<Control> invoke,
        Func<bool>? canInvoke = null)
    {
        _resolveHeader = resolveHeader;
        Invoke = invoke;
        CanInvoke = canInvoke ?? (() => true);
    }

    public string Header => _resolveHeader();

    public Action<Control> Invoke { get; }

    public Func<bool> CanInvoke { get; }
}

/// <summary>
/// The private constructor and its two factories keep entries consistent: a separator has a null
/// Action, and an action entry has IsSeparator false.
/// </summary>
internal sealed class PanelHeaderOverflowMenuEntry
{
    private PanelHeaderOverflowMenuEntry(PanelHeaderOverflowAction? action, bool isSeparator)
    {
        Action = action;
        IsSeparator = isSeparator;
    }

    public static PanelHeaderOverflowMenuEntry ForAction(PanelHeaderOverflowAction action)
    {
        return new PanelHeaderOverflowMenuEntry(action, false);
    }

    public static PanelHeaderOverflowMenuEntry Separator()
    {
        return new PanelHeaderOverflowMenuEntry(null, true);
    }

    public PanelHeaderOverflowAction? Action { get; }

    public bool IsSeparator { get; }
}

/// <summary>
/// Entries exposes the live list rather than a copy, so a reader holding it sees each later
/// Replace.
/// </summary>
internal sealed class PanelHeaderOverflowActionStore
{
    private readonly List<PanelHeaderOverflowMenuEntry> _entries = [];

    public IReadOnlyList<PanelHeaderOverflowMenuEntry> Entries => _entries;

    public void Replace(IEnumerable<PanelHeaderOverflowMenuEntry> entries)
    {
        _entries.Clear();
        _entries.AddRange(entries);
    }
}

internal static class PanelHeaderOverflowActionHost
{
    /// <summary>
    /// The property is registered for Control with a null default, so GetAction returns null for
    /// controls that never had an action set.
    /// </summary>
    public static readonly AttachedProperty<PanelHeaderOverflowAction?> ActionProperty =
        AvaloniaProperty.RegisterAttached<Control, PanelHeaderOverflowAction?>(
            "Action",
            typeof(PanelHeaderOverflowActionHost));

    public static PanelHeaderOverflowAction? GetAction(Control control)
    {
        return control.GetValue(ActionProperty);
    }

    public static void SetAction(Control control, PanelHeaderOverflowAction? action)
    {
        control.SetValue(ActionProperty, action);
    }
}
