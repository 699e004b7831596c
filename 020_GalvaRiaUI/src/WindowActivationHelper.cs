using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Provides helper methods for managing the window's foreground state.
/// </summary>
public static class WindowActivationHelper
{
    /// <summary>
    /// Brings the provided window to the foreground and activates it.
    /// </summary>
    /// <remarks> If the specified window is not visible, this method displays the window before activation.
    /// If the window is minimized, it is restored to its normal state prior to activation. </remarks>
    /// <param name="window">The window to bring to the front. Cannot be <see langword="null"/>.</param>
    public static void BringToFront(Window? window)
    {
        // Null is tolerated and ignored, despite the parameter note.
        if (window is null)
        {
            return;
        }

        if (!window.IsVisible)
        {
            // Show first; activating a hidden window would not bring it up.
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            // Restored before Activate so the window is not activated while still minimized.
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
