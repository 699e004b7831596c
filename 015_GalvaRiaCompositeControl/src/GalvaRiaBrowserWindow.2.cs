/*
 * Hosts a GalvaRiaBrowserView as the content of a GalvaRiaWindow, with the window's title, size,
 * minimum size, resize and title-bar settings taken from GalvaRiaBrowserOptions; any size that is
 * not positive falls back to a default, and Navigate passes the URL straight to the hosted view.
 */
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl
{
    internal sealed class GalvaRiaBrowserWindow : GalvaRiaWindow, CalreVioBrowserWindow
    {
        private const double DefaultWindowWidth = 1220d;
        private const double DefaultWindowHeight = 860d;
        private const double DefaultMinWindowWidth = 900d;
        private const double DefaultMinWindowHeight = 640d;

        /// <summary>
        /// 原始浏览器窗口打开选项。
        /// </summary>
        internal GalvaRiaBrowserOptions Options { get; }

        /// <summary>
        /// 当前窗口内部承载的浏览器视图。
        /// </summary>
        public GalvaRiaBrowserView BrowserView { get; }

        /// <summary>
        /// The title and size are worked out inside the base-constructor call, before Options is
        /// assigned, so they read the options parameter directly; a blank or whitespace-only title
        /// is replaced by the built-in default title.
        /// </summary>
        public GalvaRiaBrowserWindow(GalvaRiaBrowserOptions options) : base(
            string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title,
            width: NormalizeMetric(options.WindowWidth, DefaultWindowWidth),
            height: NormalizeMetric(options.WindowHeight, DefaultWindowHeight),
            allowResize: options.AllowResize,
            showTitleBar: options.ShowTitleBar)
        {
            Options = options;

            MinWidth = NormalizeMetric(options.MinWindowWidth, DefaultMinWindowWidth);
            MinHeight = NormalizeMetric(options.MinWindowHeight, DefaultMinWindowHeight);
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
            ShowWindowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // A window that cannot be resized also loses its maximize button, so maximizing cannot
            // change its size either.
            if (!options.AllowResize)
            {
                ShowMaximizeButton = false;
            }

            BrowserView = new GalvaRiaBrowserView(options);
            WindowContent = BrowserView;
        }

        internal void Navigate(string url)
        {
            BrowserView.Navigate(url);
        }

        /// <summary>
        /// 将请求值归一化为合法的正数尺寸；小于或等于 0 时返回 fallback。
        /// </summary>
        private static double NormalizeMetric(double requestedValue, double fallbackValue)
        {
            // Zero, negative and NaN values all fail the comparison and return the fallback: a
            // WindowWidth of 0 gives 1220 and a MinWindowHeight of -5 gives 640, while 800 is kept
            // unchanged.
            return requestedValue > 0d ? requestedValue : fallbackValue;
        }
    }
}
