namespace GalvaRia.Http;

/// <summary>
/// HTTP 静态资源 URL 覆写配置。
/// 保存要匹配的 URL 类型与替换后的地址。
/// 不负责构建 URL、发起请求或处理认证、签名。
/// </summary>
internal sealed class ReplaceConfig
{
    /// <summary>
    /// Despite the name, this is a UrlType value and not a string.
    /// </summary>
    public UrlType MatchKeyString { get; set; }

    /// <summary>
    /// The address that takes the place of the entry for MatchKeyString.
    /// </summary>
    public string NewUrlString { get; set; }
};
