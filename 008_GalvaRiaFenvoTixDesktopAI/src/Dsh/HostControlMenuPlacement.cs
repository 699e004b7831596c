/*
 * Maps a point given in the WebView's CSS pixels to the host control's own coordinates so that a
 * menu can be anchored there. ReadViewportAsync asks the embedded native WebView for its CSS
 * viewport size. TryCreateAnchor then scales a CSS point by the ratio of control size to that
 * viewport.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class HostControlMenuPlacement
{
    internal static async Task<Size> ReadViewportAsync(Control view, CancellationToken token)
    {
        // SingleOrDefault throws if more than one NativeWebView sits under the view.
        var native = view as NativeWebView
            ?? view.GetVisualDescendants().OfType<NativeWebView>().SingleOrDefault();
        if (native is null) throw new InvalidOperationException("Menu surface has no native WebView.");
        var raw = await native.InvokeScript("JSON.stringify([window.innerWidth, window.innerHeight])").WaitAsync(token)
            ?? throw new InvalidOperationException("Missing viewport.");
        // The script result can arrive as the JSON array itself or as a JSON string holding it, so
        // a string root is parsed a second time.
        using var outer = JsonDocument.Parse(raw);
        using var inner = outer.RootElement.ValueKind == JsonValueKind.String
            ? JsonDocument.Parse(outer.RootElement.GetString()!) : null;
        var values = (inner ?? outer).RootElement;
        return new(values[0].GetDouble(), values[1].GetDouble());
    }

    internal static bool TryCreateAnchor(Point cssPoint, Size cssViewport, Size controlSize, out Rect anchor)
    {
        anchor = default;
        // Rejects sizes that are not finite or not positive, and points outside the half-open
        // range from 0 to the viewport size.
        if (!double.IsFinite(cssViewport.Width) || !double.IsFinite(cssViewport.Height)
            || cssViewport.Width <= 0 || cssViewport.Height <= 0
            || !double.IsFinite(controlSize.Width) || !double.IsFinite(controlSize.Height)
            || controlSize.Width <= 0 || controlSize.Height <= 0
            || !double.IsFinite(cssPoint.X) || !double.IsFinite(cssPoint.Y)
            || cssPoint.X < 0 || cssPoint.Y < 0 || cssPoint.X >= cssViewport.Width || cssPoint.Y >= cssViewport.Height) return false;
        // For example, the point (400, 300) in an 800×600 viewport on a 1600×1200 control maps to
        // (800, 600).
        var x = cssPoint.X * controlSize.Width / cssViewport.Width;
        var y = cssPoint.Y * controlSize.Height / cssViewport.Height;
        // The anchor is at most 1 unit on each side and shrinks near the far edges, for example to
        // a width of 0.5 at x = 1599.5, so it never extends past the control.
        anchor = new(x, y, Math.Min(1, controlSize.Width - x), Math.Min(1, controlSize.Height - y));
        return true;
    }
}
