using GalvaRia.CompositeControl.Settings;
using GalvaRia.Product.Settings;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
    /// <summary>
    /// System settings open in their own window (ShowSystemSettings), so the settings page counts
    /// as active only while the native workspace itself still shows the settings key.
    /// </summary>
    public bool IsSystemSettingsPageActive =>
        !_closed && _workspace?.CurrentPageKey == MainWorkspaceView.SystemSettingsNavKey;

    /// <summary>
    /// Leaves the settings page before the shell navigates elsewhere: the workspace goes back to
    /// the market page. False when the workspace refused to leave.
    /// </summary>
    private bool CompleteSystemSettingsExit()
        => !IsSystemSettingsPageActive || _workspace!.TrySwitchToPage("市场");

    /// <summary>
    /// Opens the settings window, or brings the open one to the front; a tab key selects that
    /// tab, null keeps the current one.
    /// </summary>
    public void ShowSystemSettings(string? initialContentTabKey)
    {
        if (_settingsDialog is { } openDialog)
        {
            _settingsDialogContent?.TrySelectContentTab(initialContentTabKey);
            openDialog.Activate();
            return;
        }

        var content = new AiSystemSettingsPage(() => _workspace?.ResetStockDetailLayout(), initialContentTabKey);
        var dialog = new SystemSettingsWindow { WindowContent = content };
        _settingsDialog = dialog;
        _settingsDialogContent = content;
        dialog.Closed += (_, _) =>
        {
            _settingsDialog = null;
            _settingsDialogContent = null;
        };
        dialog.ShowDetachedModeless(this);
    }
}
