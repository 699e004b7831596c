/*
 * Builds register-page URLs from the authentication service. When the service or a value is
 * missing, it falls back to CurrentUser and ClientQsidConfig. Guest users get the guest URL with
 * qsid, version, account and user id; others get the new-register URL with account and user id
 * only, and the login variant uses qsid and version. CreateCommunityRegisterOptions wraps the
 * community URL in a fixed-size browser window description.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 主站注册页 URL 构造工具。
/// </summary>
public static class GalvaRiaRegisterPageUrlHelper
{
    public static string BuildCommunityRegisterUrl()
    {
        // The service can be absent; every helper below accepts null and falls back to
        // CurrentUser.
        var authService = ServiceLocator.TryGetService<IAuthenticationService>();
        if (IsGuestAccount(authService))
            return BuildGuestRegisterUrl(authService);

        return BuildNewRegisterUrl(authService);
    }

    public static string BuildLoginRegisterUrl()
    {
        var qsid = ResolveRegisterQsid(ServiceLocator.TryGetService<IAuthenticationService>());
        var version = GetSafeExeVersion();
        LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildLoginRegisterUrl: qsid={qsid}, version={version}");
        return HttpEndpoints.Resolve(UrlType.RegisterUrl, qsid, version);
    }

    public static GalvaRiaBrowserOptions CreateCommunityRegisterOptions(string source)
    {
        // The minimum size equals the starting size, 635 by 470, so the window cannot shrink below
        // it.
        return new GalvaRiaBrowserOptions(
            Url: BuildCommunityRegisterUrl(),
            Title: "注册账号",
            Source: source,
            Scenario: "RegisterLogin",
            WindowWidth: 635,
            WindowHeight: 470,
            MinWindowWidth: 635,
            MinWindowHeight: 470,
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.White);
    }

    private static string BuildGuestRegisterUrl(IAuthenticationService authService)
    {
        var qsid = ResolveRegisterQsid(authService);
        var version = GetSafeExeVersion();
        // Account and user id are escaped with EscapeDataString before going into the endpoint
        // template, and become empty when unknown.
        var account = Uri.EscapeDataString(GetAccount(authService));
        var userId = Uri.EscapeDataString(GetUserId(authService));
        // Logs only whether account and user id are present, never their values.
        LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildGuestRegisterUrl: qsid={qsid}, version={version}, accountSet={!string.IsNullOrWhiteSpace(account)}, userIdSet={!string.IsNullOrWhiteSpace(userId)}");
        return HttpEndpoints.Resolve(UrlType.GuestRegisterUrl, qsid, version, account, userId);
    }

    private static string BuildNewRegisterUrl(IAuthenticationService authService)
    {
        var account = Uri.EscapeDataString(GetAccount(authService));
        var userId = Uri.EscapeDataString(GetUserId(authService));
        LogHelper.Quote.LogInfo($"GalvaRiaRegisterPageUrlHelper.BuildNewRegisterUrl: accountSet={!string.IsNullOrWhiteSpace(account)}, userIdSet={!string.IsNullOrWhiteSpace(userId)}");
        return HttpEndpoints.Resolve(UrlType.NewRegisterUrl, account, userId);
    }

    private static bool IsGuestAccount(IAuthenticationService authService)
        => authService?.isGuestUser ?? CurrentUser.isGuest;

    /// <summary>
    /// Uses the service value first, then CurrentUser, then empty. A present service with a null
    /// Account still falls through to CurrentUser.
    /// </summary>
    private static string GetAccount(IAuthenticationService authService)
        => authService?.Account ?? CurrentUser.Account ?? string.Empty;

    private static string GetUserId(IAuthenticationService authService)
        => authService?.UserId ?? CurrentUser.UserId ?? string.Empty;

    private static string ResolveRegisterQsid(IAuthenticationService authService)
    {
        if (authService is null)
            return ClientQsidConfig.Qsid;

        // A blank or whitespace qsid on the service falls back to the configured client qsid.
        return string.IsNullOrWhiteSpace(authService.Qsid) ? ClientQsidConfig.Qsid : authService.Qsid;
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
