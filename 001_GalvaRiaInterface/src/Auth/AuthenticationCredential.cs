namespace GalvaRia.Interface.Auth;

/// <summary>
/// 表示一个可被安全持久化的认证凭据快照。
/// 这个值对象只承载当前会话已经通过身份认证的账号和密码组合。
/// </summary>
public readonly record struct AuthenticationCredential(string Account, string Pword);

/// <summary>
/// 表示从认证客户端返回的期货云平台登录凭据快照。
/// 它不包含明文密码，但包含期货期权模块完成登录查询所需的云平台会话字段。
/// </summary>
public sealed record FuturesCloudAuthCredential(
    string UserId,
    string SessionId,
    string Expires,
    string ThirdSign);
