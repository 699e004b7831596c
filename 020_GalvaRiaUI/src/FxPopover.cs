/*
 * Hosts an overlay card inside a popover surface as the Popup child, placed below its target by
 * default, and forwards the card's header, body, footer, tone and dismiss button as properties.
 * Closing from the card's dismiss button, the Escape key or code goes through the RequestClose
 * overloads. They record a pending reason, raise OverlayDismissRequested and set IsOpen to false.
 * The Closed handler turns that reason into LastDismissReason and restores the focus that the
 * Opened handler captured. RefreshOverlayState reapplies light-dismiss, tab navigation and
 * automation text on open and whenever a property it depends on changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.UI;

/// <summary>
/// Inline popover wrapper backed by the existing Avalonia Popup control.
/// 基于现有 Avalonia Popup 控件的轻量浮层包装。
/// </summary>
public class FxPopover : Avalonia.Controls.Primitives.Popup
{
    public static readonly StyledProperty<bool> CloseOnEscapeProperty =
        AvaloniaProperty.Register<FxPopover, bool>(nameof(CloseOnEscape), defaultValue: true);

    public static readonly StyledProperty<bool> FocusBodyOnOpenProperty =
        AvaloniaProperty.Register<FxPopover, bool>(nameof(FocusBodyOnOpen), defaultValue: true);

    public static readonly StyledProperty<bool> RestoreFocusOnCloseProperty =
        AvaloniaProperty.Register<FxPopover, bool>(nameof(RestoreFocusOnClose), defaultValue: true);

    public static readonly StyledProperty<bool> CloseOnLightDismissProperty =
        AvaloniaProperty.Register<FxPopover, bool>(nameof(CloseOnLightDismiss), defaultValue: true);

    public static readonly StyledProperty<bool> TrapFocusProperty =
        AvaloniaProperty.Register<FxPopover, bool>(nameof(TrapFocus), defaultValue: true);

    public static readonly StyledProperty<KeyboardNavigationMode> TabNavigationModeProperty =
        AvaloniaProperty.Register<FxPopover, KeyboardNavigationMode>(nameof(TabNavigationMode), KeyboardNavigationMode.Once);

    /// <summary>
    /// Wraps the card; it is the Popup's Child and receives the Escape key handling.
    /// </summary>
    private readonly GalvaRiaPopoverSurface _surface;
    private readonly GalvaRiaOverlayCard _overlayCard;
    /// <summary>
    /// Focus captured on open and handed back on close when RestoreFocusOnClose is set.
    /// </summary>
    private IInputElement? _previouslyFocusedElement;
    /// <summary>
    /// Reason of a close in progress; None outside one, and reset after every Closed event.
    /// </summary>
    private GalvaRiaOverlayDismissReason _pendingDismissReason;
    /// <summary>
    /// True only while RequestClose(reason) is calling RequestClose(), so that call closes without
    /// raising the event a second time.
    /// </summary>
    private bool _isReasonedCloseRequest;

    static FxPopover()
    {
        // Only properties that RefreshOverlayState reads are hooked here; FocusBodyOnOpen and
        // RestoreFocusOnClose are read directly at open and close time.
        TabNavigationModeProperty.Changed.AddClassHandler<FxPopover>((popover, _) => popover.RefreshOverlayState());
        CloseOnLightDismissProperty.Changed.AddClassHandler<FxPopover>((popover, _) => popover.RefreshOverlayState());
        CloseOnEscapeProperty.Changed.AddClassHandler<FxPopover>((popover, _) => popover.RefreshOverlayState());
        TrapFocusProperty.Changed.AddClassHandler<FxPopover>((popover, _) => popover.RefreshOverlayState());
    }

    public object? PopoverContent
    {
        get => _overlayCard.BodyContent;
        // Accepts only a Control or null; any other value throws ArgumentException and leaves the
        // body unchanged.
        set
        {
            if (value is null)
            {
                _overlayCard.BodyContent = null;
            }
            else if (value is Control control)
            {
                _overlayCard.BodyContent = control;
            }
            else
            {
                throw new ArgumentException("PopoverContent 仅支持 Avalonia.Controls.Control。", nameof(value));
            }
        }
    }

    public string? HeaderText
    {
        get => _overlayCard.HeaderText;
        set
        {
            // The header feeds the automation name, so state is reapplied after every change.
            _overlayCard.HeaderText = value;
            RefreshOverlayState();
        }
    }

    public object? FooterContent
    {
        get => _overlayCard.FooterContent;
        set
        {
            _overlayCard.FooterContent = value;
            RefreshOverlayState();
        }
    }

    public GalvaRiaOverlayTone Tone
    {
        get => _overlayCard.Tone;
        set
        {
            // Tone supplies the automation name when the header is blank.
            _overlayCard.Tone = value;
            RefreshOverlayState();
        }
    }
    public bool IsDismissButtonVisible
    {
        get => _overlayCard.IsDismissButtonVisible;
        set
        {
            _overlayCard.IsDismissButtonVisible = value;
            RefreshOverlayState();
        }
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

    public bool CloseOnLightDismiss
    {
        get => GetValue(CloseOnLightDismissProperty);
        set => SetValue(CloseOnLightDismissProperty, value);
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
    /// Set when the popup closes, from the pending reason or, failing that, from
    /// ResolveCompletedDismissReason's fallback.
    /// </summary>
    public GalvaRiaOverlayDismissReason LastDismissReason { get; private set; }

    public event EventHandler<GalvaRiaOverlayDismissRequestedEventArgs>? OverlayDismissRequested;

    public FxPopover()
    {
        _overlayCard = new GalvaRiaOverlayCard();
        // The card's own dismiss request is routed through the reasoned close path with the card's
        // reason.
        _overlayCard.OverlayDismissRequested += (_, e) => RequestClose(e.Reason);

        _surface = new GalvaRiaPopoverSurface
        {
            SurfaceContent = _overlayCard
        };
        Child = _surface;

        Placement = PlacementMode.Bottom;
        Opened += (_, _) => OnPopoverOpened();
        Closed += (_, _) => OnPopoverClosed();

        _surface.KeyDown += SurfaceOnKeyDown;
        // Applies the initial light-dismiss and tab settings, since no property change has fired
        // yet.
        RefreshOverlayState();
    }

    private void RefreshOverlayState()
    {
        IsLightDismissEnabled = CloseOnLightDismiss;
        _overlayCard.TabNavigationMode = ResolveEffectiveTabNavigationMode();
        AutomationProperties.SetName(this, ResolveAutomationName());
        AutomationProperties.SetHelpText(this, ResolveAutomationHelpText());
    }

    protected virtual void OnPopoverOpened()
    {
        RefreshOverlayState();
        // Capture uses the placement target when one is set, otherwise the surface, as the context
        // for finding current focus.
        _previouslyFocusedElement = GalvaRiaOverlayFocusCoordinator.CaptureCurrentFocus(PlacementTarget ?? _surface);

        if (!FocusBodyOnOpen)
        {
            return;
        }

        ResolveInitialFocusTarget()?.Focus(NavigationMethod.Directional);
    }

    protected virtual void OnPopoverClosed()
    {
        LastDismissReason = ResolveCompletedDismissReason();
        // Cleared so a later close with no explicit reason falls back to the inferred reason.
        _pendingDismissReason = GalvaRiaOverlayDismissReason.None;

        if (!RestoreFocusOnClose)
        {
            return;
        }

        GalvaRiaOverlayFocusCoordinator.RestoreFocus(_previouslyFocusedElement);
    }

    private void SurfaceOnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!CloseOnEscape || e.Key != Key.Escape)
        {
            return;
        }

        // Marking the event handled keeps the Escape press from reaching outer handlers once it
        // has closed the popover.
        e.Handled = true;
        RequestClose(GalvaRiaOverlayDismissReason.EscapeKey);
    }

    protected virtual Control? ResolveInitialFocusTarget()
    {
        return GalvaRiaOverlayFocusCoordinator.ResolveInitialFocusTarget(_overlayCard.BodyContent, _surface);
    }

    /// <summary>
    /// Called without a reason, this reports the close as Programmatic. Called from
    /// RequestClose(reason), it only sets IsOpen to false, because the event has already been
    /// raised. Overrides therefore run for every close request.
    /// </summary>
    protected virtual void RequestClose()
    {
        if (_isReasonedCloseRequest)
        {
            IsOpen = false;
            return;
        }

        CloseWithReason(GalvaRiaOverlayDismissReason.Programmatic);
    }

    protected virtual void RequestClose(GalvaRiaOverlayDismissReason reason)
    {
        // The reason is stored before raising the event, so it survives into the Closed handler.
        _pendingDismissReason = reason;
        OverlayDismissRequested?.Invoke(this, new GalvaRiaOverlayDismissRequestedEventArgs(reason));
        _isReasonedCloseRequest = true;
        try
        {
            RequestClose();
        }
        finally
        {
            _isReasonedCloseRequest = false;
        }
    }

    private void CloseWithReason(GalvaRiaOverlayDismissReason reason)
    {
        _pendingDismissReason = reason;
        OverlayDismissRequested?.Invoke(this, new GalvaRiaOverlayDismissRequestedEventArgs(reason));
        IsOpen = false;
    }

    /// <summary>
    /// With no recorded reason, the popup closed without going through RequestClose, for example by
    /// light dismiss or a direct IsOpen write. The reason is then inferred only from whether light
    /// dismiss is enabled.
    /// </summary>
    private GalvaRiaOverlayDismissReason ResolveCompletedDismissReason()
    {
        if (_pendingDismissReason != GalvaRiaOverlayDismissReason.None)
        {
            return _pendingDismissReason;
        }

        return CloseOnLightDismiss
            ? GalvaRiaOverlayDismissReason.LightDismiss
            : GalvaRiaOverlayDismissReason.Programmatic;
    }

    private string ResolveAutomationName()
    {
        // A non-blank header wins; otherwise the tone picks the name, and unlisted tones get the
        // generic name.
        if (!string.IsNullOrWhiteSpace(HeaderText))
        {
            return HeaderText!;
        }

        return Tone switch
        {
            GalvaRiaOverlayTone.Info => "信息浮层",
            GalvaRiaOverlayTone.Success => "成功浮层",
            GalvaRiaOverlayTone.Warning => "警告浮层",
            GalvaRiaOverlayTone.Error => "错误浮层",
            _ => "浮层",
        };
    }

    private string ResolveAutomationHelpText()
    {
        return GalvaRiaOverlayInteractionPolicy.ResolveCloseHelpText(
            "浮层",
            CloseOnEscape,
            CloseOnLightDismiss,
            "点击浮层外");
    }

    private KeyboardNavigationMode ResolveEffectiveTabNavigationMode()
    {
        // Trap focus and the requested mode are combined by the shared policy and applied to the
        // card, not to the popup.
        return GalvaRiaOverlayInteractionPolicy.ResolveEffectiveTabNavigationMode(
            trapFocus: TrapFocus,
            requestedMode: TabNavigationMode);
    }
}
