/*
 * Holds static copies of the logged-in user's fields, taken from the authentication service, and
 * derives from them the name used for per-user storage. Init must run before other code relies on
 * these fields; until then UserId is empty and most others are null. CookieManager builds its
 * identity key from them, so running Init for a different user invalidates cached cookies on their
 * next access. LocalWhitelistOverride is a separate flag read once from a config directory.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.Authentication {

    public static class CurrentUser {
        static IAuthenticationService _authenticationService = null;
        public static string UserName = null;
        public static string UserId = string.Empty;
        public static string Account;
        public static IUserPermission UserPermission = null;
        public static string SessionId = null;
        public static bool IsInnerUser;
        public static string Signvalid = null;
        public static bool isGuest;

        /// <summary>
        /// Copies the values as they are when it runs; later changes in the service are seen only
        /// after Init runs again.
        /// </summary>
        public static void Init()
        {
            _authenticationService = ServiceLocator.GetService<IAuthenticationService>();
            UserName = _authenticationService.UserName;
            UserId = _authenticationService.UserId;
            Account = _authenticationService.Account;
            UserPermission = _authenticationService.UserPermission;
            IsInnerUser = _authenticationService.isInnerUser;
            isGuest = _authenticationService.isGuestUser;

            SessionId = _authenticationService.SessionID;
            Signvalid = _authenticationService.Signvalid;
        }
    }

    /// <summary>所有用户私有存储根目录的统一身份入口。</summary>
    public static class CurrentUserStorageIdentity
    {
        /// <summary>解析当前用户的存储身份，供上层设施替换私有目录路径。</summary>
        public static bool TryResolve(out string accountOrUserName)
        {
            // Whitespace-only counts as missing, so an Account of "  " falls through to UserName.
            if (TryNormalize(CurrentUser.Account, out accountOrUserName))
            {
                return true;
            }

            if (TryNormalize(CurrentUser.UserName, out accountOrUserName))
            {
                return true;
            }

            // Last fallback; it overwrites the out value left by the failed attempts.
            return UserStorageIdentity.TryResolve(out accountOrUserName);
        }

        /// <summary>需要用户私有存储的上层必须通过本入口获取身份，缺失时立即失败避免写入错误目录。</summary>
        public static string Require(string caller)
        {
            if (TryResolve(out var identity))
            {
                return identity;
            }

            // The caller's name is put in the message so the failing consumer can be found.
            throw new InvalidOperationException(caller + ": current user storage identity is not initialized.");
        }

        static bool TryNormalize(string? value, out string normalized)
        {
            // Null becomes empty, and the stored value is trimmed.
            normalized = value?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(normalized);
        }
    }

    /// <summary>
    /// 本地白名单开关（由配置目录下的标识文件启用）。
    /// </summary>
    public sealed class LocalWhitelistOverride
    {
        public bool IsEnabled { get; }

        /// <summary>构造时一次性读取配置目录里的标识文件，结果缓存于 <see cref="IsEnabled"/>。</summary>
        /// <remarks>
        /// <list type="bullet">
        ///   <item><description>
        ///   <b>开启</b>：目录中存在 <c>enableWhitelist.txt</c> 文件（文件名不区分大小写）
        ///   </description></item>
        ///   <item><description>
        ///   <b>关闭</b>：删除该文件
        ///   </description></item>
        ///   <item><description>
        ///   <b>配置目录不存在</b>：视为关闭，不抛异常
        ///   </description></item>
        /// </list>
        /// 文件系统异常仅记入日志，视为关闭。
        /// </remarks>
        public LocalWhitelistOverride(string configDirectory)
        {
            try
            {
                // A missing directory leaves IsEnabled false.
                if (!Directory.Exists(configDirectory)) return;

                // Only file names directly in the directory are compared, ignoring case, so
                // "EnableWhitelist.TXT" also enables it. Exceptions other than IO or access errors
                // propagate.
                foreach (var path in Directory.EnumerateFiles(configDirectory))
                {
                    var name = System.IO.Path.GetFileName(path);
                    if (string.Equals(name, "enableWhitelist.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        IsEnabled = true;
                        return;
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // 仅记录日志，便于定位磁盘或权限问题。
                LogHelper.Quote.LogError("[LocalWhitelistOverride] 读取本地白名单开关失败，沿用账号白名单: " + e.GetType().Name);
            }
        }
    }
}
