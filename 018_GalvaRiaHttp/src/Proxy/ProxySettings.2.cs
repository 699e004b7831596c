/*
 * Describes one proxy choice: a type, plus host, port and optional credentials for Http and
 * Socks5. IsValid checks only the shape of that endpoint. Clone copies all five stored properties
 * for ProxyManager. ToMaskedLogString builds a log line that hides the middle of the host and
 * username and all of the password.
 */
namespace GalvaRia.Http.Proxy;

/// <summary>
/// HTTP/HTTPS 代理配置：None / System / Http / Socks5。
/// 模型与本地文件格式只保存这一组最终配置。
/// None 表示明确走直连，System 表示跟随全局解析器/环境变量，Http/Socks5 使用下列端点：
///   - 主机/端口：Http/Socks5 必填
///   - 用户名/密码：可选，用户名为空时按无认证代理处理
///
/// 落库 shape 形如 network/network-proxy.json：
///   {"Type":"Http","Host":"127.0.0.1","Port":7890,"Username":"","Password":""}
///   {"Type":"Socks5","Host":"127.0.0.1","Port":7891}
///   {"Type":"System","Host":"","Port":0,"Username":"","Password":""}
///   {"Type":"None","Host":"","Port":0,"Username":"","Password":""}
/// </summary>
public sealed class ProxySettings
{
    public ProxyType Type { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }

    // ---- 启用判定（非 None 即为启用）----

    public bool IsEnabled => Type != ProxyType.None;

    /// <summary>Http/Socks5 必须带代理端点；None 明确直连，System 跟随全局注册表/环境变量。</summary>
    public bool RequiresEndpoint => Type is ProxyType.Http or ProxyType.Socks5;

    /// <summary>
    /// 配置是否完整可用：Type==Http/Socks5 时必须 Host 非空且 0&lt;Port&lt;=65535；其他（None/System）任何情况均视为 valid。
    /// 不检查 Host 解析能否成功 / 端口监听与否，仅做静态形状校验。
    /// </summary>
    public bool IsValid()
    {
        if (!RequiresEndpoint) return true;
        // Example: Http with Host "proxy" and Port 0 or 65536 is invalid, and so is Port 8080 with
        // a blank Host.
        return !string.IsNullOrWhiteSpace(Host) && Port > 0 && Port <= 65535;
    }

    /// <summary>
    /// Credentials count as present whenever Username is set; a password without a username is
    /// treated as no authentication.
    /// </summary>
    public bool HasCredentials =>
        !string.IsNullOrEmpty(Username);

    public string ToMaskedLogString()
    {
        if (Type == ProxyType.None)
        {
            return "type=None, route=direct";
        }

        if (Type == ProxyType.System)
        {
            return "type=System, route=follow-system";
        }

        // Example: host "gateway" with port 8080 logs as "ga***ay:8080".
        string endpoint = $"{MaskMiddle(Host, 2, 2)}:{Port}";
        if (!HasCredentials)
        {
            return $"type={Type}, endpoint={endpoint}, auth=off";
        }

        return $"type={Type}, endpoint={endpoint}, auth=on, user={MaskMiddle(Username, 1, 1)}, password={MaskPassword(Password)}";
    }

    public ProxySettings Clone()
    {
        return new ProxySettings
        {
            Type = Type,
            Host = Host,
            Port = Port,
            Username = Username,
            Password = Password
        };
    }

    public override string ToString() => ToMaskedLogString();

    private static string MaskPassword(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "(empty)";
        }

        // The password's length is never shown, only whether it is empty.
        return "***";
    }

    private static string MaskMiddle(string? value, int prefixLength, int suffixLength)
    {
        string text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return "(empty)";
        }
        // Text no longer than prefix plus suffix is fully starred; for example, username "ab" with
        // 1 and 1 gives "**", while "alice" gives "a***e".
        if (text.Length <= prefixLength + suffixLength)
        {
            return new string('*', text.Length);
        }
        return text[..prefixLength] + "***" + text[^suffixLength..];
    }
}
