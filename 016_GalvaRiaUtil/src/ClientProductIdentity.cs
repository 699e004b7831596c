namespace GalvaRia.Util;

/// <summary>
/// 集中维护 news 相关网络协议使用的客户端产品标识。
/// </summary>
public static class ClientProductIdentity
{
    /// <summary>
    /// news 快讯、云告警及相关快照请求使用的产品标识。
    /// </summary>
    public const string SourceProductName = "futures-macos";

    /// <summary>
    /// 普通云告警使用的 GalvaRia 通知目标标识。
    /// </summary>
    public const string CloudWarnNotifyTarget = "FU_MAC";

    /// <summary>
    /// 构造带客户端版本号的 HTTP 请求产品标识。
    /// </summary>
    public static string FormatVersionedSource(string version)
    {
        // Null, empty or whitespace versions throw; "2.1.0" gives "futures-macos_2.1.0".
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        return $"{SourceProductName}_{version}";
    }
}
