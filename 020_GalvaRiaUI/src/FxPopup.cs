/*
 * A Popup that copies its child's background onto its own host window when it opens outside an
 * overlay layer. When FollowMacOwnerWindowLevel is set, it also attaches that host window as a
 * child of the owner window. It reaches the host through a cached reflection lookup of Popup's
 * Host property, public or not. Just before opening, a popup with no logical parent is given its
 * PlacementTarget as parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Popup wrapper with an opaque surface fallback for overlay-less hosts.
/// 面向无 OverlayLayer 宿主的弹层包装。
/// </summary>
public class FxPopup : Avalonia.Controls.Primitives.Popup
{
    /// <summary>
    /// Looked up once per type; it may be null, and every use checks with null-conditional access.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? PopupHostPropertyInfo =
        typeof(Avalonia.Controls.Primitives.Popup).GetProperty("Host", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

    public FxPopup()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.popup.popover");
        Opened += OnFxPopupOpened;
    }

    /// <summary>
    /// On macOS, a popup in its own window (no overlay layer) is made a child of the owner window
    /// when it opens, so it keeps the owner's window level.
    /// </summary>
    public bool FollowMacOwnerWindowLevel { get; set; }

    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.Popup);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Runs before the base call so the parent is already set when the base class handles
        // IsOpen turning true.
        if (change.Property == IsOpenProperty && change.NewValue is bool isOpen && isOpen)
        {
            EnsureLogicalParentForStandalonePopup();
        }

        base.OnPropertyChanged(change);
    }

    private void OnFxPopupOpened(object? sender, EventArgs e)
    {
        // All four conditions must hold: the flag is on, no overlay layer is used, the host is a
        // TopLevel, and the owner resolves to a Window. The owner comes from PlacementTarget, or
        // from the logical Parent when no target is set.
        if (FollowMacOwnerWindowLevel && !ShouldUseOverlayLayer
            && PopupHostPropertyInfo?.GetValue(this) is TopLevel popupHost
            && TopLevel.GetTopLevel(PlacementTarget ?? Parent as Visual) is Window owner)
        {
            MacWindowInterop.AddChildWindow(owner, popupHost);
        }

        if (ShouldUseOverlayLayer)
        {
            return;
        }

        if (PopupHostPropertyInfo?.GetValue(this) is TopLevel host)
        {
            var contentBrush = ResolveContentSurfaceBrush();
            // A null brush leaves the host's own background untouched.
            if (contentBrush is not null)
            {
                host.Background = contentBrush;
            }
        }
    }

    private IBrush? ResolveContentSurfaceBrush()
    {
        // Only Border, templated controls and panels expose a Background here; any other child
        // yields null.
        return Child switch
        {
            Border border => border.Background,
            Avalonia.Controls.Primitives.TemplatedControl templatedControl => templatedControl.Background,
            Avalonia.Controls.Panel panel => panel.Background,
            _ => null
        };
    }

    private void EnsureLogicalParentForStandalonePopup()
    {
        // An existing parent is kept, and without a placement target there is nothing to attach
        // to.
        if (Parent is not null || PlacementTarget is not { } placementTarget)
        {
            return;
        }

        ((global::Avalonia.Controls.ISetLogicalParent)this).SetParent(placementTarget);
    }
}
