/*
 * Install only checks that a theme manager was passed; it registers nothing.
 */
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets;
public static class GalvaRiaWidgetsInstaller
{
    public static void Install(IThemeManager themeManager)
    {
        ArgumentNullException.ThrowIfNull(themeManager);
    }
}
