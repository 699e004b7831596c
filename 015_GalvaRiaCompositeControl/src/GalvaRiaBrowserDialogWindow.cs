/*
 * Hosts a GalvaRiaBrowserView in a themed dialog window whose title, size and resize behaviour
 * come from GalvaRiaBrowserOptions. Non-positive sizes fall back to defaults. For CloudWarn pages
 * the browser surface follows the client theme: the style current at construction goes into a copy
 * of the options, and each later theme change restyles the view on the UI thread and pushes a
 * theme script into the page. The theme subscription made in the constructor is removed when the
 * window closes.
 */
using System;
using Avalonia.Threading;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

#nullable enable

/// <summary>
/// Browser surface 承载窗口，使用 GalvaRia 主题表面和统一关闭行为。
/// </summary>
internal sealed class GalvaRiaBrowserDialogWindow : GalvaRiaWindow, CalreVioBrowserWindow
{
    private readonly GalvaRiaBrowserOptions _options;

    /// <summary>
    /// 获取窗口内承载的浏览器视图。
    /// </summary>
    public GalvaRiaBrowserView BrowserView { get; }

    /// <summary>
    /// 初始化内嵌浏览器窗口。
    /// </summary>
    public GalvaRiaBrowserDialogWindow(GalvaRiaBrowserOptions options)
        : base(
            string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title,
            width: NormalizeMetric(options.WindowWidth, 960d),
            height: NormalizeMetric(options.WindowHeight, 720d),
            canResize: options.AllowResize,
            showTitleBar: options.ShowTitleBar)
    {
        _options = options;
        // A record copy with only SurfaceStyle replaced, so the caller's options object keeps its
        // own value.
        GalvaRiaBrowserOptions windowOptions = ShouldFollowClientTheme(options)
            ? options with { SurfaceStyle = ResolveCurrentSurfaceStyle() }
            : options;

        MinWidth = NormalizeMetric(options.MinWindowWidth, 720d);
        MinHeight = NormalizeMetric(options.MinWindowHeight, 560d);
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        ShowMinimizeButton = false;
        CanMinimize = false;
        ShowMaximizeButton = options.AllowResize;

        // A fixed-size window has its maximum pinned to the minimum, for example 720 by 560 when
        // no minimums are supplied.
        if (!options.AllowResize)
        {
            MaxWidth = MinWidth;
            MaxHeight = MinHeight;
        }

        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);

        BrowserView = new GalvaRiaBrowserView(windowOptions);
        WindowContent = BrowserView;
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        Closed += OnClosed;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (!ShouldFollowClientTheme(_options))
        {
            return;
        }

        // The view is a UI object, so restyling and script execution are posted to the Avalonia UI
        // thread at background priority instead of running inside the event handler.
        Dispatcher.UIThread.Post(() =>
        {
            BrowserView.ApplySurfaceStyle(ResolveCurrentSurfaceStyle());
            BrowserView.ExecuteScriptAsync(GalvaRiaCloudWarnRuntimeProtocol.BuildThemeChangedScript(
                GalvaRiaCloudWarnWebBridgeObject.GetCloudWarnThemeMode()));
        }, DispatcherPriority.Background);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaching from the theme manager drops its reference to this window, so a closed window
        // stops restyling a view it no longer shows.
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        Closed -= OnClosed;
    }

    private static bool ShouldFollowClientTheme(GalvaRiaBrowserOptions options)
    {
        // Either signal is enough: CloudWarn bridge mode, or a scenario name matched
        // case-insensitively, so "cloudwarn" also qualifies.
        return options.BridgeMode == GalvaRiaWebBridgeMode.CloudWarn ||
               string.Equals(options.Scenario, "CloudWarn", StringComparison.OrdinalIgnoreCase);
    }

    private static GalvaRiaBrowserSurfaceStyle ResolveCurrentSurfaceStyle()
    {
        // Any theme the check does not report as light gets the black surface.
        if (!ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId))
        {
            return GalvaRiaBrowserSurfaceStyle.Black;
        }

        return GalvaRiaBrowserSurfaceStyle.White;
    }

    private static double NormalizeMetric(double requestedValue, double fallbackValue)
    {
        // Zero or negative means unset, so a WindowWidth of 0 becomes 960.
        return requestedValue > 0 ? requestedValue : fallbackValue;
    }
}
