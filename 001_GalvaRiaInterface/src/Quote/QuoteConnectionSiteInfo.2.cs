/*
 * Describes one quote connection site as init-only values set once at construction: its port,
 * online and current flags, core-group flag and several descriptive strings. Each string property
 * defaults to empty instead of null when not set, the flags default to false and Port defaults to
 * 0.
 */
namespace GalvaRia.Interface.Quote
{
    /// <summary>
    /// 行情连接站点信息
    /// </summary>
    public sealed class QuoteConnectionSiteInfo
    {
        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; init; }

        /// <summary>
        /// 是否在线
        /// </summary>
        public bool IsOnline { get; init; }

        /// <summary>
        /// 是否为当前站点
        /// </summary>
        public bool IsCurrent { get; init; }

        /// <summary>
        /// 是否为核心登录组
        /// </summary>
        public bool IsCoreLoginGroup { get; init; }

        public string SessionKey { get; init; } = string.Empty;

        public string SessionTag { get; init; } = string.Empty;

        public string GroupType { get; init; } = string.Empty;

        public string GroupKey { get; init; } = string.Empty;

        public string GroupDisplayName { get; init; } = string.Empty;

        public string ServiceTagsText { get; init; } = string.Empty;

        public string HostOrIp { get; init; } = string.Empty;

        public string Address { get; init; } = string.Empty;
    }
}
