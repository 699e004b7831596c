using System;
using System.Collections.Generic;
using System.Net.Http;

namespace GalvaRia.Http
{
    /// <summary>
    /// HTTP 请求选项。
    /// </summary>
    internal sealed class HttpRequestOptions
    {
        /// <summary>
        /// 获取或初始化请求的原始地址。
        /// </summary>
        /// <value>请求的原始地址。</value>
        public string Url { get; init; } = string.Empty;

        /// <summary>
        /// 获取或初始化请求的 HTTP 方法。
        /// </summary>
        /// <value>请求的 HTTP 方法。</value>
        public HttpMethod Method { get; init; } = HttpMethod.Get;

        /// <summary>
        /// 获取或初始化请求体字节数组。
        /// </summary>
        /// <value>请求体字节数组; 不使用请求体时为 <c>null</c>。</value>
        public byte[]? Body { get; init; }

        /// <summary>
        /// 获取或初始化请求体 Content-Type。
        /// </summary>
        /// <value>请求体 Content-Type。</value>
        public string ContentType { get; init; } = "application/x-www-form-urlencoded";

        /// <summary>
        /// 获取或初始化响应体字节数量上限。
        /// </summary>
        /// <value>响应体字节数量上限。</value>
        public int? MaxResponseBytes { get; init; }

        /// <summary>
        /// 获取或初始化附加到请求里的 Cookie。
        /// </summary>
        /// <value>附加到请求里的 Cookie。</value>
        public string? Cookie { get; init; }

        /// <summary>
        /// 获取或初始化请求附加的自定义请求头。
        /// </summary>
        /// <value>请求附加的自定义请求头。</value>
        public Dictionary<string, string>? Headers { get; init; }

        /// <summary>
        /// 获取或初始化请求超时时间 (毫秒)。
        /// </summary>
        /// <value>请求超时时间 (毫秒)。</value>
        public int Timeout { get; init; } = 4000;

        /// <summary>
        /// 获取或初始化是否跟随 HTTP 重定向。
        /// </summary>
        /// <value>是否跟随 HTTP 重定向 (true: 跟随; false: 不跟随)。</value>
        public bool AllowAutoRedirect { get; init; } = true;

        /// <summary>
        /// 获取或初始化是否应用 DNS 覆盖规则。
        /// </summary>
        /// <value>是否应用 DNS 覆盖规则 (true: 应用; false: 不应用)。</value>
        public bool ApplyDnsOverride { get; init; } = true;

        /// <summary>
        /// 获取或初始化是否禁止记录此请求及完整响应正文。
        /// 行情令牌、账号密码、验证码等请求应启用此选项。
        /// </summary>
        /// <value>是否禁止记录此请求及完整响应正文 (true: 禁止; false: 允许)。</value>
        public bool SuppressSensitiveLogging { get; init; }
    }
}
