/*
 * Hosts a modal dialog window whose visible chrome is an overlay card centred on a surface above a
 * backdrop, with every option exposed as a styled property. A change to any of those properties
 * re-runs RefreshLayoutState, which copies the values into the card and recomputes the window
 * title, automation name, help text and tab mode. Escape, a backdrop press and the card's own
 * dismiss request all go through RequestClose(reason), which records the reason, raises
 * OverlayDismissRequested and then closes. On Closed the recorded reason becomes
 * LastDismissReason, and focus captured on open is handed back.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public class GalvaRiaDialogWindow : Window
{
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, string>(nameof(HeaderText), string.Empty);

    public static readonly StyledProperty<object?> DialogContentProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, object?>(nameof(DialogContent));

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, object?>(nameof(FooterContent));

    public static readonly StyledProperty<GalvaRiaOverlayTone> ToneProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, GalvaRiaOverlayTone>(nameof(Tone), GalvaRiaOverlayTone.Neutral);

    public static readonly StyledProperty<bool> IsDismissButtonVisibleProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(IsDismissButtonVisible), true);

    public static readonly StyledProperty<bool> IsHeaderVisibleProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(IsHeaderVisible), true);

    public static readonly StyledProperty<bool> CloseOnEscapeProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(CloseOnEscape), true);

    public static readonly StyledProperty<bool> FocusBodyOnOpenProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(FocusBodyOnOpen), true);

    public static readonly StyledProperty<bool> RestoreFocusOnCloseProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(RestoreFocusOnClose), true);

    public static readonly StyledProperty<bool> CloseOnBackdropPressedProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(CloseOnBackdropPressed), false);

    public static readonly StyledProperty<bool> TrapFocusProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, bool>(nameof(TrapFocus), true);

    public static readonly StyledProperty<KeyboardNavigationMode> TabNavigationModeProperty =
        AvaloniaProperty.Register<GalvaRiaDialogWindow, KeyboardNavigationMode>(
            nameof(TabNavigationMode),
            KeyboardNavigationMode.Once);

    private readonly GalvaRiaOverlayCard _overlayCard;
    private readonly Border _backdrop;
    private readonly Border _surface;
    private const string DefaultWindowTitle = "GalvaRia";
    private const string DefaultAutomationName = "对话框";
    private IInputElement? _previouslyFocusedElement;
    private GalvaRiaOverlayDismissReason _pendingDismissReason;
    private bool _isReasonedCloseRequest;
    public event EventHandler<GalvaRiaOverlayDismissRequestedEventArgs>? OverlayDismissRequested;

    static GalvaRiaDialogWindow()
    {
        // Behaviour flags such as CloseOnEscape and TrapFocus also trigger a full refresh, because
        // the help text and the effective tab mode are derived from them.
        HeaderTextProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        DialogContentProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        FooterContentProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        ToneProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        IsDismissButtonVisibleProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        IsHeaderVisibleProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        CloseOnEscapeProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        FocusBodyOnOpenProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        RestoreFocusOnCloseProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        CloseOnBackdropPressedProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        TrapFocusProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
        TabNavigationModeProperty.Changed.AddClassHandler<GalvaRiaDialogWindow>(
            static (window, _) => window.RefreshLayoutState());
    }

    public GalvaRiaDialogWindow()
    {
        Classes.Set("galvaria-dialog", true);
        Background = Brushes.Transparent;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 420;

        // The card raises its own dismiss request, for example from its dismiss button, and the
        // handler forwards that reason so it is recorded like any other close.
        _overlayCard = new GalvaRiaOverlayCard
        {
            Classes = { "galvaria-dialog-card" },
        };
        _overlayCard.OverlayDismissRequested += (_, e) => RequestClose(e.Reason);

        _backdrop = new Border
        {
            Classes = { "galvaria-dialog-backdrop" },
        };
        _backdrop.PointerPressed += (_, e) => HandleBackdropPressed(e);

        _surface = new Border
        {
            Classes = { "galvaria-dialog-surface" },
            Child = _overlayCard,
        };

        // The overlay card and both borders are built before this call, because BuildRoot and
        // RefreshLayoutState read them.
        Content = BuildRoot();
        Opened += (_, _) => HandleOpened();
        Closed += (_, _) => HandleClosed();
        // Class handlers fire only when a value changes, so registered defaults would never reach
        // the card without this first explicit refresh.
        RefreshLayoutState();
    }

    public string HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    public GalvaRiaOverlayTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public bool IsDismissButtonVisible
    {
        get => GetValue(IsDismissButtonVisibleProperty);
        set => SetValue(IsDismissButtonVisibleProperty, value);
    }

    public bool IsHeaderVisible
    {
        get => GetValue(IsHeaderVisibleProperty);
        set => SetValue(IsHeaderVisibleProperty, value);
    }

    public bool CloseOnEscape
    {
        get => GetValue(CloseOnEscapeProperty);
        set => SetValue(CloseOnEscapeProperty, value);
    }

    public bool FocusBodyOnOpen
    {
        get => GetValue(FocusBodyOnOpenProperty);
        set => SetValue(FocusBodyOnOpenProperty, value);
    }

    public bool RestoreFocusOnClose
    {
        get => GetValue(RestoreFocusOnCloseProperty);
        set => SetValue(RestoreFocusOnCloseProperty, value);
    }

    public bool CloseOnBackdropPressed
    {
        get => GetValue(CloseOnBackdropPressedProperty);
        set => SetValue(CloseOnBackdropPressedProperty, value);
    }

    public bool TrapFocus
    {
        get => GetValue(TrapFocusProperty);
        set => SetValue(TrapFocusProperty, value);
    }

    public KeyboardNavigationMode TabNavigationMode
    {
        get => GetValue(TabNavigationModeProperty);
        set => SetValue(TabNavigationModeProperty, value);
    }

    /// <summary>
    /// Stays None until the first close, and is only assigned in HandleClosed.
    /// </summary>
    public GalvaRiaOverlayDismissReason LastDismissReason { get; private set; } = GalvaRiaOverlayDismissReason.None;

    private Control BuildRoot()
    {
        var root = new Grid
        {
            Classes = { "galvaria-dialog-root" },
        };
        // The backdrop and the surface share the one grid cell, and adding the backdrop first puts
        // the surface on top of it.
        root.Children.Add(_backdrop);
        root.Children.Add(_surface);
        return root;
    }

    private void RefreshLayoutState()
    {
        // A non-blank HeaderText wins, otherwise any existing non-blank Title is kept, otherwise
        // DefaultWindowTitle is used. Once a header has been applied, clearing HeaderText leaves
        // that header text in Title.
        Title = !string.IsNullOrWhiteSpace(HeaderText)
            ? HeaderText
            : (!string.IsNullOrWhiteSpace(Title) ? Title : DefaultWindowTitle);
        _overlayCard.HeaderText = HeaderText;
        _overlayCard.BodyContent = DialogContent;
        _overlayCard.FooterContent = FooterContent;
        _overlayCard.Tone = Tone;
        _overlayCard.IsHeaderVisible = IsHeaderVisible;
        _overlayCard.IsDismissButtonVisible = IsDismissButtonVisible;
        _overlayCard.TabNavigationMode = ResolveEffectiveTabNavigationMode();
        AutomationProperties.SetName(this, ResolveAutomationName());
        AutomationProperties.SetHelpText(this, ResolveAutomationHelpText());
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Handling Escape here and returning before base.OnKeyDown keeps the key from being
        // processed further once the dialog starts closing.
        if (CloseOnEscape && e.Key == Key.Escape)
        {
            e.Handled = true;
            RequestClose(GalvaRiaOverlayDismissReason.EscapeKey);
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Example: with a blank HeaderText and Title still equal to DefaultWindowTitle, the name
    /// becomes DefaultAutomationName, so the generic window title is not announced as the dialog's
    /// name.
    /// </summary>
    private string ResolveAutomationName()
    {
        if (!string.IsNullOrWhiteSpace(HeaderText))
        {
            return HeaderText;
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
            return string.Equals(Title, DefaultWindowTitle, StringComparison.Ordinal)
                ? DefaultAutomationName
                : Title;
        }

        return DefaultAutomationName;
    }

    private string ResolveAutomationHelpText()
    {
        // The help text depends on CloseOnEscape and CloseOnBackdropPressed, which is why those
        // properties refresh layout state when they change.
        return GalvaRiaOverlayInteractionPolicy.ResolveCloseHelpText(
            DefaultAutomationName,
            CloseOnEscape,
            CloseOnBackdropPressed,
            "点击遮罩");
    }

    private KeyboardNavigationMode ResolveEffectiveTabNavigationMode()
    {
        return GalvaRiaOverlayInteractionPolicy.ResolveEffectiveTabNavigationMode(
            TrapFocus,
            TabNavigationMode);
    }

    private void HandleOpened()
    {
        // Title is not watched by a class handler, so this refresh lets a Title assigned after the
        // last property change reach the automation name.
        RefreshLayoutState();
        // Focus is captured before anything inside the dialog is focused, so the stored element is
        // whatever held focus when the window opened.
        _previouslyFocusedElement = GalvaRiaOverlayFocusCoordinator.CaptureCurrentFocus(_surface, Owner);

        if (!FocusBodyOnOpen)
        {
            return;
        }

        (ResolveInitialFocusTarget() as InputElement)?.Focus(NavigationMethod.Directional);
    }

    private void HandleClosed()
    {
        // A close that never passed through RequestClose, such as a direct Close() call, leaves
        // the pending reason at None and is reported as Programmatic.
        LastDismissReason = _pendingDismissReason == GalvaRiaOverlayDismissReason.None
            ? GalvaRiaOverlayDismissReason.Programmatic
            : _pendingDismissReason;
        // The pending reason is cleared so a stale reason cannot be reported for a later close.
        _pendingDismissReason = GalvaRiaOverlayDismissReason.None;

        if (!RestoreFocusOnClose)
        {
            return;
        }

        GalvaRiaOverlayFocusCoordinator.RestoreFocus(_previouslyFocusedElement);
    }

    /// <summary>
    /// When backdrop closing is off, the press is left unhandled so it keeps routing normally.
    /// </summary>
    private void HandleBackdropPressed(PointerPressedEventArgs e)
    {
        if (!CloseOnBackdropPressed)
        {
            return;
        }

        e.Handled = true;
        RequestCloseFromBackdrop();
    }

    protected virtual Control? ResolveInitialFocusTarget()
    {
        return GalvaRiaOverlayFocusCoordinator.ResolveInitialFocusTarget(
            DialogContent,
            _overlayCard,
            null);
    }

    /// <summary>
    /// When called from RequestClose(reason), the flag is set and the window simply closes, keeping
    /// the recorded reason and raising no second event. A direct call instead takes the
    /// Programmatic path, which sets the reason and raises the event itself.
    /// </summary>
    protected virtual void RequestClose()
    {
        if (_isReasonedCloseRequest)
        {
            Close();
            return;
        }

        CloseWithReason(GalvaRiaOverlayDismissReason.Programmatic);
    }

    /// <summary>
    /// The event is raised before the window closes. Because the close goes through the virtual
    /// parameterless overload, a subclass override of RequestClose() also sees reasoned closes.
    /// </summary>
    protected virtual void RequestClose(GalvaRiaOverlayDismissReason reason)
    {
        _pendingDismissReason = reason;
        OverlayDismissRequested?.Invoke(this, new GalvaRiaOverlayDismissRequestedEventArgs(reason));
        _isReasonedCloseRequest = true;
        try
        {
            RequestClose();
        }
        finally
        {
            // The finally block clears the flag even if Close throws, so a later direct
            // RequestClose() still records Programmatic.
            _isReasonedCloseRequest = false;
        }
    }

    protected virtual void RequestCloseFromBackdrop()
    {
        RequestClose(GalvaRiaOverlayDismissReason.BackdropPressed);
    }

    private void CloseWithReason(GalvaRiaOverlayDismissReason reason)
    {
        _pendingDismissReason = reason;
        OverlayDismissRequested?.Invoke(this, new GalvaRiaOverlayDismissRequestedEventArgs(reason));
        Close();
    }
}
