namespace GalvaRia.Http
{
    /// <summary>
    /// 以主機類別與路徑模板描述 HTTP 請求端點。
    /// </summary>
    /// <param name="Host">端點所屬的可配置主機類別。</param>
    /// <param name="PathTemplate">主機基底 URL 之後的相對路徑模板。</param>
    internal readonly record struct HttpEndpointTemplate(
        HttpHostKind Host,
        string PathTemplate);
}
