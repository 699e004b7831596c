/*
 * Builds a dialog window that hosts a browser view, taking the title and sizes from the options
 * and falling back to defaults where they are missing. In the cloud-warn scenario, the view's
 * surface style follows the current client theme when the window is built. On each later theme
 * change, the style is refreshed and a script with the new theme mode is sent to the page. The
 * constructor subscribes to the theme manager, and closing the window removes that subscription.
 */
using System;
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 默认浏览器对话框窗口类，负责把 GalvaRia.UI 的 GalvaRiaWindow 与 GalvaRiaBrowserView 组合成可复用壳层。
/// 预警场景下页面表面样式跟随客户端主题，并在主题切换时通知页面。
/// </summary>
internal sealed class GalvaRiaBrowserDialogWindow : GalvaRiaWindow, CalreVioBrowserWindow {
    private readonly GalvaRiaBrowserOptions _options;

    public GalvaRiaBrowserView BrowserView {
        get;
    }

    public GalvaRiaBrowserDialogWindow(GalvaRiaBrowserOptions options) : base(
        string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title,
        null,
        NormalizeMetric(options.WindowWidth, 960),
        NormalizeMetric(options.WindowHeight, 720),
        options.AllowResize,
        GalvaRiaWindowCloseMode.Close,
        false,
        options.ShowTitleBar,
        null) {
        _options = options;
        // Only the copy given to the view carries the resolved style; _options keeps the caller's
        // values for the check on every theme change.
        var effectiveOptions = ShouldFollowClientTheme(options)
            ? options with {SurfaceStyle = ResolveCurrentSurfaceStyle()}
            : options;

        MinWidth = NormalizeMetric(options.MinWindowWidth, 720);
        MinHeight = NormalizeMetric(options.MinWindowHeight, 560);
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        ShowMinimizeButton = false;
        CanMinimize = false;
        ShowMaximizeButton = options.AllowResize;
        // Without resizing, the window is pinned to its minimum size, so minimums of 0 give a
        // fixed 720 by 560 window.
        if (!options.AllowResize) {
            MaxWidth = MinWidth;
            MaxHeight = MinHeight;
        }
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);
        BrowserView = new GalvaRiaBrowserView(effectiveOptions);
        WindowContent = BrowserView;
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        Closed += OnClosed;
    }

    private void OnThemeChanged(object? sender, EventArgs e) {
        if (!ShouldFollowClientTheme(_options)) {
            return;
        }

        // The update is posted to the UI thread at background priority, and the surface is
        // restyled before the page is told the new mode.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => {
            BrowserView.ApplySurfaceStyle(ResolveCurrentSurfaceStyle());
            var themeMode = GalvaRiaCloudWarnWebBridgeObject.GetCloudWarnThemeMode();
            BrowserView.ExecuteScriptAsync(
                GalvaRiaCloudWarnRuntimeProtocol.BuildThemeChangedScript(themeMode));
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnClosed(object? sender, EventArgs e) {
        // Removing the handler stops the shared theme manager from referencing and updating this
        // closed window.
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        Closed -= OnClosed;
    }

    private static bool ShouldFollowClientTheme(GalvaRiaBrowserOptions options) {
        return options.BridgeMode == GalvaRiaWebBridgeMode.CloudWarn ||
               string.Equals(options.Scenario, "CloudWarn", StringComparison.OrdinalIgnoreCase);
    }

    private static GalvaRiaBrowserSurfaceStyle ResolveCurrentSurfaceStyle() {
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? GalvaRiaBrowserSurfaceStyle.White
            : GalvaRiaBrowserSurfaceStyle.Black;
    }

    /// <summary>
    /// Zero, negative and NaN values fail the check and fall back, so width 0 gives 960 while 1024
    /// is kept.
    /// </summary>
    private static double NormalizeMetric(double requestedValue, double fallbackValue) {
        return requestedValue > 0
            ? requestedValue
            : fallbackValue;
    }
}
