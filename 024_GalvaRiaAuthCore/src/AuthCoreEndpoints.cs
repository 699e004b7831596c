namespace GalvaRia.AuthCore;

/// <summary>
/// 核心认证接口路径。
/// </summary>
public static class AuthCoreEndpoints
{
    /// <summary>
    /// 数据中心认证地址协议（必须 HTTPS）。
    /// </summary>
    public const string HttpsScheme = "https";

    /// <summary>
    /// 正常认证地址协议（HTTP）。
    /// </summary>
    public const string HttpScheme = "http";

    /// <summary>
    /// 第一步登录接口，获取临时通行证 (X-auth-token)。
    /// </summary>
    public const string Verify2Path = "/verify2";

    /// <summary>
    /// 保留机主码（salt）接口路径：/verify3/gs。
    /// </summary>
    public const string Verify3SaltPath = "/verify3/gs";

    /// <summary>
    /// 账号密码第一阶段接口路径：/verify3/pwd_login。
    /// </summary>
    public const string Verify3PwdLoginPath = "/verify3/pwd_login";

    /// <summary>
    /// 账号密码第二阶段接口路径：/verify3/pwd_login_again。
    /// </summary>
    public const string Verify3PwdLoginAgainPath = "/verify3/pwd_login_again";

    /// <summary>
    /// 免密码登录接口路径：/verify。
    /// </summary>
    public const string VerifyGuestPath = "/verify";

    /// <summary>
    /// 构建认证完整URL。
    /// </summary>
    /// <param name="scheme">请求协议（http/https）。</param>
    /// <param name="host">域名或主机及端口。</param>
    /// <param name="path">接口路径。</param>
    public static string BuildUrl(string scheme, string host, string path)
    {
        // A null host is treated as empty, and a trailing slash is dropped so that joining with a
        // path that starts with '/' never yields "//".
        var normalizedHost = (host ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalizedHost))
        {
            throw new InvalidOperationException("auth host is empty.");
        }

        return scheme + "://" + normalizedHost + path;
    }
}
