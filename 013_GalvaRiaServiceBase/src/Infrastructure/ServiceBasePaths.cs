/*
 * Builds, and creates on demand, the directories the service stores data in. On Windows they sit
 * under config or users beside the executable; elsewhere they sit under the user's
 * Library/Application Support/GalvaRia tree, wrapped by ProductStorageScope.Combine. Almost every
 * getter calls EnsureDirectory, so asking for a path creates its folder as a side effect. The
 * file-path getters create only the parent folder. Per-user folders go through SanitizeSegment so
 * account names can be used as folder names.
 */
using System.Runtime.InteropServices;
using GalvaRia.Util;
using GalvaRia.Util.Paths;

namespace GalvaRia.ServiceBase.Infrastructure
{
    internal static class ServiceBasePaths
    {
        private const string AppFolderName = "GalvaRia";

        public static string GetHdpDirectory()
        {
            // When HdpDistributionPolicy is restricted and the OS is macOS, the root is the
            // container home's Application Support config folder. In every other case it is the
            // shared config root.
            string root = HdpDistributionPolicy.IsRestricted && OperatingSystem.IsMacOS()
                ? ProductStorageScope.Combine(Path.Combine(HdpDistributionPolicy.GetMacContainerHome(), "Library", "Application Support", AppFolderName), "config")
                : GetConfigRoot();

            return EnsureDirectory(Path.Combine(root, "hdp"));
        }

        /// <summary>
        /// Creates no directory. Blank or null segments are skipped, so GetInstallPath("a", "",
        /// "b") gives BaseDirectory/a/b, and no segments gives BaseDirectory itself.
        /// </summary>
        public static string GetInstallPath(params string[] segments)
        {
            return CombinePath(AppContext.BaseDirectory, segments);
        }

        public static string GetFuturesDataBackupDir()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "futures-data-backup"));
        }

        public static string GetFuturesDataBackupDbPath()
        {
            return Path.Combine(GetFuturesDataBackupDir(), "futures-data-backup.db");
        }

        public static string GetCodeDbDir()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "code-db"));
        }

        public static string GetCodeDbPath(string fileName)
        {
            return Path.Combine(GetCodeDbDir(), fileName);
        }

        /// <summary>
        /// The last folder joins prefix, the literal "data" and the id. Prefix "A" with id "B"
        /// gives downloads/certs/AdataB.
        /// </summary>
        public static string GetCertDownloadDir(string providerPrefix, string companyId)
        {
            return EnsureDirectory(Path.Combine(GetDownloadsDir(), "certs", $"{providerPrefix}data{companyId}"));
        }

        /// <summary>
        /// Throws ArgumentException for a blank name, through SanitizeSegment, before any directory
        /// is made.
        /// </summary>
        public static string GetReduceLevelDir(string accountOrUserName)
        {
            return EnsureDirectory(Path.Combine(GetUserRoot(accountOrUserName), "reduce-level"));
        }

        public static string GetReduceLevelPath(string accountOrUserName)
        {
            return Path.Combine(GetReduceLevelDir(accountOrUserName), "reduce-level-market.json");
        }

        /// <summary>认证配置持久化目录（用户名密码、域名、登录状态等）。</summary>
        public static string GetAuthConfigDir()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "auth"));
        }

        /// <summary>MD5/IP/行情通道等连接配置持久化目录。</summary>
        public static string GetQuoteConnectivityConfigDir()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "quote-connectivity"));
        }

        private static string GetDownloadsDir()
        {
            return EnsureDirectory(Path.Combine(GetConfigRoot(), "downloads"));
        }

        /// <summary>
        /// On Windows, config lives beside the executable; elsewhere under Application Support.
        /// </summary>
        private static string GetConfigRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return EnsureDirectory(Path.Combine(AppContext.BaseDirectory, "config"));
            }

            // Other systems use the same Application Support layout as the product's AppPaths, so
            // files the product writes there are the ones read here.
            return EnsureDirectory(ProductStorageScope.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName), "config"));
        }

        /// <summary>
        /// Follows the same layout as GetConfigRoot.
        /// </summary>
        private static string GetUsersRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Per-user folders live in a users sibling of config rather than inside it.
                return EnsureDirectory(Path.Combine(AppContext.BaseDirectory, "users"));
            }

            return EnsureDirectory(ProductStorageScope.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName), "users"));
        }

        private static string GetUserRoot(string accountOrUserName)
        {
            return EnsureDirectory(Path.Combine(GetUsersRoot(), SanitizeSegment(accountOrUserName)));
        }

        private static string CombinePath(string basePath, params string[] segments)
        {
            // Path.Combine would reject null segments, so blank ones are filtered out here one by
            // one.
            if (segments == null || segments.Length == 0)
            {
                return basePath;
            }

            string currentPath = basePath;
            foreach (string segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                currentPath = Path.Combine(currentPath, segment);
            }

            return currentPath;
        }

        private static string EnsureDirectory(string path)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated getter calls
            // are harmless. It throws if the path cannot be created.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Every character that is invalid in a file name for the current OS becomes '-', then
        /// outer whitespace is trimmed. For example, "a/b " becomes "a-b". Different names can map
        /// to the same folder.
        /// </summary>
        private static string SanitizeSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("User scoped paths require a real account or user name.", nameof(value));
            }

            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalidChar, '-');
            }

            return value.Trim();
        }
    }
}
