/*
 * Turns a cloud warning push payload into a CloudWarnTriggerNotification and reports failures
 * through failureReason. TryParse expects a root object with title, alert and protocol, where
 * protocol is either an object or a JSON string holding one. Fields are looked up
 * case-insensitively under several alias names, and the first present, non-null one wins.
 * TryParseApplePushUserInfo unpacks an APNs userInfo and requires an embedded M object of type 12.
 * It then rebuilds a payload in TryParse's shape from aps.alert and M, so both routes share one
 * parser.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Util;
namespace GalvaRia.Business.CloudWarn;
internal static class CloudWarnTriggerNotificationParser
{
    /// <summary>
    /// Used when no title or message is found, or when the one found is blank.
    /// </summary>
    private const string DefaultTitle = "预警通知";
    private const string DefaultMessage = "收到一条预警触发通知。";

    public static bool TryParse(string? data, out CloudWarnTriggerNotification? notification, out string failureReason)
    {
        notification = null;
        failureReason = string.Empty;
        if (string.IsNullOrWhiteSpace(data))
        {
            failureReason = "empty data";
            return false;
        }

        try
        {
            using JsonDocument document = JsonHelper.ParseDocument(data);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                failureReason = "data root is not object";
                return false;
            }

            // The protocol is parsed into its own document in both the object and the string case;
            // the using on the next line disposes it. It is disposed even when the parsed root is
            // not an object.
            bool hasProtocol = TryReadProtocol(root, out JsonDocument? parsedProtocol);
            using JsonDocument? protocolDocument = parsedProtocol;
            // A default JsonElement has kind Undefined, so a missing document fails the object
            // check below.
            JsonElement protocol = protocolDocument?.RootElement ?? default;
            if (!hasProtocol || protocol.ValueKind != JsonValueKind.Object)
            {
                failureReason = "missing protocol object";
                return false;
            }

            string title = ReadFirstString(root, "title");
            string message = ReadFirstString(root, "alert");
            // Message lookup order: root alert, then protocol content, then DefaultMessage.
            if (string.IsNullOrWhiteSpace(message))
            {
                message = ReadFirstString(protocol, "content");
            }

            // Looks up alert_type, then alertType. An unknown value fails the whole parse, even if
            // every other field is present.
            if (!CloudWarnTriggerTypeProtocol.TryParse(
                    ReadFirstString(protocol, "alert_type", "alertType"),
                    out CloudWarnTriggerType triggerType))
            {
                failureReason = "unsupported alert_type; expected BASIC, FORMULA or ABNORMAL";
                return false;
            }

            // Only Title and Message are trimmed and defaulted; e.g. a title of "  " becomes
            // DefaultTitle. RawData holds the string given to this method, which for the APNs
            // route is the rebuilt JSON rather than the userInfo.
            notification = new CloudWarnTriggerNotification
            {
                Title = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim(),
                Message = string.IsNullOrWhiteSpace(message) ? DefaultMessage : message.Trim(),
                WarnId = ReadFirstString(protocol, "business_id", "businessId", "alert_id", "alertId"),
                MarketId = ReadFirstString(protocol, "market", "market_id", "marketId"),
                Code = ReadFirstString(protocol, "security_code", "securityCode", "code", "C"),
                TriggerTime = ReadTriggerTime(protocol),
                Status = ResolveStatus(ReadFirstString(protocol, "operation")),
                TriggerType = triggerType,
                RawData = data
            };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 解析 APNs aps.userInfo；aps.alert 优先，旧 title/body/content 保留为兼容回退。
    /// 真正的预警 JSON 必须位于 M 内，调用方不得把整个 userInfo 当作 protocol。
    /// </summary>
    public static bool TryParseApplePushUserInfo(
        string? userInfo,
        out CloudWarnTriggerNotification? notification,
        out string failureReason)
    {
        notification = null;
        failureReason = string.Empty;
        if (string.IsNullOrWhiteSpace(userInfo))
        {
            failureReason = "empty userInfo";
            return false;
        }

        try
        {
            // 先按 APNs 真实载荷解析：取 M 作为预警 JSON，aps.alert 作为标题兼容来源。
            using JsonDocument upstreamDocument = JsonHelper.ParseDocument(userInfo);
            JsonElement upstreamRoot = upstreamDocument.RootElement;
            // M is found case-insensitively and must be a JSON object, not a string holding JSON.
            if (upstreamRoot.ValueKind != JsonValueKind.Object ||
                !TryGetPropertyIgnoreCase(upstreamRoot, "M", out JsonElement embedded) ||
                embedded.ValueKind != JsonValueKind.Object)
            {
                failureReason = "missing APNs M object";
                return false;
            }

            string pushType = ReadFirstString(embedded, "type");
            // The type is compared as text. ReadFirstString renders a number by its raw text, so
            // both 12 and "12" pass, but 12.0 becomes "12.0" and fails.
            if (!string.Equals(pushType, 12.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                failureReason = $"unsupported APNs type {pushType}";
                return false;
            }

            // When aps or aps.alert is missing, both values stay empty. TryParse then falls back
            // to protocol content and the defaults.
            ReadAppleAlert(upstreamRoot, out string title, out string alertMessage);
            // M is passed as a raw JSON string, so TryParse takes the string branch of
            // TryReadProtocol and parses it again. Property names in the rebuilt object are
            // matched case-insensitively, whatever casing the serializer uses.
            return TryParse(
                JsonHelper.SerializeObjectByModelOrThrow(new
                {
                    title,
                    alert = alertMessage,
                    protocol = embedded.GetRawText()
                }),
                out notification,
                out failureReason);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    private static void ReadAppleAlert(
        JsonElement root,
        out string title,
        out string message)
    {
        title = string.Empty;
        message = string.Empty;
        if (!TryGetPropertyIgnoreCase(root, "aps", out JsonElement apsElement) ||
            !TryGetPropertyIgnoreCase(apsElement, "alert", out JsonElement alertElement))
        {
            return;
        }

        // A string alert supplies only the message, and an object alert supplies title and body.
        // Any other kind leaves both empty.
        if (alertElement.ValueKind == JsonValueKind.String)
        {
            message = alertElement.GetString() ?? string.Empty;
            return;
        }

        if (alertElement.ValueKind == JsonValueKind.Object)
        {
            title = ReadFirstString(alertElement, "title");
            message = ReadFirstString(alertElement, "body");
        }
    }

    private static bool TryReadProtocol(JsonElement root, out JsonDocument? protocolDocument)
    {
        protocolDocument = null;
        if (!TryGetPropertyIgnoreCase(root, "protocol", out JsonElement protocolElement))
        {
            return false;
        }

        if (protocolElement.ValueKind == JsonValueKind.Object)
        {
            // The object is copied through its raw text, so the new document's lifetime does not
            // depend on the caller's document.
            protocolDocument = JsonHelper.ParseDocument(protocolElement.GetRawText());
            return true;
        }

        if (protocolElement.ValueKind == JsonValueKind.String)
        {
            string? protocolRaw = protocolElement.GetString();
            if (!string.IsNullOrWhiteSpace(protocolRaw))
            {
                protocolDocument = JsonHelper.ParseDocument(protocolRaw);
                // A string that parses to, say, an array returns false, but the document is still
                // assigned so that the caller disposes it. A parse exception propagates to the
                // caller's catch filter.
                return protocolDocument.RootElement.ValueKind == JsonValueKind.Object;
            }
        }

        return false;
    }

    private static CloudWarnTriggerStatus ResolveStatus(string operation)
    {
        // Matched after trimming and upper-casing, so " off" gives Off. Anything else, including
        // an empty or missing operation, gives On.
        return operation.Trim().ToUpperInvariant() switch
        {
            "OFF" => CloudWarnTriggerStatus.Off,
            "DELETE" => CloudWarnTriggerStatus.Deleted,
            _ => CloudWarnTriggerStatus.On
        };
    }

    private static DateTimeOffset? ReadTriggerTime(JsonElement protocol)
    {
        if (!TryGetPropertyIgnoreCase(protocol, "time", out JsonElement timeElement))
        {
            return null;
        }

        // Non-integer numbers such as 1.5 fail TryGetInt64, then fail the string check below, and
        // so return null.
        if (timeElement.ValueKind == JsonValueKind.Number && timeElement.TryGetInt64(out long numberValue))
        {
            return FromUnixTimestamp(numberValue);
        }

        if (timeElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? raw = timeElement.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Strings of digits count as timestamps before any date parsing, so "1700000000" is read
        // as seconds.
        if (long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedNumber))
        {
            return FromUnixTimestamp(parsedNumber);
        }

        // AssumeLocal gives strings without an offset the machine's local offset. An unparseable
        // string gives null.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset triggerTime)
            ? triggerTime
            : null;
    }

    /// <summary>
    /// 同时兼容10位秒级和13位毫秒级Unix时间戳。
    /// </summary>
    private static DateTimeOffset FromUnixTimestamp(long value)
    {
        // Example: 1700000000 is below 10000000000 and is read as seconds, while 1700000000000 is
        // read as milliseconds. Negative values are always read as seconds.
        return value < 10000000000L
            ? DateTimeOffset.FromUnixTimeSeconds(value)
            : DateTimeOffset.FromUnixTimeMilliseconds(value);
    }

    /// <summary>
    /// The first present, non-null name wins even if its value is an empty string. Example: with
    /// security_code "" and code "600", the Code lookup returns "". Non-string values come back as
    /// their raw JSON text.
    /// </summary>
    private static string ReadFirstString(JsonElement element, params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            if (TryGetPropertyIgnoreCase(element, propertyName, out JsonElement value) &&
                value.ValueKind != JsonValueKind.Null &&
                value.ValueKind != JsonValueKind.Undefined)
            {
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
            }
        }

        return string.Empty;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        return CloudWarnJsonReader.TryGetPropertyIgnoreCase(element, propertyName, out value);
    }
}
