/*
 * Holds the signed-in user's identity in public static fields, copied in one pass from the
 * registered authentication service when Init runs. Before Init they keep their defaults, such as
 * an empty UserId, and later service changes are seen only after Init runs again.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.Authentication
{
    public static class CurrentUser
    {
        private static IAuthenticationService _authenticationService = null;
        public static string Account;

        /// <summary>
        /// 获取进入系统的用户名（如果是guest登录，返回“guest”)
        /// </summary>
        public static string UserName = null;

        public static string UserId = string.Empty;

        public static IUserPermission UserPermission = null;

        public static string SessionId = null;

        public static string Signvalid = null;

        public static bool IsInnerUser;

        public static bool isGuest;

        public static void Init()
        {

            _authenticationService = ServiceLocator.GetService<IAuthenticationService>();
            UserName = _authenticationService.UserName;
            UserId = _authenticationService.UserId;
            Account = _authenticationService.Account;
            UserPermission = _authenticationService.UserPermission;
            IsInnerUser = _authenticationService.isInnerUser;
            isGuest = _authenticationService.isGuestUser;
          
            // CookieManager builds its identity key from UserId, SessionId, Signvalid and isGuest,
            // so changing any of them makes it drop its cached cookie.
            SessionId = _authenticationService.SessionID;
            Signvalid = _authenticationService.Signvalid;
           

        }


    }
}
