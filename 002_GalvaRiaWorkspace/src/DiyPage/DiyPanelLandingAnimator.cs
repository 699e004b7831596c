/*
 * Plays a landing effect on a panel that has just been docked back. The effect is an optional
 * opacity fade-in of the panel's border plus a brand-coloured glow outline that fades out. Play
 * starts both animations without awaiting them, so they run at the same time and the caller
 * returns at once. The glow is a temporary Border that is added to the panel grid and removed when
 * its animation ends.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 面板回落动画器：面板淡入，并用高亮描边闪烁，强化「已嵌回」感知。
/// 发起方不 await，动画在 UI 线程异步执行。
/// </summary>
internal static class DiyPanelLandingAnimator
{
    private const double FadeInMs = 240;
    private const double GlowMs = 600;

    /// <summary>
    /// 淡入 + 边框闪烁。
    /// <paramref name="fadeInPanel"/> false 时仅闪烁。
    /// </summary>
    public static void Play(Grid panelGrid, Border panelBorder, bool fadeInPanel)
    {
        // Uses the theme brush's colour when that entry is a solid colour brush; otherwise it
        // falls back to a fixed ARGB value.
        var brand = (GalvaRia.UI.Themes.Brushes["Brush.SurfaceBrand"] as ISolidColorBrush)?.Color
                    ?? Color.FromArgb(255, 52, 120, 246);

        if (fadeInPanel)
        {
            // The task is discarded, so nothing observes when it completes; RunFadeIn catches its
            // own exceptions.
            _ = RunFadeIn(panelBorder);
        }

        _ = RunGlow(panelGrid, panelBorder, brand);
    }

    private static async Task RunFadeIn(Border panelBorder)
    {
        try
        {
            var anim = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(FadeInMs),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            anim.Children.Add(new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } });
            anim.Children.Add(new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } });
            await anim.RunAsync(panelBorder);
            // Opacity is forced to 1 after the run and again in the catch, so a failed or
            // interrupted animation cannot leave the panel hidden or half-transparent.
            panelBorder.Opacity = 1.0;
        }
        catch
        {
            panelBorder.Opacity = 1.0;
        }
    }

    /// <summary>在行 0/1 之间以半透明边框+柔光淡出，强化「已嵌回」感知。覆盖顶层，忽略指针。</summary>
    private static async Task RunGlow(Grid panelGrid, Border panelBorder, Color brand)
    {
        var flash = new Border
        {
            BorderThickness = new Avalonia.Thickness(2),
            BorderBrush = new SolidColorBrush(brand, 1.0),
            CornerRadius = panelBorder.CornerRadius,
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            ZIndex = 998,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0, OffsetY = 0, Blur = 22, Spread = -2,
                Color = Color.FromArgb(128, brand.R, brand.G, brand.B)
            })
        };
        // Spanning rows 0 and 1 makes the outline cover the whole panel. ZIndex 998 draws it above
        // the panel content, and disabled hit testing keeps it from taking pointer input.
        Grid.SetRowSpan(flash, 2);
        panelGrid.Children.Add(flash);

        try
        {
            var anim = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(GlowMs),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            anim.Children.Add(new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } });
            anim.Children.Add(new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 0d) } });
            await anim.RunAsync(flash);
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Removing the border in finally ensures the temporary border leaves the grid even
            // when the animation throws.
            panelGrid.Children.Remove(flash);
        }
    }
}
