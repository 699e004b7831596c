/*
 * Hides scroll bars until the pointer is over a scroll viewer or one of its thumbs is being
 * dragged, then shows them with the visibility the app asked for. Class handlers are registered
 * once and act on every ScrollViewer, not only this subclass, and the attached
 * ShowScrollBarsOnPointerOver flag defaults to true. For each viewer, attached properties hold the
 * requested ("normal") visibility of each axis, whether it has been captured, a drag flag and a
 * guard flag. Loading, pointer enter and exit, and drag start and end all lead into
 * ApplyHoverScrollBarState, which writes the resolved values into the real visibility properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 滚动视图。
/// </summary>
public class FxScrollViewer : ScrollViewer
{
    /// <summary>
    /// Guards EnsureHoverScrollBarBehaviorRegistered so the class handlers are added only once.
    /// </summary>
    private static bool _hoverScrollBarBehaviorRegistered;

    /// <summary>
    /// Defaults to true, so every ScrollViewer gets the hover behaviour once the handlers are
    /// registered. Set it to false to leave a viewer's scroll bars exactly as the app sets them.
    /// </summary>
    public static readonly AttachedProperty<bool> ShowScrollBarsOnPointerOverProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, bool>(
            nameof(ShowScrollBarsOnPointerOver),
            true);

    /// <summary>
    /// The visibility requested for the horizontal axis. It is read only after a capture has filled
    /// it, so the Disabled default is never applied on its own.
    /// </summary>
    private static readonly AttachedProperty<ScrollBarVisibility> NormalHorizontalScrollBarVisibilityProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, ScrollBarVisibility>(
            "NormalHorizontalScrollBarVisibility",
            ScrollBarVisibility.Disabled);

    private static readonly AttachedProperty<ScrollBarVisibility> NormalVerticalScrollBarVisibilityProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, ScrollBarVisibility>(
            "NormalVerticalScrollBarVisibility",
            ScrollBarVisibility.Disabled);

    /// <summary>
    /// Set once both normal values hold a snapshot, and cleared whenever the hover switch changes.
    /// </summary>
    private static readonly AttachedProperty<bool> IsHoverScrollBarStateCapturedProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, bool>(
            "IsHoverScrollBarStateCaptured");

    /// <summary>
    /// True while this code writes the real visibility properties, so OnScrollBarVisibilityChanged
    /// can tell its own writes from the app's.
    /// </summary>
    private static readonly AttachedProperty<bool> IsApplyingHoverScrollBarStateProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, bool>(
            "IsApplyingHoverScrollBarState");

    /// <summary>
    /// Keeps the bars visible while a thumb is dragged, even if the pointer leaves the viewer.
    /// </summary>
    private static readonly AttachedProperty<bool> IsScrollBarDragActiveProperty =
        AvaloniaProperty.RegisterAttached<FxScrollViewer, ScrollViewer, bool>(
            "IsScrollBarDragActive");

    /// <summary>
    /// Runs before the first FxScrollViewer is created or a static member is used, so merely using
    /// the class turns the behaviour on for the whole app.
    /// </summary>
    static FxScrollViewer()
    {
        EnsureHoverScrollBarBehaviorRegistered();
    }

    public FxScrollViewer()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.scroll.viewer");
        HorizontalWheelScrollBehavior.SetIsEnabled(this, true);
    }

    public bool ShowScrollBarsOnPointerOver
    {
        get => GetShowScrollBarsOnPointerOver(this);
        set => SetShowScrollBarsOnPointerOver(this, value);
    }

    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    /// <summary>
    /// Public so code can switch the behaviour on for plain ScrollViewers without creating an
    /// FxScrollViewer. Calling it first runs the static constructor, which already registers, so
    /// this call then returns at once.
    /// </summary>
    public static void EnsureHoverScrollBarBehaviorRegistered()
    {
        if (_hoverScrollBarBehaviorRegistered)
        {
            return;
        }

        _hoverScrollBarBehaviorRegistered = true;
        LoadedEvent.AddClassHandler<ScrollViewer>(
            (scrollViewer, _) =>
            {
                // A fresh load starts with no drag in progress, so a drag flag left over from
                // before the viewer was unloaded cannot keep the bars shown.
                SetIsScrollBarDragActive(scrollViewer, false);
                ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);
        PointerEnteredEvent.AddClassHandler<ScrollViewer>(
            (scrollViewer, _) => ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);
        PointerExitedEvent.AddClassHandler<ScrollViewer>(
            (scrollViewer, _) => ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);
        // Thumb drag events bubble up to the scroll bar that holds the thumb, and
        // GetOwningScrollViewer maps them to the viewer.
        Thumb.DragStartedEvent.AddClassHandler<ScrollBar>(
            OnScrollBarDragStarted,
            RoutingStrategies.Bubble,
            handledEventsToo: false);
        Thumb.DragCompletedEvent.AddClassHandler<ScrollBar>(
            OnScrollBarDragCompleted,
            RoutingStrategies.Bubble,
            handledEventsToo: false);

        // These three handlers keep the stored normal values and the hover switch in step with
        // later changes on the viewer.
        ShowScrollBarsOnPointerOverProperty.Changed.AddClassHandler<ScrollViewer>(
            (scrollViewer, _) => OnShowScrollBarsOnPointerOverChanged(scrollViewer));
        ScrollViewer.HorizontalScrollBarVisibilityProperty.Changed.AddClassHandler<ScrollViewer>(
            (scrollViewer, e) => OnScrollBarVisibilityChanged(scrollViewer, e, true));
        ScrollViewer.VerticalScrollBarVisibilityProperty.Changed.AddClassHandler<ScrollViewer>(
            (scrollViewer, e) => OnScrollBarVisibilityChanged(scrollViewer, e, false));
    }

    public static bool GetShowScrollBarsOnPointerOver(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(ShowScrollBarsOnPointerOverProperty);

    public static void SetShowScrollBarsOnPointerOver(ScrollViewer scrollViewer, bool value)
        => scrollViewer.SetValue(ShowScrollBarsOnPointerOverProperty, value);

    /// <summary>
    /// Clearing the captured flag makes the next apply take a new snapshot of the live visibility.
    /// Example: turning the flag off after a capture, with normal Vertical Auto while the bars are
    /// Hidden, restores Auto. Turning it on takes the current values as the new normals and hides
    /// the bars if the pointer is elsewhere.
    /// </summary>
    private static void OnShowScrollBarsOnPointerOverChanged(ScrollViewer scrollViewer)
    {
        var wasCaptured = GetIsHoverScrollBarStateCaptured(scrollViewer);
        SetIsHoverScrollBarStateCaptured(scrollViewer, false);

        if (!GetShowScrollBarsOnPointerOver(scrollViewer))
        {
            if (wasCaptured)
            {
                ApplyRawScrollBarVisibility(
                    scrollViewer,
                    GetNormalHorizontalScrollBarVisibility(scrollViewer),
                    GetNormalVerticalScrollBarVisibility(scrollViewer));
            }

            return;
        }

        ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver);
    }

    private static void OnScrollBarVisibilityChanged(
        ScrollViewer scrollViewer,
        AvaloniaPropertyChangedEventArgs e,
        bool isHorizontal)
    {
        // Skips writes made by ApplyRawScrollBarVisibility, and all changes while hover mode is
        // off, when the app's value simply stands.
        if (GetIsApplyingHoverScrollBarState(scrollViewer) || !GetShowScrollBarsOnPointerOver(scrollViewer))
        {
            return;
        }

        if (e.NewValue is not ScrollBarVisibility value)
        {
            return;
        }

        // This does nothing once a capture exists. The normal value for the axis just set then
        // takes the app's request and is resolved again for the current hover state, so a request
        // made while the pointer is away is stored but stays hidden unless it is Disabled.
        CaptureHoverScrollBarState(scrollViewer);

        if (isHorizontal)
        {
            SetNormalHorizontalScrollBarVisibility(scrollViewer, value);
        }
        else
        {
            SetNormalVerticalScrollBarVisibility(scrollViewer, value);
        }

        // A request on one axis before any capture still marks the state as captured. The other
        // axis then uses its live value, snapshotted above.
        SetIsHoverScrollBarStateCaptured(scrollViewer, true);
        ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver);
    }

    /// <summary>
    /// Snapshots both live visibilities as the normal values the first time hover mode acts on a
    /// viewer, and later calls keep the stored values.
    /// </summary>
    private static void CaptureHoverScrollBarState(ScrollViewer scrollViewer)
    {
        if (GetIsHoverScrollBarStateCaptured(scrollViewer) || !GetShowScrollBarsOnPointerOver(scrollViewer))
        {
            return;
        }

        SetNormalHorizontalScrollBarVisibility(scrollViewer, scrollViewer.HorizontalScrollBarVisibility);
        SetNormalVerticalScrollBarVisibility(scrollViewer, scrollViewer.VerticalScrollBarVisibility);
        SetIsHoverScrollBarStateCaptured(scrollViewer, true);
    }

    private static void ApplyHoverScrollBarState(ScrollViewer scrollViewer, bool isPointerOver)
    {
        if (!GetShowScrollBarsOnPointerOver(scrollViewer))
        {
            return;
        }

        CaptureHoverScrollBarState(scrollViewer);
        // A drag counts as hover, so the bars stay shown while a thumb is held outside the viewer.
        var isFeedbackVisible = isPointerOver || GetIsScrollBarDragActive(scrollViewer);
        var horizontal = ResolveHoverVisibility(GetNormalHorizontalScrollBarVisibility(scrollViewer), isFeedbackVisible);
        var vertical = ResolveHoverVisibility(GetNormalVerticalScrollBarVisibility(scrollViewer), isFeedbackVisible);
        ApplyRawScrollBarVisibility(scrollViewer, horizontal, vertical);
    }

    private static void OnScrollBarDragStarted(ScrollBar scrollBar, VectorEventArgs e)
    {
        var scrollViewer = GetOwningScrollViewer(scrollBar, e.Source);
        if (scrollViewer is null)
        {
            return;
        }

        SetIsScrollBarDragActive(scrollViewer, true);
        ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver);
    }

    private static void OnScrollBarDragCompleted(ScrollBar scrollBar, VectorEventArgs e)
    {
        var scrollViewer = GetOwningScrollViewer(scrollBar, e.Source);
        if (scrollViewer is null)
        {
            return;
        }

        // Ending the drag hides the bars again unless the pointer is still over the viewer.
        SetIsScrollBarDragActive(scrollViewer, false);
        ApplyHoverScrollBarState(scrollViewer, scrollViewer.IsPointerOver);
    }

    private static ScrollViewer? GetOwningScrollViewer(ScrollBar scrollBar, object? eventSource)
    {
        // Only a Thumb whose nearest ScrollBar ancestor is this bar counts, so a bubbling drag
        // from a bar nested further down is not handled a second time by an outer bar.
        if (eventSource is not Thumb thumb
            || thumb.GetVisualAncestors().OfType<ScrollBar>().FirstOrDefault() != scrollBar)
        {
            return null;
        }

        // Bars that were not created by a ScrollViewer template give null and are ignored.
        return scrollBar.TemplatedParent as ScrollViewer;
    }

    private static void ApplyRawScrollBarVisibility(
        ScrollViewer scrollViewer,
        ScrollBarVisibility horizontal,
        ScrollBarVisibility vertical)
    {
        // The guard stays set while both setters raise their change handlers, and finally clears
        // it even if a setter throws, so later changes from the app are not ignored.
        SetIsApplyingHoverScrollBarState(scrollViewer, true);
        try
        {
            scrollViewer.HorizontalScrollBarVisibility = horizontal;
            scrollViewer.VerticalScrollBarVisibility = vertical;
        }
        finally
        {
            SetIsApplyingHoverScrollBarState(scrollViewer, false);
        }
    }

    private static ScrollBarVisibility ResolveHoverVisibility(
        ScrollBarVisibility normalVisibility,
        bool isPointerOver)
    {
        // Disabled is kept in both states. Otherwise shown bars use the normal value and hidden
        // bars use Hidden: normal Auto gives Auto on hover and Hidden away from it. The flag
        // received is the combined pointer-or-drag value.
        if (normalVisibility == ScrollBarVisibility.Disabled)
        {
            return ScrollBarVisibility.Disabled;
        }

        return isPointerOver ? normalVisibility : ScrollBarVisibility.Hidden;
    }

    private static ScrollBarVisibility GetNormalHorizontalScrollBarVisibility(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(NormalHorizontalScrollBarVisibilityProperty);

    private static void SetNormalHorizontalScrollBarVisibility(ScrollViewer scrollViewer, ScrollBarVisibility value)
        => scrollViewer.SetValue(NormalHorizontalScrollBarVisibilityProperty, value);

    private static ScrollBarVisibility GetNormalVerticalScrollBarVisibility(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(NormalVerticalScrollBarVisibilityProperty);

    private static void SetNormalVerticalScrollBarVisibility(ScrollViewer scrollViewer, ScrollBarVisibility value)
        => scrollViewer.SetValue(NormalVerticalScrollBarVisibilityProperty, value);

    private static bool GetIsHoverScrollBarStateCaptured(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(IsHoverScrollBarStateCapturedProperty);

    private static void SetIsHoverScrollBarStateCaptured(ScrollViewer scrollViewer, bool value)
        => scrollViewer.SetValue(IsHoverScrollBarStateCapturedProperty, value);

    private static bool GetIsApplyingHoverScrollBarState(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(IsApplyingHoverScrollBarStateProperty);

    private static void SetIsApplyingHoverScrollBarState(ScrollViewer scrollViewer, bool value)
        => scrollViewer.SetValue(IsApplyingHoverScrollBarStateProperty, value);

    private static bool GetIsScrollBarDragActive(ScrollViewer scrollViewer)
        => scrollViewer.GetValue(IsScrollBarDragActiveProperty);

    private static void SetIsScrollBarDragActive(ScrollViewer scrollViewer, bool value)
        => scrollViewer.SetValue(IsScrollBarDragActiveProperty, value);
}
