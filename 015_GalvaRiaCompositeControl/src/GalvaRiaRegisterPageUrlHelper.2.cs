/*
 * Builds the URLs and window options for the registration pages by passing a qsid, the executable
 * version and escaped account values to HttpEndpoints.Resolve. The community page is the guest
 * page for guest accounts and the new-user page otherwise. Account, user id and guest state come
 * from the authentication service when it is registered and from CurrentUser otherwise, and the
 * logs record only whether the account and user id are set, not their values.
 */
using System;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    public static class GalvaRiaRegisterPageUrlHelper
    {
        public static string BuildCommunityRegisterUrl()
        {
            // TryGetService may give null; every helper below then falls back to CurrentUser or
            // ClientQsidConfig.
            IAuthenticationService authService = ServiceLocator.TryGetService<IAuthenticationService>();
            return IsGuestAccount(authService)
                ? BuildGuestRegisterUrl(authService)
                : BuildNewRegisterUrl(authService);
        }

        public static string BuildLoginRegisterUrl()
        {
            string qsid = ResolveRegisterQsid(ServiceLocator.TryGetService<IAuthenticationService>());
            string version = GetSafeExeVersion();

            LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildLoginRegisterUrl: qsid={qsid}, version={version}");
            // The login registration page receives only the qsid and version, with no account
            // details.
            return HttpEndpoints.Resolve(UrlType.LOGIN_REGISTER_PAGE, qsid, version);
        }

        /// <summary>
        /// 构建社区注册浏览器窗口选项。
        /// </summary>
        public static GalvaRiaBrowserOptions CreateCommunityRegisterOptions(string source)
        {
            string url = BuildCommunityRegisterUrl();

            // Window and web view share a fixed 635×470 size on a white surface.
            return new GalvaRiaBrowserOptions(
                url: url,
                title: "注册账号",
                source: source,
                taskCode: "RegisterLogin",
                webViewWidth: 635d,
                webViewHeight: 470d,
                windowWidth: 635d,
                windowHeight: 470d,
                surfaceStyle: GalvaRiaBrowserSurfaceStyle.White);
        }

        private static string BuildGuestRegisterUrl(IAuthenticationService authService)
        {
            string qsid = ResolveRegisterQsid(authService);
            string version = GetSafeExeVersion();
            // Escaped with Uri.EscapeDataString before being handed to Resolve; a missing account
            // becomes an empty string, which stays empty.
            string account = Uri.EscapeDataString(GetAccount(authService));
            string userId = Uri.EscapeDataString(GetUserId(authService));

            LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildGuestRegisterUrl: qsid={qsid}, version={version}, accountSet={!string.IsNullOrWhiteSpace(account)}, userIdSet={!string.IsNullOrWhiteSpace(userId)}");
            return HttpEndpoints.Resolve(UrlType.GUEST_REGISTER_PAGE, qsid, version, account, userId);
        }

        private static string BuildNewRegisterUrl(IAuthenticationService authService)
        {
            string account = Uri.EscapeDataString(GetAccount(authService));
            string userId = Uri.EscapeDataString(GetUserId(authService));

            LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildNewRegisterUrl: accountSet={!string.IsNullOrWhiteSpace(account)}, userIdSet={!string.IsNullOrWhiteSpace(userId)}");
            return HttpEndpoints.Resolve(UrlType.NEW_REGISTER_UI, account, userId);
        }

        private static bool IsGuestAccount(IAuthenticationService authService)
        {
            // The service's guest flag wins whenever a service exists; CurrentUser.isGuest is read
            // only when it is null.
            return authService?.isGuestUser ?? CurrentUser.isGuest;
        }

        private static string GetAccount(IAuthenticationService authService)
        {
            // Falls through in order: the service value, then CurrentUser, then an empty string,
            // so a registered service with a null Account still uses CurrentUser.Account.
            return authService?.Account ?? CurrentUser.Account ?? string.Empty;
        }

        private static string GetUserId(IAuthenticationService authService)
        {
            return authService?.UserId ?? CurrentUser.UserId ?? string.Empty;
        }

        private static string ResolveRegisterQsid(IAuthenticationService authService)
        {
            if (authService == null)
            {
                return ClientQsidConfig.Qsid;
            }

            // A blank qsid from the service is treated like a missing service and replaced by the
            // configured one.
            return !string.IsNullOrWhiteSpace(authService.Qsid)
                ? authService.Qsid
                : ClientQsidConfig.Qsid;
        }

        private static string GetSafeExeVersion()
        {
            try
            {
                return ApplicationHelper.GetExeVersion();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("GalvaRiaRegisterPageUrlHelper.GetSafeExeVersion: fallback version, error=" + ex.Message);
                return "1.0.0.0";
            }
        }

    }
}
