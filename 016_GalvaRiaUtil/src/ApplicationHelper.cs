/*
 * Reports facts about the running process and host: the application base directory in two forms,
 * the entry assembly's version, and a short OS label. The version and the base directory are
 * cached in static fields after their first non-blank read. The OS label comes from testing
 * Windows, macOS and Linux in that order and calling one per-platform formatter. If detection
 * throws, the answer falls back to a coarse platform name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalvaRia.Util
{
        public class ApplicationHelper
        {
                /// <summary>
                /// Filled lazily by BaseDirectory; a blank value means it has not been read yet.
                /// </summary>
                private static string _baseDirectory = string.Empty;

                /// <summary>
                /// Cache for GetExeVersion. An empty string means not yet computed, and any
                /// non-empty value a caller stores here is returned as is.
                /// </summary>
                public static string _version = string.Empty;

                public static string CurrentPath
                {
                        get
                        {
                                // Trailing separators of either kind are trimmed and exactly one
                                // DirectorySeparatorChar is appended, so "/app/bin//" becomes
                                // "/app/bin/".
                                ReadOnlySpan<char> directoryName = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                char directorySeparatorChar = Path.DirectorySeparatorChar;
                                return string.Concat(directoryName, new ReadOnlySpan<char>(in directorySeparatorChar));
                        }
                }

                public static string BaseDirectory
                {
                        get
                        {
                                // Re-reads AppContext.BaseDirectory on each call until a non-blank
                                // value has been cached.
                                if (string.IsNullOrWhiteSpace(ApplicationHelper._baseDirectory))
                                {
                                        ApplicationHelper._baseDirectory = AppContext.BaseDirectory;
                                }
                                return ApplicationHelper._baseDirectory;
                        }
                }

                /// <summary>
                /// Same source as BaseDirectory, but read fresh each time, without the cache or the
                /// separator normalisation of CurrentPath.
                /// </summary>
                public static string AssemblyLocation => AppContext.BaseDirectory;

                public static string GetExeVersion()
                {
                        if (ApplicationHelper._version.Length == 0)
                        {
                                Assembly? entryAssembly = Assembly.GetEntryAssembly();
                                ApplicationHelper._version = entryAssembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                                        ?? entryAssembly?.GetName().Version?.ToString()
                                        ?? "1.0.0.0";
                        }

                        return ApplicationHelper._version;
                }

                public static string GetOperatingSystemVersionLabel()
                {
                        try
                        {
                                // Any exception thrown inside the platform formatters is answered
                                // by the catch below with the plain platform name.
                                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                {
                                        return GetWindowsVersionLabel();
                                }

                                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                                {
                                        return GetMacOsVersionLabel();
                                }

                                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                                {
                                        return GetLinuxVersionLabel();
                                }

                                // Platforms other than the three above get the runtime's free-form
                                // OS description.
                                return RuntimeInformation.OSDescription;
                        }
                        catch
                        {
                                return GetOperatingSystemFallbackLabel();
                        }
                }

                private static string GetOperatingSystemFallbackLabel()
                {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                return "Windows";
                        }

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        {
                                return "macOS";
                        }

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                                return "Linux";
                        }

                        return "Unknown";
                }

                private static string GetWindowsVersionLabel()
                {
                        Version version = Environment.OSVersion.Version;
                        // Windows 11 still reports major version 10, so the build number decides:
                        // 10.0.19045 gives "Windows10" and 10.0.22631 gives "Windows11".
                        if (version.Major == 10)
                        {
                                return version.Build < 22000
                                        ? "Windows10"
                                        : "Windows11";
                        }

                        if (version.Major == 6 && version.Minor == 3)
                        {
                                return "Windows8.1";
                        }

                        if (version.Major == 6 && version.Minor == 2)
                        {
                                return "Windows8";
                        }

                        if (version.Major == 6 && version.Minor == 1)
                        {
                                return "Windows7";
                        }

                        // Any other major version gets just its number appended, so 6.0 gives
                        // "Windows6".
                        return "Windows" + version.Major;
                }

                private static string GetMacOsVersionLabel()
                {
                        // The switch maps the reported product version to a marketing label.
                        // Example: 15.x gives "macOS15" and 10.15 gives "macOS10.15". Other
                        // values give plain "macOS".
                        Version version = Environment.OSVersion.Version;
                        return version.Major switch
                        {
                                >= 11 => "macOS" + version.Major,
                                10 => "macOS10." + version.Minor,
                                _ => "macOS",
                        };
                }

                private static string GetLinuxVersionLabel()
                {
                        Version version = Environment.OSVersion.Version;
                        // System.Version reports -1 for an undefined build. So 6.8.0 gives
                        // "Linux6.8.0", 6.8 gives "Linux6.8", and a major version of 0 gives plain
                        // "Linux".
                        return version.Major > 0
                                ? version.Build >= 0
                                        ? $"Linux{version.Major}.{version.Minor}.{version.Build}"
                                        : $"Linux{version.Major}.{version.Minor}"
                                : "Linux";
                }
        }
}
