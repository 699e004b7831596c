/*
 * Builds the auth center requests for the public key, direct login, login salt, two-stage password
 * login, passport and guest registration, and parses their replies. Each request goes through
 * SendAsync, which builds the URL from the option-chosen scheme and host, signs it with
 * CreateSignHeaders and passes it to the injected sender delegate. BuildForm URL-encodes every
 * form in GBK and appends the device fields. The public key reply is needed first, because every
 * method that encrypts a user name or password takes an AuthPublicKeyV1.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using AuthInternal;
using GalvaRia.AuthCore.Helpers;

namespace GalvaRia.AuthCore;

/// <summary>
/// 认证中心客户端：拼装公钥、登录、盐值、通行证与游客注册请求，经注入的发送通道发出并解析返回。
/// </summary>
/// <remarks>
/// Bodies are URL-encoded form text in GBK. The user name and password travel RSA-PKCS1 encrypted
/// with the server's public key, Base64-encoded by <see cref="AuthCoreOptions.GarvitiaBase64Encode"/>.
/// Every request carries the device fields and the sign headers of <see cref="CreateSignHeaders"/>.
/// </remarks>
public sealed class AuthCoreClient
{
    private const string FormContentType = "application/x-www-form-urlencoded";
    /// <summary>
    /// Error code for which SaltAuthAsync does not try the second login stage.
    /// </summary>
    private const int RiskPendingCode = -10510;

    private readonly AuthCoreOptions _options;
    private readonly AuthCoreHttpSender _sender;

    public AuthCoreClient(AuthCoreOptions options, AuthCoreHttpSender sender)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sender);
        _options = options;
        _sender = sender;
    }

    /// <summary>
    /// 数据中心认证走 HTTPS，正常认证走 HTTP。
    /// </summary>
    private string Scheme => _options.IsDataCenterAuthTest ? AuthCoreEndpoints.HttpsScheme : AuthCoreEndpoints.HttpScheme;

    public async Task<AuthPublicKeyV1> GetAuthPublicKeyAsync()
    {
        // The body is empty, but it is still part of the signed text.
        var response = await SendAsync("get_pubkey", HttpMethod.Get, AuthCoreEndpoints.Verify2Path + "?reqtype=do_rsa&type=get_pubkey", string.Empty);
        return AuthPublicKeyV1.FromXml(response);
    }

    /// <summary>
    /// 直接登录（unified_login）：用户名与密码均以公钥加密。
    /// </summary>
    public async Task<AuthSessionV1> GetAuthSessionAsync(string user, string pwd, AuthPublicKeyV1 publicKey)
    {
        // The encrypted user field comes first; BuildForm then adds passwd and rsa_version,
        // followed by the device fields.
        var body = BuildEncryptedUrlEncodedText(user, publicKey) + "&"
            + BuildForm(("passwd", EncryptText(pwd, publicKey)), ("rsa_version", publicKey.RsaVersion));
        var session = AuthSessionV1.FromXmlString(
            await SendAsync("unified_login", HttpMethod.Post, AuthCoreEndpoints.Verify2Path + "?reqtype=unified_login", body));
        // Kept so that a passport refresh can sign in again with the same password.
        session.InputPassword = pwd;
        return session;
    }

    /// <summary>
    /// 加密后的用户名表单片段：user=URL 编码的 Base64(RSA(GBK 用户名))。
    /// </summary>
    public string BuildEncryptedUrlEncodedText(string user, AuthPublicKeyV1 publicKey)
    {
        return "user=" + Encode(EncryptText(user, publicKey));
    }

    /// <summary>
    /// 获取登录盐值；返回无法识别时为 null。
    /// </summary>
    public async Task<SaltResponse?> GetSaltDataAsync(string postText, string rsaVersion)
    {
        // postText is prepended as given, without encoding, so it must already be form text, such
        // as the output of BuildEncryptedUrlEncodedText.
        var body = postText + "&" + BuildForm(("rsa_version", rsaVersion));
        return SaltResponse.FromJson(await SendAsync("gs", HttpMethod.Post, AuthCoreEndpoints.Verify3SaltPath, body));
    }

    /// <summary>
    /// 加盐密码：密码后接一次性盐值再以公钥加密，截获的密文不能用于另一次登录。
    /// </summary>
    public string SaltPsd(string pwd, SaltResponse salt, AuthPublicKeyV1 publicKey)
    {
        // The salt's Dsk is appended to the plain password before encryption.
        return EncryptText(pwd + salt.Result.Dsk, publicKey);
    }

    /// <summary>
    /// 账号密码两阶段登录：先 pwd_login；若失败返回里带新的 disposeid（-10510 风控除外），
    /// 再以该 disposeid 为盐重新加盐，走 pwd_login_again。
    /// </summary>
    public async Task<AuthSessionV1> SaltAuthAsync(string encUser, string pwd, string saltedPwd, string disposeId, AuthPublicKeyV1 publicKey)
    {
        var session = await PwdLoginAsync("pwd_login", AuthCoreEndpoints.Verify3PwdLoginPath, encUser, saltedPwd, disposeId, publicKey);
        // The second stage runs only when the first fails with a code other than RiskPendingCode
        // and its reply carries a disposeid.
        if (session.IsBad && session.ErrorCode != RiskPendingCode && !string.IsNullOrEmpty(session.Disposeid))
        {
            var againDisposeId = session.Disposeid;
            // The password is salted again with the returned disposeid, which is also sent as the
            // disposeid field.
            session = await PwdLoginAsync("pwd_login_again", AuthCoreEndpoints.Verify3PwdLoginAgainPath, encUser,
                EncryptText(pwd + againDisposeId, publicKey), againDisposeId, publicKey);
        }

        // Set on whichever stage's session is returned, including a failed one.
        session.InputPassword = pwd;
        return session;
    }

    /// <summary>
    /// 获取通行证（reqtype=verify），返回原始响应文本。
    /// </summary>
    public Task<string> GetAuthPassportResponseAsync(AuthSessionV1 session, string rightDownList)
    {
        var body = BuildForm(
            ("userid", session.UserID),
            ("sessionid", session.SessionID),
            ("rightdownlist", rightDownList));
        return SendAsync("verify", HttpMethod.Post, AuthCoreEndpoints.Verify2Path + "?reqtype=verify", body);
    }

    /// <summary>
    /// 免密码认证（/verify）：注册游客并取回临时账号密码。
    /// </summary>
    public async Task<AuthGuestUser> RegisterGuestUserAsync()
    {
        // With no fields given, the form holds only the device fields.
        var response = await SendAsync("guest_verify", HttpMethod.Post, AuthCoreEndpoints.VerifyGuestPath, BuildForm());
        try
        {
            var root = XElement.Parse(response);
            var ret = AuthCoreHelpers.GetChildElement(root, "ret");
            var item = AuthCoreHelpers.GetChildElement(root, "item");
            return new AuthGuestUser
            {
                ErrorCode = AuthCoreHelpers.TryGetAttributeInt(ret, "code", out var code) ? code : -100,
                ErrorMessage = AuthCoreHelpers.GetAttributeValue(ret, "msg", ""),
                Account = AuthCoreHelpers.GetAttributeValue(item, "account", ""),
                Password = AuthCoreHelpers.GetAttributeValue(item, "passwd", "")
            };
        }
        catch (XmlException)
        {
            // An unparsable reply gets the same -100 code as a missing one, with a fixed message.
            return new AuthGuestUser { ErrorCode = -100, ErrorMessage = "认证中心返回格式错误", Account = "", Password = "" };
        }
    }

    /// <summary>
    /// 认证中心签名头：AppId、时间戳、随机串，以及以 AppSecret 为密钥的 HMAC-SHA256 签名（密钥本身不发送）。
    /// </summary>
    public Dictionary<string, string> CreateSignHeaders(string url, HttpMethod method, string body)
    {
        // Unix time in whole seconds, formatted without culture.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = AuthCoreHelpers.GetCord();
        // Path and query are signed rather than the whole URL, so a host swapped for a resolved
        // address on the way out still matches.
        var pathAndQuery = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.PathAndQuery : url;
        // The sign text is these five parts joined by newlines; a null body signs as empty. A GET
        // with an empty body therefore has two newlines in a row after the path.
        var signText = string.Join("\n", method.Method, pathAndQuery, body ?? string.Empty, timestamp, nonce);
        // HMAC-SHA256 over the UTF-8 bytes of the sign text, keyed by the UTF-8 bytes of
        // AppSecret, and sent as lowercase hex.
        var sign = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_options.AppSecret), Encoding.UTF8.GetBytes(signText));
        return new Dictionary<string, string>
        {
            ["X-App-Id"] = _options.AppId,
            ["X-Timestamp"] = timestamp,
            ["X-Nonce"] = nonce,
            ["X-Sign"] = Convert.ToHexStringLower(sign)
        };
    }

    private async Task<AuthSessionV1> PwdLoginAsync(string name, string path, string encUser, string saltedPwd, string disposeId, AuthPublicKeyV1 publicKey)
    {
        // encUser is already an encoded user= fragment, so it is joined unchanged in front of the
        // form.
        var body = encUser + "&" + BuildForm(
            ("passwd", saltedPwd),
            ("disposeid", disposeId),
            ("rsa_version", publicKey.RsaVersion));
        return AuthSessionV1.FromXmlString(await SendAsync(name, HttpMethod.Post, path, body));
    }

    /// <summary>
    /// URL 编码的表单文本：给定字段在前，设备与产品字段在后。
    /// </summary>
    private string BuildForm(params (string Key, string Value)[] fields)
    {
        (string Key, string Value)[] deviceFields =
        [
            ("product", _options.ProductName),
            ("version", _options.AppVersion),
            ("qsid", _options.Qsid),
            ("imei", _options.Imei),
            ("crnd", _options.Crnd),
            ("dpass", _options.DevicePass),
            ("did", _options.DeviceFingerprint),
            ("ukey", _options.DeviceUKey)
        ];
        // Only values are URL-encoded, in GBK; keys are used as written. For example ("passwd", x)
        // gives "passwd=<encoded x>&product=…&…&ukey=…".
        return string.Join("&", fields.Concat(deviceFields).Select(f => f.Key + "=" + Encode(f.Value)));
    }

    private Task<string> SendAsync(string name, HttpMethod method, string pathAndQuery, string body)
    {
        // Scheme is read on each call, so a change to IsDataCenterAuthTest applies to the next
        // request.
        var url = AuthCoreEndpoints.BuildUrl(Scheme, _options.AuthHost, pathAndQuery);
        return _sender(new AuthCoreHttpRequest
        {
            Name = name,
            Method = method.Method,
            Url = url,
            Body = body,
            Headers = CreateSignHeaders(url, method, body),
            ContentType = FormContentType,
            RequestEncoding = CryptoUtils.GbkEncoding
        });
    }

    private string EncryptText(string text, AuthPublicKeyV1 publicKey)
    {
        // A new RSA instance is created for each call and disposed at the end of it.
        using var rsa = RSA.Create();
        rsa.ImportParameters(publicKey.ToRsaParameters());
        // Null text encrypts as empty. Under PKCS#1 v1.5 padding the GBK bytes must be at least 11
        // bytes shorter than the key, or Encrypt throws.
        return _options.GarvitiaBase64Encode(rsa.Encrypt(CryptoUtils.GbkEncoding.GetBytes(text ?? string.Empty), RSAEncryptionPadding.Pkcs1));
    }

    private static string Encode(string? value)
    {
        // Null becomes empty before encoding; GBK matches the request encoding.
        return HttpUtility.UrlEncode(value ?? string.Empty, CryptoUtils.GbkEncoding);
    }
}
