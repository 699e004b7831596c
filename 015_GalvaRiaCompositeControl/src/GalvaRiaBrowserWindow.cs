/*
 * Builds a browser window around a GalvaRiaBrowserView. It takes the title, sizes, resize and
 * title-bar settings from GalvaRiaBrowserOptions and falls back to built-in constants when a value
 * is missing.
 */
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 由 GalvaRia 标题栏、最小化器、主题和任务栏语义包裹的浏览器窗口。
/// </summary>
internal sealed class GalvaRiaBrowserWindow : GalvaRiaWindow, CalreVioBrowserWindow
{
    /// <summary>
    /// These are the fallbacks NormalizeMetric uses when the options give a size of zero or less.
    /// For example, a WindowWidth of 0 yields 1220.
    /// </summary>
    private const double DefaultWindowWidth = 1220;
    private const double DefaultWindowHeight = 860;
    private const double DefaultMinWindowWidth = 900;
    private const double DefaultMinWindowHeight = 640;
    internal GalvaRiaBrowserOptions Options { get; }
    public GalvaRiaBrowserView BrowserView { get; }

    public GalvaRiaBrowserWindow(GalvaRiaBrowserOptions options)
        : base(string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title,
            width: NormalizeMetric(options.WindowWidth, DefaultWindowWidth),
            height: NormalizeMetric(options.WindowHeight, DefaultWindowHeight),
            canResize: options.AllowResize,
            closeMode: GalvaRiaWindowCloseMode.Dispose,
            showInTaskbar: true,
            showTitleBar: options.ShowTitleBar)
    {
        Options = options;
        MinWidth = NormalizeMetric(options.MinWindowWidth, DefaultMinWindowWidth);
        MinHeight = NormalizeMetric(options.MinWindowHeight, DefaultMinWindowHeight);
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        ShowInTaskbar = true;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        // When resizing is off, the maximize button is hidden as well, so the window keeps the
        // size it was given.
        if (!options.AllowResize)
            ShowMaximizeButton = false;

        // The view receives the same options object and becomes the window content. Navigate
        // simply forwards to it.
        BrowserView = new GalvaRiaBrowserView(options);
        WindowContent = BrowserView;
    }

    internal void Navigate(string url) => BrowserView.Navigate(url);

    /// <summary>
    /// Any value above zero is kept as it is. Zero, negatives and NaN fall back, because NaN &gt; 0
    /// is false. For example, -1 for MinWindowHeight gives 640.
    /// </summary>
    private static double NormalizeMetric(double requestedValue, double fallbackValue)
        => requestedValue > 0 ? requestedValue : fallbackValue;
}
