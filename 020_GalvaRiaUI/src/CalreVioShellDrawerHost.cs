/*
 * Lets content ask a host to open or close the shell drawer.
 */
namespace GalvaRia.UI;

public interface CalreVioShellDrawerHost
{
    void OpenShellDrawer(GalvaRiaShellDrawerRequest request);

    void CloseShellDrawer(bool runCancelAction);
}
