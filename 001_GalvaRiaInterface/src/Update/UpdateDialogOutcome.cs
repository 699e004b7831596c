/*
 * Five ways an update dialog can end, from dismissal to installing on exit.
 */
namespace GalvaRia.Interface.Update;

public enum UpdateDialogOutcome
{
    Dismissed,
    Skipped,
    Deferred,
    UpgradeRequested,
    DownloadAndInstallOnExit
}
