/*
 * Builds and creates the per-user storage tree for trade data. users/<account>/multi holds
 * multi.json, group.json and condition-parent-orders.json, and its td subfolder holds one JSON
 * file per trade date. Each getter goes through GetUserRoot and GetUsersRoot and creates every
 * directory on the way, so returned paths always have an existing parent folder. The files
 * themselves are not created here.
 */
using GalvaRia.Util.Paths;

namespace GalvaRia.TradeCenter.Infrastructure
{
    internal static class TradeCorePaths
    {
        private const string AppFolderName = "GalvaRia";

        public static string GetMultiAccountDir(string accountOrUserName)
        {
            return EnsureDirectory(Path.Combine(GetUserRoot(accountOrUserName), "multi"));
        }

        public static string GetMultiAccountListPath(string accountOrUserName)
        {
            return Path.Combine(GetMultiAccountDir(accountOrUserName), "multi.json");
        }

        public static string GetTradeGroupListPath(string accountOrUserName)
        {
            return Path.Combine(GetMultiAccountDir(accountOrUserName), "group.json");
        }

        public static string GetParentOrderDir(string accountOrUserName)
        {
            return EnsureDirectory(Path.Combine(GetMultiAccountDir(accountOrUserName), "td"));
        }

        public static string GetParentOrderPath(string accountOrUserName, DateTime tradeDate)
        {
            // The file name is the trade date as eight digits (year, month, day) plus .json, so
            // each trade date gets its own file.
            return Path.Combine(GetParentOrderDir(accountOrUserName), tradeDate.ToString("yyyyMMdd") + ".json");
        }

        public static string GetConditionParentOrderPath(string accountOrUserName)
        {
            return Path.Combine(GetMultiAccountDir(accountOrUserName), "condition-parent-orders.json");
        }

        private static string GetUsersRoot()
        {
            var instanceRoot = InstancePaths.Root;
            if (instanceRoot != null)
            {
                return EnsureDirectory(ProductStorageScope.Combine(instanceRoot, "users"));
            }
            // 兜底：实例根路径未初始化时，使用用户目录下的 Library/Application Support。
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName);
            return EnsureDirectory(ProductStorageScope.Combine(root, "users"));
        }

        private static string GetUserRoot(string accountOrUserName)
        {
            return EnsureDirectory(Path.Combine(GetUsersRoot(), SanitizeSegment(accountOrUserName)));
        }

        private static string EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Turns an account or user name into one folder name. Null or whitespace throws
        /// ArgumentException, and each character that is invalid in a file name becomes '-'.
        /// Surrounding whitespace is trimmed last, so "ab/cd " becomes "ab-cd", because '/' is
        /// invalid on every platform.
        /// </summary>
        private static string SanitizeSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("User scoped paths require a real account or user name.", nameof(value));
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '-');
            }

            return value.Trim();
        }
    }
}
