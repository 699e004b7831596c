namespace GalvaRia.AuthCore;

/// <summary>
/// 构建 token 报文所需的登录字段。
/// </summary>
public sealed class AuthTokenPackOptions
{
    public string? UserId { get; init; }

    public string? Passport64 { get; init; }

    public string? Qsid { get; init; }

    public string? ProductValue { get; init; }

    public string? AppVersion { get; init; }

    public string? MacAddress { get; init; }
}
