/*
 * Loads the application's icon images from a res/img folder under the program's base directory and
 * hands them to windows and image controls. Each image is read from disk at most once per process:
 * three Lazy fields run their loader on first access, and every later caller gets the same cached
 * object, or null when the file was absent. ApplyTo and GetWindowIcon share the window icon cache.
 * CreateTitleBarImage and CreateMiniAssistImage wrap their cached bitmaps in a new Image control
 * on each call. The window icon is taken from the first platform-specific candidate path that
 * loads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.UI;

namespace GalvaRia.Product;

/// <summary>
/// 应用图标统一入口
/// </summary>
public static class AppIconProvider
{
    /// <summary>
    /// 打包资源目录名
    /// </summary>
    private const string AppIconDirectoryName = "res";

    /// <summary>
    /// 应用图标目录名
    /// </summary>
    private const string AppIconImageDirectoryName = "img";

    /// <summary>
    /// 应用主图标文件名
    /// </summary>
    private const string AppIconFileName = "qht.png";

    /// <summary>
    /// mini-assist 图标文件名
    /// </summary>
    private const string MiniAssistIconFileName = "mini-assist-logo.png";

    /// <summary>
    /// Windows 壳层图标文件名
    /// </summary>
    private const string AppShellIconFileName = "qht.ico";

    private const string AppMacShellIconFileName = "qht.icns";

    /// <summary>
    /// 标题栏位图缓存
    /// </summary>
    private static readonly Lazy<Avalonia.Media.Imaging.Bitmap?> CachedTitleBarBitmap
        = new(LoadTitleBarBitmap);

    /// <summary>
    /// mini-assist 位图缓存
    /// </summary>
    private static readonly Lazy<Bitmap?> CachedMiniAssistBitmap = new(LoadMiniAssistBitmap);

    /// <summary>
    /// 窗口图标缓存
    /// </summary>
    private static readonly Lazy<WindowIcon?> CachedWindowIcon = new(LoadWindowIcon);

    /// <summary>
    /// 应用窗口图标
    /// </summary>
    /// <param name="window">窗口对象</param>
    public static void ApplyTo(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // A null icon means no candidate loaded; the window then keeps whatever icon it already
        // had rather than being cleared.
        WindowIcon? icon = CachedWindowIcon.Value;
        if (icon is not null)
        {
            window.Icon = icon;
        }
    }

    /// <summary>
    /// 获取缓存的窗口图标
    /// </summary>
    /// <returns>窗口图标，加载失败时返回 null</returns>
    public static WindowIcon? GetWindowIcon()
    {
        return CachedWindowIcon.Value;
    }

    /// <summary>
    /// 创建标题栏图标控件
    /// </summary>
    /// <param name="width">宽度</param>
    /// <param name="height">高度</param>
    /// <returns>标题栏图标控件</returns>
    public static Image CreateTitleBarImage(double width, double height)
    {
        // Every call builds a separate Image, but all of them share the one cached bitmap. If the
        // PNG was missing, Source is null and the control only reserves an empty width-by-height
        // box. Uniform stretch keeps the picture's aspect ratio inside that box.
        return new Image
        {
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = CachedTitleBarBitmap.Value
        };
    }

    /// <summary>
    /// 创建 mini-assist 图标控件
    /// </summary>
    /// <param name="width">目标显示宽度</param>
    /// <param name="height">目标显示高度</param>
    /// <returns>mini-assist 图标控件</returns>
    public static Image CreateMiniAssistImage(double width, double height)
    {
        return new Image
        {
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = CachedMiniAssistBitmap.Value
        };
    }

    /// <summary>
    /// 加载标题栏位图（进程级单例，只在首次访问时执行）
    /// </summary>
    /// <returns>标题栏位图，文件不存在时返回 null</returns>
    private static Bitmap? LoadTitleBarBitmap()
    {
        string bitmapPath = ResolveAppIconPath();
        // Checking existence first turns a missing file into a null result instead of an exception
        // from File.OpenRead.
        if (!File.Exists(bitmapPath))
        {
            return null;
        }

        using FileStream stream = File.OpenRead(bitmapPath);
        // The using declaration closes the file when the method returns, after the bitmap has been
        // constructed from the stream.
        return new Bitmap(stream);
    }

    /// <summary>
    /// 加载 mini-assist 位图
    /// </summary>
    /// <returns>mini-assist 位图，文件不存在时返回 null</returns>
    private static Bitmap? LoadMiniAssistBitmap()
    {
        string bitmapPath = ResolveMiniAssistIconPath();
        if (!File.Exists(bitmapPath))
        {
            return null;
        }

        using FileStream stream = File.OpenRead(bitmapPath);
        return new Bitmap(stream);
    }

    /// <summary>
    /// 加载窗口图标（进程级单例，只在首次访问时执行）
    /// </summary>
    /// <returns>窗口图标，引擎不支持时返回 null</returns>
    private static WindowIcon? LoadWindowIcon()
    {
        // Candidates are tried in order, and the first one that both exists and loads wins. For
        // example, on Windows a present qht.ico is used and qht.png is never opened, while an ico
        // rejected with ArgumentException falls through to the png.
        foreach (string iconPath in ResolveWindowIconPaths())
        {
            if (!File.Exists(iconPath))
            {
                continue;
            }

            try
            {
                using FileStream stream = File.OpenRead(iconPath);
                return new WindowIcon(stream);
            }
            catch (ArgumentException)
            {
                // 当前 Avalonia 引擎版本不支持直接加载 WindowIcon 时，保留平台默认图标。
            }
        }

        return null;
    }

    /// <summary>
    /// 解析统一的应用图标文件路径
    /// </summary>
    /// <returns>应用图标完整路径</returns>
    internal static string ResolveAppIconPath()
    {
        // Resolves against AppContext.BaseDirectory rather than the working directory, so the
        // result does not depend on how the process was launched: BaseDirectory/res/img/qht.png.
        return Path.Combine(AppContext.BaseDirectory, AppIconDirectoryName, AppIconImageDirectoryName, AppIconFileName);
    }

    /// <summary>
    /// 解析 mini-assist 图标文件路径
    /// </summary>
    /// <returns>mini-assist 图标完整路径</returns>
    internal static string ResolveMiniAssistIconPath()
    {
        return Path.Combine(AppContext.BaseDirectory, AppIconDirectoryName, AppIconImageDirectoryName, MiniAssistIconFileName);
    }

    /// <summary>
    /// 解析窗口图标候选路径
    /// </summary>
    /// <returns>窗口图标候选路径列表</returns>
    private static string[] ResolveWindowIconPaths()
    {
        // Windows gets the .ico first with the PNG as a fallback; every other platform gets only
        // the PNG.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string windowsShellIconPath = Path.Combine(AppContext.BaseDirectory, AppIconDirectoryName, AppIconImageDirectoryName, AppShellIconFileName);
            return [windowsShellIconPath, ResolveAppIconPath()];
        }

        string pngIconPath = ResolveAppIconPath();
        return [pngIconPath];
    }
}
