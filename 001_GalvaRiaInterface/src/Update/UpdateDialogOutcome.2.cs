/*
 * Lists four ways an update dialog can end, from dismissal to an upgrade request.
 */
namespace GalvaRia.Interface.Update;

public enum UpdateDialogOutcome
{
    Dismissed,
    Skipped,
    Deferred,
    UpgradeRequested,
}
