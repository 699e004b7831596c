namespace GalvaRia.Http;

/// <summary>
/// 已过映射的 HTTP 访问模板（Host 枚举 + 带占位符的路径模板）。
/// </summary>
internal readonly record struct HttpEndpointTemplate(HttpHostKind Host, string PathTemplate);
