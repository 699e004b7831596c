using System;

namespace GalvaRia.Http.Proxy
{
    /// <summary>
    /// 代理设置。
    /// <para>
    /// 使用 <see cref="Type"/> 字段表达"是否启用代理"和"代理类型"。
    /// </para>
    /// </summary>
    public sealed class ProxySettings
    {
        /// <summary>
        /// 代理服务器主机名或 IP (不含端口)。
        /// </summary>
        /// <value>代理服务器主机名或 IP (不含端口)。</value>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// 代理服务器端口。
        /// </summary>
        /// <value>代理服务器端口。</value>
        public int Port { get; set; }

        /// <summary>
        /// 代理认证用户名 (可选; 为空则跳过认证)。
        /// </summary>
        /// <value>代理认证用户名 (可选; 为空则跳过认证)。</value>
        public string Username { get; set; }

        /// <summary>
        /// 代理认证密码 (可选)。
        /// </summary>
        /// <value>代理认证密码 (可选)。</value>
        public string Password { get; set; }

        /// <summary>
        /// 代理来源类型。该字段同时表达"是否启用代理"和"代理类型"。
        /// </summary>
        /// <value>代理来源类型。</value>
        public ProxyType Type { get; set; } = ProxyType.None;

        /// <summary>
        /// 是否启用代理。
        /// </summary>
        /// <value>是否启用代理。</value>
        public bool IsEnabled => Type != ProxyType.None;

        /// <summary>
        /// 是否需要填写主机与端口 (Http / Socks5 需要, None / System 不需要)。
        /// </summary>
        /// <value>是否需要填写主机与端口 (Http / Socks5 需要, None / System 不需要)。</value>
        public bool RequiresEndpoint => Type is ProxyType.Http or ProxyType.Socks5;

        /// <summary>
        /// 调用方是否已配置有效的代理服务器端点。
        /// </summary>
        /// <returns>不需要端点, 或端点主机非空且端口在 1-65535 内时返回 <see langword="true"/>。</returns>
        public bool IsValid()
        {
            if (!RequiresEndpoint)
            {
                return true;
            }

            // For Http and Socks5, a blank host or a port like 0 or 70000 is invalid. None and
            // System are always valid, whatever host and port hold.
            return !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;
        }

        /// <summary>
        /// 是否包含认证用户名。
        /// </summary>
        /// <value>存在非空代理用户名时返回 <see langword="true"/>。</value>
        public bool HasCredentials => !string.IsNullOrEmpty(Username);

        /// <summary>
        /// 返回适合日志的脱敏代理描述。
        /// </summary>
        /// <returns>已脱敏的代理类型、端点和认证状态。</returns>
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

            // The port is shown in full, e.g. host "proxy.local" on 8080 gives "pr***al:8080".
            var endpoint = $"{MaskMiddle(Host, 2, 2)}:{Port}";
            // Auth is judged by the username alone; a password with no username is still logged as
            // auth=off.
            if (!HasCredentials)
            {
                return $"type={Type}, endpoint={endpoint}, auth=off";
            }

            // Example: user "admin" is shown as "a***n".
            return $"type={Type}, endpoint={endpoint}, auth=on, user={MaskMiddle(Username, 1, 1)}, password={MaskPassword(Password)}";
        }

        /// <summary>
        /// 复制当前代理配置并隔离可变状态。
        /// </summary>
        /// <returns>与原实例拥有相同代理设置且可安全修改的新实例。</returns>
        public ProxySettings Clone()
        {
            // A member-wise copy suffices here, since every field is a string or a value type.
            return new ProxySettings
            {
                Type = Type,
                Host = Host,
                Port = Port,
                Username = Username,
                Password = Password
            };
        }

        /// <summary>
        /// 返回与 <see cref="ToMaskedLogString"/> 相同的脱敏日志文本。
        /// </summary>
        /// <returns>适合日志输出的脱敏代理描述。</returns>
        public override string ToString()
        {
            return ToMaskedLogString();
        }

        private static string MaskPassword(string value)
        {
            // A whitespace-only password also ends up as "(empty)"; otherwise neither characters
            // nor length are shown.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(empty)";
            }

            return "***";
        }

        private static string MaskMiddle(string value, int prefixLength, int suffixLength)
        {
            // Lengths are measured after trimming, so surrounding spaces neither count nor show.
            var text = value?.Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                return "(empty)";
            }

            if (text.Length <= prefixLength + suffixLength)
            {
                // Values too short to mask in the middle are fully starred, e.g. "ab" with 1 and 1
                // gives "**". Only the length shows.
                return new string('*', text.Length);
            }

            return string.Concat(
                text.AsSpan(0, prefixLength),
                "***",
                text.AsSpan(text.Length - suffixLength, suffixLength));
        }
    }
}
