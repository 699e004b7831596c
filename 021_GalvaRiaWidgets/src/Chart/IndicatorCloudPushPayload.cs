/*
 * Turns pushed JSON text about indicator changes into one of two small records, and holds a
 * per-process random identifier. Each parse first takes the nested "data" object when present,
 * else the root, then reads fields by alias lists where the first non-blank name wins. A missing
 * or blank id fails the parse; missing or non-numeric integers become 0 and other missing strings
 * become empty.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 指标下载推送事件载荷
    /// </summary>
    internal readonly record struct SquareIndicatorPushPayload(string IndicatorId, int Status, int Version);

    internal readonly record struct CustomIndicatorPushPayload(string MetaId, int Version, string ClientId, string SubType);

    /// <summary>
    /// The identifier is a fresh GUID in hyphenated "D" form, created once on first use and kept
    /// for the life of the process.
    /// </summary>
    internal static class IndicatorCloudClientIdentity
    {
        /// <summary>
        /// 进程内唯一的ID（用于排除自发事件）
        /// </summary>
        internal static string CurrentId { get;  } = Guid.NewGuid().ToString("D");
    }

    internal static class IndicatorCloudPushPayloadParser
    {
        public static bool TryParseSquare(string payload, out SquareIndicatorPushPayload result)
        {
            result = default;
            var root = Unwrap(payload);
            if (root == null)
            {
                return false;
            }

            // Names are tried in order, so an "id" of "  " falls through to "indicator_id".
            var indicatorId = ReadString(root, "id", "indicator_id", "indicatorId");
            if (string.IsNullOrWhiteSpace(indicatorId))
            {
                return false;
            }

            // Status and version never fail the parse; absent or unparsable values become 0.
            var status = ReadInt(root, "status", "state");
            var version = ReadInt(root, "version", "ver");
            result = new SquareIndicatorPushPayload(indicatorId, status, version);
            return true;
        }

        public static bool TryParseCustom(string payload, out CustomIndicatorPushPayload result)
        {
            result = default;
            var root = Unwrap(payload);
            if (root == null)
            {
                return false;
            }

            var metaId = ReadString(root, "meta_id", "metaId");
            if (string.IsNullOrWhiteSpace(metaId))
            {
                return false;
            }

            var version = ReadInt(root, "ver", "version");
            var clientId = ReadString(root, "client_id", "clientId");
            // ClientId and SubType come back as empty strings, never null, when absent.
            result = new CustomIndicatorPushPayload(metaId, version, clientId, ReadString(root, "sub_type", "subType"));
            return true;
        }

        private static JsonObject Unwrap(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            var root = JsonHelper.ParseObject(payload);
#pragma warning disable LH3023
            // Only an object-valued "data" is unwrapped; a string or array "data" leaves the root
            // in use.
            if (root?["data"] is JsonObject data)
            {
                return data;
            }
#pragma warning restore LH3023

            return root;
        }

        private static string ReadString(JsonObject root, params string[] names)
        {
            foreach (var name in names)
            {
                if (!root.TryGetPropertyValue(name, out var node))
                {
                    continue;
                }

                // ToString on a JSON string gives its text without quotes, so "7" and 7 both read
                // as "7"; a JSON null is skipped.
                var value = node?.ToString().Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static int ReadInt(JsonObject root, params string[] names)
        {
            var text = ReadString(root, names);
            // A value like "1.5" or one beyond int range yields 0.
            return int.TryParse(text, out var value) ? value : 0;
        }
    }
}
