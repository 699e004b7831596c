/*
 * Options object passed to GalvaRiaUiInstaller.Install; it declares no settings.
 */
using Avalonia.Styling;

namespace GalvaRia.UI;

public sealed class GalvaRiaUiInstallOptions
{
    public GalvaRiaUiInstallOptions()
    {
    }
}
