/*
 * Exposes the application's base directory in three forms, caches the entry assembly's version
 * string, and turns the OS version into a short label. CurrentPath trims every trailing separator
 * and appends exactly one. BaseDirectory caches AppContext.BaseDirectory on first read, and
 * AssemblyLocation returns it unchanged on every read. GetExeVersion tries the file version
 * attribute, then the assembly name version, then a fixed fallback, and keeps the result in a
 * static field. GetOperatingSystemVersionLabel wraps the private mapping and falls back to a plain
 * "macOS" on any exception.
 */
using System.Reflection;

namespace GalvaRia.Util;

/// <summary>
/// 应用程序辅助工具类
/// </summary>
public class ApplicationHelper
{
    private static string _baseDirectory = string.Empty;

    /// <summary>
    /// 获取应用程序当前路径（以目录分隔符结束）
    /// </summary>
    public static string CurrentPath
    {
        get
        {
            // 移除末尾所有分隔符，再统一添加一个
            var trimmedBase = AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // Both "/app//" and "/app" become "/app/" on Unix.
            return trimmedBase + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// 获取应用程序的基本目录路径（不带结尾的路径分隔符）
    /// </summary>
    public static string BaseDirectory
    {
        get
        {
            // The check is for blank rather than null, so a blank cache is filled again on the
            // next read.
            if (string.IsNullOrWhiteSpace(_baseDirectory))
            {
                _baseDirectory = AppContext.BaseDirectory;
            }
            return _baseDirectory;
        }
    }

    /// <summary>
    /// 获取应用程序所在目录路径（以目录分隔符结束）
    /// </summary>
    public static string AssemblyLocation => AppContext.BaseDirectory;

    public static string _version = string.Empty;

    /// <summary>
    /// 获取应用程序版本号
    /// </summary>
    public static string GetExeVersion()
    {
        // An empty string means "not yet computed", so the reflection lookup runs only until a
        // non-empty value is stored.
        if (_version.Length == 0)
        {
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            // Each ?. step yields null when the assembly or attribute is absent, which moves the
            // chain on to the next source.
            _version = entryAssembly?.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version
                ?? entryAssembly?.GetName().Version?.ToString()
                ?? "1.0.0.0";
        }

        return _version;
    }

    /// <summary>
    /// 获取操作系统版本标签
    /// </summary>
    /// <returns>操作系统版本字符串</returns>
    public static string GetOperatingSystemVersionLabel()
    {
        try
        {
            // The mapping reads Environment.OSVersion, and the catch means callers never see an
            // exception from it.
            return GetMacOsVersionLabel();
        }
        catch
        {
            return "macOS";
        }
    }

    private static string GetMacOsVersionLabel()
    {
        var version = Environment.OSVersion.Version;
        // The version is the macOS product version: 15.x gives "macOS15", 10.15 gives "macOS10.15".
        return version.Major switch
        {
            >= 11 => "macOS" + version.Major,
            10 => "macOS10." + version.Minor,
            _ => "macOS"
        };
    }
}
