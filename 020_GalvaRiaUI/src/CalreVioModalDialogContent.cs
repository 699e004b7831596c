using System.Threading.Tasks;

namespace GalvaRia.UI;

/// <summary>
/// Optional content contract for GalvaRia dialogs that own footer action state.
/// </summary>
public interface CalreVioModalDialogContent
{
    /// <summary>
    /// The dialog shell reads these state properties and refreshes them when DialogStateChanged
    /// fires.
    /// </summary>
    bool CanConfirm { get; }

    bool CanRestoreDefaults { get; }

    /// <summary>
    /// When true, the dialog shell closes itself after a successful confirm.
    /// Content that awaits focused validation UI can leave this false and close explicitly.
    /// </summary>
    bool CloseOnConfirmSuccess { get; }

    /// <summary>
    /// A false result leaves the dialog open.
    /// </summary>
    Task<bool> ConfirmAsync();

    void RestoreDefaults();

    void OnDialogOpened();

    /// <summary>
    /// Raise after CanConfirm or CanRestoreDefaults changes so footer buttons update.
    /// </summary>
    event System.Action? DialogStateChanged;
}
