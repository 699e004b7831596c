namespace GalvaRia.Http
{
    /// <summary>
    /// 单条 URL 匹配 / 替换规则。
    /// </summary>
    internal sealed class ReplaceConfig
    {
        public UrlType MatchKeyString { get; set; }
        /// <summary>
        /// Starts empty rather than null, so an unset rule still holds a usable string.
        /// </summary>
        public string NewUrlString { get; set; } = string.Empty;
    }
}
