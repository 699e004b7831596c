/*
 * Derives the log, action-log, performance and config directories, and creates the log and
 * logging-config directories whenever they are requested.
 */
namespace GalvaRia.Logging
{
    using GalvaRia.Util.Paths;
    using System;
    using System.IO;

    internal static class LoggingPaths
    {
        private const string AppFolderName = "GalvaRia";
        internal const string ActionLogName = "GalvaRiaAction";

        public static string GetLoggerConfigPath()
        {
            return Path.Combine(GetLoggingConfigRoot(), "logger.xml");
        }

        public static string GetLogDir()
        {
            // Directory.CreateDirectory does nothing if the folder already exists, so repeated
            // calls just return the path.
            return EnsureDirectory(ProductStorageScope.GetLogRoot(AppFolderName));
        }

        internal static string GetActionLogDir(string logRoot)
        {
            // Only combines paths; this subfolder is not created here.
            return Path.Combine(logRoot, ActionLogName);
        }

        public static string GetHxPerformanceDir()
        {
            // Located beside the application binaries and not created here.
            return Path.Combine(AppContext.BaseDirectory, "hxperformance");
        }

        /// <summary>
        /// Without an instance root this falls back to a per-user folder under
        /// UserProfile/Library/Application Support/GalvaRia/config.
        /// </summary>
        private static string GetConfigRoot()
        {
            // With an instance root the config folder is not created here, but
            // GetLoggingConfigRoot creates it along with its logging subfolder, since
            // CreateDirectory makes any missing parents.
            var instanceRoot = InstancePaths.Root;
            if (instanceRoot != null)
            {
                return ProductStorageScope.Combine(instanceRoot, "config");
            }

            return EnsureDirectory(ProductStorageScope.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", AppFolderName),
                "config"));
        }

        private static string GetLoggingConfigRoot()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "logging"));
        }

        private static string EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
