using GalvaRia.CompositeControl.Settings;
using GalvaRia.Product.Settings;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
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
