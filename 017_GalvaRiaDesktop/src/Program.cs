/*
 * Entry point of the app. It first installs a last-resort crash writer, then builds and starts the
 * Avalonia app with the classic desktop lifetime. BuildAvaloniaApp configures platform detection,
 * the Inter font, emoji and symbol font fallbacks for specific Unicode ranges, and trace logging.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Business.Authentication;
using GalvaRia.Capabilities;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Interface.Gms;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Desktop;
sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Registered before the app starts, so failures during startup are captured too.
        // WriteAllText overwrites the file, so only the latest crash is kept in the user profile
        // folder.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // WinExe 下没有控制台，把堆栈写到文件方便排查
            var crashLog = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "galvaria-crash.log");
            System.IO.File.WriteAllText(crashLog, e.ExceptionObject?.ToString() ?? "unknown exception");
            Console.Error.WriteLine("[GalvaRia] Crash log → " + crashLog);
            Console.Error.WriteLine(e.ExceptionObject);
        };
        // Blocks until the desktop lifetime ends.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions
            {
                FontFallbacks =
                [
                    new FontFallback
                    {
                        // Each family string lists several comma-separated names, so whichever
                        // emoji font the OS has can serve. 0x2600–0x27FF covers Miscellaneous
                        // Symbols and Dingbats, and 0x1F000–0x1FAFF spans the main emoji blocks.
                        // The later entries give two families for 0x2000–0x20CF and 0x2100–0x2BFF,
                        // which cover punctuation, currency, arrows and technical symbols.
                        FontFamily =
                            new FontFamily("Apple Color Emoji, Segoe UI Emoji, Noto Color Emoji"),
                        UnicodeRange = new UnicodeRange(0x2600, 0x27FF)
                    },
                    new FontFallback
                    {
                        FontFamily =
                            new FontFamily("Apple Color Emoji, Segoe UI Emoji, Noto Color Emoji"),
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
            .LogToTrace();
}
