/*
 * Builds a login session result from either an XML reply or a key-value dictionary, filling user
 * id, account, session id, expiry and third-party sign when the reply succeeds. FromXmlString and
 * FromXml go through ParseXmlSession, and LoadSmsVerificationResponse goes through
 * ParseAuthDictionary. Parse failures give -100. The error state can later be set to -10510 with
 * MarkRiskPending or cleared with MarkRiskVerified.
 */
using System.Xml.Linq;
using GalvaRia.AuthCore.Helpers;

namespace GalvaRia.AuthCore;

public class AuthSessionV1
{
    public bool IsBad => ErrorCode < 0;

    /// <summary>
    /// Settable by callers; none of the parsers here fill it.
    /// </summary>
    public string InputPassword { get; set; } = string.Empty;

    public int ErrorCode { get; protected set; }

    public string ErrorMessage { get; protected set; } = string.Empty;

    public string UserID { get; protected set; } = string.Empty;

    public string Account { get; protected set; } = string.Empty;

    public string SessionID { get; protected set; } = string.Empty;

    public string Expires { get; protected set; } = string.Empty;

    public string ThirdSign { get; protected set; } = string.Empty;

    public string Disposeid { get; protected set; } = string.Empty;

    internal static AuthSessionV1 FromXmlString(string response)
    {
        // Exceptions from parsing are caught and reported as -100 with a session-specific message;
        // FromXml below has no such guard.
        var session = new AuthSessionV1();

        try
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                session.ErrorCode = -100;
                session.ErrorMessage = "认证中心返回格式错误";
                return session;
            }

            var root = XElement.Parse(response);
            session.ParseXmlSession(root);
            return session;
        }
        catch
        {
            session.ErrorCode = -100;
            session.ErrorMessage = "认证失败,获取Session错误!";
            return session;
        }
    }

    internal static AuthSessionV1 FromXml(XElement element)
    {
        var session = new AuthSessionV1();
        session.ParseXmlSession(element);
        return session;
    }

    /// <summary>
    /// 解析短信验证接口返回字典，写入 Session 与错误码字段。
    /// </summary>
    public static AuthSessionV1 LoadSmsVerificationResponse(IDictionary<string, object>? dic)
    {
        var session = new AuthSessionV1();
        session.ParseAuthDictionary(dic);
        return session;
    }

    /// <summary>
    /// Protected, so only derived types and the static factories here can create instances.
    /// </summary>
    protected AuthSessionV1()
    {
    }

    private void ParseXmlSession(XElement? xmlez)
    {
        if (xmlez is null)
        {
            ErrorCode = -100;
            ErrorMessage = "认证中心返回格式错误";
            return;
        }

        var ret = AuthCoreHelpers.GetChildElement(xmlez, "ret");
        if (ret is null)
        {
            ErrorCode = -100;
            ErrorMessage = "认证中心返回格式错误";
            return;
        }

        ErrorMessage = AuthCoreHelpers.GetAttributeValue(ret, "msg", "");
        // Message and disposeid are read before the code check, so they are kept even when the
        // reply fails.
        Disposeid = AuthCoreHelpers.GetAttributeValue(ret, "disposeid", "");

        if (AuthCoreHelpers.TryGetAttributeInt(ret, "code", out var retCode))
        {
            ErrorCode = retCode;
        }
        else
        {
            // A missing or non-numeric code counts as -100 and skips the item fields.
            ErrorCode = -100;
        }

        // 通用失败必须返回；-10510 为"需要二次验证"，仍需带出 Session 字段给上层继续风控流程。
        if (ErrorCode < 0 && ErrorCode != -10510)
        {
            return;
        }

        var item = AuthCoreHelpers.GetChildElement(xmlez, "item");
        // A success reply without an item leaves the session fields empty while the code stays
        // non-negative.
        if (item is null)
        {
            return;
        }

        UserID = AuthCoreHelpers.GetAttributeValue(item, "userid", "");
        Account = AuthCoreHelpers.GetAttributeValue(item, "account", "");
        SessionID = AuthCoreHelpers.GetAttributeValue(item, "sessionid", "");
        Expires = AuthCoreHelpers.GetAttributeValue(item, "expires", "");
        ThirdSign = AuthCoreHelpers.GetAttributeValue(item, "third_sign", "");
    }

    /// <summary>
    /// 二次验证成功后显式清除 -10510 风控拦截码。
    /// </summary>
    public void MarkRiskVerified()
    {
        // Only the code and message change; the session fields read earlier stay as they were.
        ErrorCode = 0;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// 标记为 -10510 风控待二次验证状态。
    /// </summary>
    public void MarkRiskPending(string errorMessage)
    {
        ErrorCode = -10510;
        ErrorMessage = errorMessage ?? string.Empty;
    }

    private void ParseAuthDictionary(IDictionary<string, object>? dic)
    {
        if (dic is null)
        {
            ErrorCode = -100;
            ErrorMessage = "认证中心返回格式错误";
            return;
        }

        ErrorMessage = AuthCoreHelpers.GetStringValue(dic, "errormsg", "");

        // If TryGetStringValue finds no errorcode or its text is not an integer, the code becomes
        // -100.
        if (!AuthCoreHelpers.TryGetStringValue(dic, "errorcode", out var codeText)
            || !int.TryParse(codeText, out var parsedCode))
        {
            ErrorCode = -100;
        }
        else
        {
            ErrorCode = parsedCode;
        }

        // Unlike the XML path, the dictionary path makes no exception for -10510: any negative
        // code returns before the session fields are read.
        if (ErrorCode < 0)
        {
            return;
        }

        UserID = AuthCoreHelpers.GetStringValue(dic, "userid", "");
        Account = AuthCoreHelpers.GetStringValue(dic, "account", "");
        SessionID = AuthCoreHelpers.GetStringValue(dic, "sessionid", "");
        Expires = AuthCoreHelpers.GetStringValue(dic, "expires", "");
        ThirdSign = AuthCoreHelpers.GetStringValue(dic, "third_sign", "");
    }
}
