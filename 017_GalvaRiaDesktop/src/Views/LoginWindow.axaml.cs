/*
 * Builds a fixed 960×600 login window whose content comes from a newly created
 * FuturesShellBootstrapper. On Windows the window has no system decorations and a fixed taskbar
 * title, and the login content sits inside a rounded, clipping border. On other platforms the
 * window keeps its native decorations, with no title and the client area extended under a 48-pixel
 * title bar. Once the window has opened, it asks the bootstrapper to try opening quote packet
 * capture automatically.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using GalvaRia.Product;
using GalvaRia.Product.Shell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using GalvaRia.Logging;

namespace GalvaRia.Desktop.Views
{
    public class LoginWindow : Window
    {
        private const string LoginWindowTaskbarTitle = "期货交易终端";
        private const double LoginWindowCornerRadius = 12;
        /// <summary>
        /// Evaluated once per process; it selects every platform-specific branch in this class.
        /// </summary>
        private static readonly bool UseWindowsCustomChrome = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public FuturesShellBootstrapper Product { get; }

        public LoginWindow()
        {
            AppIconProvider.ApplyTo(this);
            // Setting the minimum and maximum to the same size keeps the window at 960×600, even
            // on the branch that sets CanResize.
            Width = 960;
            Height = 600;
            MinWidth = 960;
            MinHeight = 600;
            MaxWidth = 960;
            MaxHeight = 600;
            // Windows 任务栏名称：使用固定标题，避免显示 Avalonia。
            Title = UseWindowsCustomChrome ? LoginWindowTaskbarTitle : string.Empty;
            Background = Brushes.Transparent;
            // A transparent background lets the area outside the rounded border stay unpainted.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            if (UseWindowsCustomChrome)
            {
                // Windows 无框自绘：系统仅提供任务栏入口与内部圆角标题栏。
                WindowDecorations = WindowDecorations.None;
            }
            else
            {
                // Mac 原生标题栏：由系统标题栏承载拖动、最小化、关闭。
                CanResize = true;
                ExtendClientAreaToDecorationsHint = true;
                ExtendClientAreaTitleBarHeightHint = 48;
            }

            // The bootstrapper's loginBox member becomes the window content. The same instance is
            // kept in Product so that OnOpened can call it later.
            FuturesShellBootstrapper loginBox = new FuturesShellBootstrapper();
            Content = UseWindowsCustomChrome
                ? CreateWindowsChromeHost(loginBox.loginBox)
                : loginBox.loginBox;
            Product = loginBox;
        }

        private static Control CreateWindowsChromeHost(Control content)
        {
            // 底层圆角 Border 同时裁剪标题栏与登录体，使窗口边角为完整 12px 圆角。
            var chrome = new Border
            {
                CornerRadius = new CornerRadius(LoginWindowCornerRadius),
                ClipToBounds = true,
                Background = Brushes.Transparent,
                Child = content
            };
            return chrome;
        }

        /// <summary>
        /// Runs the base handler first, then calls the bootstrapper, so its hook runs only once the
        /// window is open.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            Product.TryAutoOpenQuotePacketCaptureOnLoginWindowOpened();
        }
    }
}
