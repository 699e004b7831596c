/*
 * Builds a 16-unit canvas holding a single link icon that shows the trade login state. Build
 * creates the canvas and hands off to Apply, which can be called again on an existing canvas to
 * swap the icon when the state changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeLogin;

internal static class TradeLoginStatusIcons
{
    public const double IconSize = 16;

    public static Canvas Build(bool isLoggedIn)
    {
        var canvas = new Canvas
        {
            Width = IconSize,
            Height = IconSize,
        };

        Apply(canvas, isLoggedIn);
        return canvas;
    }

    public static void Apply(Canvas canvas, bool isLoggedIn)
    {
        // A null canvas is ignored without throwing.
        if (canvas is null)
        {
            return;
        }

        // Clearing first means repeated Apply calls replace the icon instead of stacking more
        // icons on the canvas.
        canvas.Children.Clear();

        AddPaths(canvas, isLoggedIn);
    }

    private static void AddPaths(Canvas canvas, bool isLoggedIn)
    {
        var iconKey = isLoggedIn
            ? IconKeys.CommonLink
            : IconKeys.CommonLinkOff;

        // Logged in uses the DataFall brush key and logged out uses DataRise; the same key is
        // passed for both colour arguments below.
        var color = isLoggedIn
            ? "Brush.DataFall"
            : "Brush.DataRise";

        var icon = new GalvaRiaIcon(
            iconKey,
            color,
            color)
        {
            Width = IconSize,
            Height = IconSize,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        canvas.Children.Add(icon);
    }
}
