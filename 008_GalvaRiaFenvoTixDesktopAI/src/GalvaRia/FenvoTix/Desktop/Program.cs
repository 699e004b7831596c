/*
 * Starts the desktop app. It configures product storage, takes an optional single-instance lock
 * for test packages, installs a crash-file writer, clears stale passport previews and then runs
 * the Avalonia classic desktop lifetime. The lock FileStream from TryLockTestBundle must stay open
 * until the app exits, which is why Main disposes it only in its outer finally. BuildAvaloniaApp
 * sets up font fallbacks and trace logging, and in background acceptance mode it adds macOS
 * options that hide the Dock icon and disable Avalonia's app delegate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Logging;
using Avalonia.Media;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Product.Login;
using GalvaRia.Util.Paths;

namespace GalvaRia.FenvoTix.Desktop;

sealed class Program
{
    /// <summary>
    /// Also names the LocalApplicationData folder that holds the desktop test lock.
    /// </summary>
    private const string ProductStorageName = "GalvaRiaAi";

    internal static void ConfigureProductStorage()
    {
        ProductStorageScope.Configure("GalvaRia", ProductStorageName, "GalvaRiaAI");
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Storage is configured before any path lookup in Main.
        ConfigureProductStorage();
        FileStream? testSingleton = TryLockTestBundle(out bool canStart);
        try
        {
            if (!canStart)
            {
                // Exit code 1 means a test package could not get its lock or could not prepare
                // one; a normal build never takes this branch.
                Environment.ExitCode = 1;
                return;
            }
            // Overwrites the same galvaria-crash.log on each crash, so only the latest crash is
            // kept.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                var crashLog = System.IO.Path.Combine(AppPaths.LogDir, "galvaria-crash.log");
                System.IO.File.WriteAllText(crashLog, e.ExceptionObject?.ToString() ?? "unknown exception");
                Console.Error.WriteLine($"[GalvaRia] Crash log → {crashLog}");
                Console.Error.WriteLine(e.ExceptionObject);
            };
            // Previews left from an earlier run are removed before the UI starts.
            PassportPreviewFiles.RemoveAll(AppPaths.UsersRootPath);
            // EndSession is reached both from ProcessExit and from the finally after the lifetime
            // returns.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupPassportPreviews();

            try
            {
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                CleanupPassportPreviews();
            }
        }
        finally
        {
            testSingleton?.Dispose();
        }
    }

    private static void CleanupPassportPreviews()
    {
        PassportPreviewFiles.EndSession(AppPaths.UsersRootPath);
    }

    /// <summary>
    /// With no marker file, this returns null and canStart stays true for a normal start. With a
    /// marker, canStart becomes true only when an exclusive lock stream is returned.
    /// </summary>
    private static FileStream? TryLockTestBundle(out bool canStart)
    {
        canStart = true;
        string marker = System.IO.Path.Combine(
            AppContext.BaseDirectory, "..", "Resources", "galvaria-ai-test-package");
        if (!System.IO.File.Exists(marker))
        {
            return null;
        }

        canStart = false;
        string lockPath;
        try
        {
            // A marker containing exactly "desktop" uses one lock per OS user. Any other content
            // uses a lock per test package inside the instances directory.
            if (System.IO.File.ReadAllText(marker) == "desktop")
            {
                string appDataRoot = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductStorageName);
                System.IO.Directory.CreateDirectory(appDataRoot);
                lockPath = System.IO.Path.Combine(appDataRoot, "desktop-test.lock");
            }
            else
            {
                if (InstancePaths.Root == null)
                {
                    Console.Error.WriteLine("请通过 scripts/run-ai.sh 指定实例目录后启动测试包。");
                    return null;
                }

                // For a base directory ".../instances/Pkg/X/Y/", the package directory is Pkg and
                // the lock becomes ".../instances/.Pkg.lock".
                var packageDirectory = new System.IO.DirectoryInfo(AppContext.BaseDirectory)
                    .Parent?.Parent;
                var instancesRoot = packageDirectory?.Parent;
                if (instancesRoot == null)
                {
                    Console.Error.WriteLine("无法确定测试包目录。");
                    return null;
                }

                lockPath = System.IO.Path.Combine(
                    instancesRoot.FullName,
                    "." + packageDirectory!.Name + ".lock");
            }
        }
        catch (Exception error) when (error is System.IO.IOException ||
                                      error is UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"无法准备测试客户端启动锁：{error.Message}");
            return null;
        }

        // Only when GALVARIA_TEST_RESTART_HANDOFF is "1" are sharing failures retried every 50 ms
        // for up to 8 seconds, which gives a restarting predecessor time to release the lock.
        // Otherwise the first failure is final.
        bool waitForPredecessor = Environment.GetEnvironmentVariable(
                "GALVARIA_TEST_RESTART_HANDOFF") == "1";
        var wait = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None makes the open fail while another process holds the stream, and
                // OpenOrCreate lets the lock file persist between runs.
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                canStart = true;
                return stream;
            }
            catch (System.IO.IOException) when (waitForPredecessor &&
                                                wait.Elapsed < TimeSpan.FromSeconds(8))
            {
                Thread.Sleep(50);
            }
            catch (Exception error) when (error is System.IO.IOException ||
                                          error is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("测试客户端无法取得启动锁。请检查同一路径的测试包是否已运行。");
                return null;
            }
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Emoji families cover 0x2600–0x27FF and 0x1F000–0x1FAFF. For 0x2000–0x20CF and
        // 0x2100–0x2BFF, Hiragino Sans GB is listed before Apple Symbols.
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions
            {
                FontFallbacks =
                [
                    new FontFallback
                    {
                        // One FontFamily string carries a comma-separated list of candidate
                        // families.
                        FontFamily = new FontFamily("Apple Color Emoji, Segoe UI Emoji, Noto Color Emoji"),
                        UnicodeRange = new UnicodeRange(0x2600, 0x27FF)
                    },
                    new FontFallback
                    {
                        FontFamily = new FontFamily("Apple Color Emoji, Segoe UI Emoji, Noto Color Emoji"),
                        UnicodeRange = new UnicodeRange(0x1F000, 0x1FAFF)
                    },
                    new FontFallback
                    {
                        FontFamily = new FontFamily("Hiragino Sans GB"),
                        UnicodeRange = new UnicodeRange(0x2000, 0x20CF)
                    },
                    new FontFallback
                    {
                        FontFamily = new FontFamily("Hiragino Sans GB"),
                        UnicodeRange = new UnicodeRange(0x2100, 0x2BFF)
                    },
                    new FontFallback
                    {
                        FontFamily = new FontFamily("Apple Symbols"),
                        UnicodeRange = new UnicodeRange(0x2000, 0x20CF)
                    },
                    new FontFallback
                    {
                        FontFamily = new FontFamily("Apple Symbols"),
                        UnicodeRange = new UnicodeRange(0x2100, 0x2BFF)
                    }
                ]
            })
            .LogToTrace(LogEventLevel.Warning);

        // DisableAvaloniaAppDelegate 让 Avalonia 不再在 MacOS._nsApplication
        // 上注册 delegate 自己的 ShouldTerminate 实现（Avalonia 11.0.x 的
        // AvaloniaAppDelegate.ShouldTerminate 是空方法、视同 cancel，会
        // 信号 NSTerminateCancel，导致 ⌘+Q 弹窗之后进程仍不退出），让
        // BootstrapMacOSExitHandler 接管。
        //
        // ShowInDock = false 是后台托盘 + Dock-hidden 验收场景的强约束：
        // AI worker 是托盘进程，应当作为 LSUIElement accessory 运行。
        if (AiLoginPreferences.IsBackgroundAcceptance)
        {
            builder.With(new MacOSPlatformOptions
            {
                DisableAvaloniaAppDelegate = true,
                ShowInDock = false
            });
        }

        return builder;
    }
}
