/*
 * Blends an overlay colour over a base colour with source-over alpha compositing, for solid
 * brushes or raw colours.
 */
using System;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 用标准 source-over 规则从下往上合成背景与叠加色。
/// </summary>
public static class ThemeBrushComposer
{
    public static IBrush Compose(IBrush baseBrush, IBrush overlayBrush)
    {
        // When either brush is not a solid colour there is nothing to blend, so the overlay is
        // returned unchanged.
        if (baseBrush is not ISolidColorBrush baseSolid ||
            overlayBrush is not ISolidColorBrush overlaySolid)
        {
            return overlayBrush;
        }

        return new SolidColorBrush(Compose(baseSolid.Color, overlaySolid.Color));
    }

    public static Color Compose(Color baseColor, Color overlayColor)
    {
        var baseAlpha = baseColor.A / 255.0;
        var overlayAlpha = overlayColor.A / 255.0;
        // Example: an opaque white base under black at alpha 128 gives 0.502 + 1 × 0.498 = 1.0, so
        // the result alpha is 255 and each channel is (0 + 255 × 0.498) / 1.0 ≈ 127.
        var composedAlpha = overlayAlpha + baseAlpha * (1 - overlayAlpha);

        byte ComposeChannel(byte baseChannel, byte overlayChannel)
        {
            var normalizedBase = baseChannel / 255.0;
            var normalizedOverlay = overlayChannel / 255.0;
            var channel = (normalizedOverlay * overlayAlpha +
                    normalizedBase * baseAlpha * (1 - overlayAlpha)) /
                composedAlpha * 255.0;
            return (byte)Math.Clamp(Math.Round(channel), 0, 255);
        }

        // This check comes before any channel is computed because composedAlpha is the channel
        // divisor; two fully transparent inputs yield transparent.
        if (composedAlpha <= 0)
        {
            return Colors.Transparent;
        }

        return Color.FromArgb(
            (byte)Math.Clamp(Math.Round(composedAlpha * 255.0), 0, 255),
            ComposeChannel(baseColor.R, overlayColor.R),
            ComposeChannel(baseColor.G, overlayColor.G),
            ComposeChannel(baseColor.B, overlayColor.B));
    }
}
