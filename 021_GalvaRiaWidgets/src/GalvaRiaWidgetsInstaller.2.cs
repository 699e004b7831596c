/*
 * Checks only that the theme manager is not null, throwing ArgumentNullException if it is, and
 * otherwise does nothing.
 */
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets
{
    public static class GalvaRiaWidgetsInstaller
    {
        public static void Install(IThemeManager themeManager)
        {
            if (themeManager == null)
            {
                throw new ArgumentNullException(nameof(themeManager));
            }
        }
    }
}
