/*
 * Carries one URL type's display name, default URL and optional override; UrlTypeKey gives the
 * UrlType.Name form, and a whitespace-only override counts as none.
 */
namespace GalvaRia.Http;

/// <summary>
/// 延迟检测与替换配置界面使用的数据模型。
/// </summary>
public sealed class HttpEndpointEntry
{
    public UrlType UrlType { get; set; }

    public string UrlTypeKey => $"UrlType.{UrlType}";

    public string DisplayName { get; set; } = string.Empty;

    public string DefaultUrl { get; set; } = string.Empty;

    public string OverrideUrl { get; set; } = string.Empty;

    public bool HasOverride => !string.IsNullOrWhiteSpace(OverrideUrl);
}
