/*
 * Resolves per-platform directories for the logger's configuration file and its log files,
 * creating most of them as a side effect. Windows keeps configuration beside the application and
 * logs under local application data. macOS uses the user's Library folders. Other systems use
 * XDG_CONFIG_HOME or ~/.config for configuration and ~/.local/state for logs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GalvaRia.Logging
{
    /// <summary>
    /// 公共 Logging 库使用的本地日志与配置目录解析器。
    /// </summary>
    internal static class LoggingPaths
    {
        private const string AppFolderName = "GalvaRia";

        /// <summary>
        /// 返回日志配置文件路径。
        /// </summary>
        public static string GetLoggerConfigPath()
        {
            // Produces <config root>/logging/logger.xml. Both directories are created on the way,
            // but the file itself is not.
            return Path.Combine(GetLoggingConfigRoot(), "logger.xml");
        }

        /// <summary>
        /// 返回当前平台的本地日志目录。
        /// </summary>
        public static string GetLogDir()
        {
            // Each call creates the log directory if it is missing, so callers can open files in
            // it at once.
            return EnsureDirectory(GetLogRoot());
        }

        /// <summary>
        /// 返回行情网关性能快照目录。
        /// </summary>
        /// <remarks>
        /// 性能快照属于应用健康诊断资料，仍集中保留在程序目录下。
        /// </remarks>
        public static string GetHxPerformanceDir()
        {
            // Unlike the other getters, this one does not create the directory.
            return Path.Combine(AppContext.BaseDirectory, "hxperformance");
        }

        /// <summary>
        /// 按目标操作系统返回配置根目录。
        /// </summary>
        private static string GetConfigRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return EnsureDirectory(Path.Combine(AppContext.BaseDirectory, "config"));
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return EnsureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", AppFolderName, "config"));
            }

            // An empty or whitespace XDG_CONFIG_HOME is treated as unset, which falls back to
            // ~/.config.
            var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrWhiteSpace(xdgConfigHome))
            {
                return EnsureDirectory(Path.Combine(xdgConfigHome, AppFolderName, "config"));
            }

            return EnsureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", AppFolderName, "config"));
        }

        /// <summary>
        /// 返回日志配置根目录。
        /// </summary>
        private static string GetLoggingConfigRoot()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "logging"));
        }

        /// <summary>
        /// 按目标操作系统返回日志根目录。
        /// </summary>
        private static string GetLogRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, "logs");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", AppFolderName);
            }

            // This branch does not consult any XDG variable; it always builds the path from the
            // user profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state", AppFolderName, "logs");
        }

        /// <summary>
        /// 确保目录存在并返回原路径。
        /// </summary>
        private static string EnsureDirectory(string path)
        {
            // CreateDirectory also creates missing parents, does nothing if the path already
            // exists, and throws if the path cannot be created.
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
