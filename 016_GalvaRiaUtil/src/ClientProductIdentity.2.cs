/*
 * Holds fixed product identifiers and builds a versioned source tag by joining the product name
 * and a version with an underscore.
 */
using System;

namespace GalvaRia.Util
{
    /// <summary>
    /// 客户端产品标识。
    /// </summary>
    public static class ClientProductIdentity
    {
        /// <summary>
        /// 客户端构建标识。
        /// </summary>
        public const string SourceProductName = "futures-macos";

        /// <summary>
        /// 云控警告文案应使用的平台键。
        /// </summary>
        public const string CloudWarnNotifyTarget = "FU_MAC";

        public static string FormatVersionedSource(string version)
        {
            // Throws for a null, empty or whitespace version, while "2.1" gives
            // "futures-macos_2.1".
            ArgumentException.ThrowIfNullOrWhiteSpace(version);
            return $"{SourceProductName}_{version}";
        }
    }
}
