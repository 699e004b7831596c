/*
 * Turns a cloud-warning push payload into a CloudWarnTriggerNotification, reporting a reason
 * string instead of throwing on bad input. TryParse takes a root object with title, alert and
 * notify_id, plus a protocol field. The protocol field may be either a nested object or a
 * JSON-encoded string. TryParseApplePushUserInfo checks an APNs userInfo and rebuilds it into that
 * same root shape, then calls TryParse, so both entry points share one mapping. ReadFirstString
 * tries several alias names in order, which lets each field accept differing key spellings.
 */
using System;
using System.Globalization;
using System.Text.Json;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Util;

namespace GalvaRia.Business.CloudWarn;

internal static class CloudWarnTriggerNotificationParser
{
    /// <summary>
    /// Used when the root title is blank; DefaultMessage likewise stands in when both alert texts
    /// are blank.
    /// </summary>
    private const string DefaultTitle = "预警通知";
    private const string DefaultMessage = "收到一条预警触发通知。";

    public static bool TryParse(
        string data,
        out CloudWarnTriggerNotification? notification,
        out string failureReason)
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
            using var root = JsonHelper.ParseDocument(data);
            var rootElement = root.RootElement;
            if (rootElement.ValueKind != JsonValueKind.Object)
            {
                failureReason = "data root is not object";
                return false;
            }
            // Declared outside the inner try so the finally can dispose it on every exit,
            // including early false returns.
            var protocolDocument = default(JsonDocument);
            try
            {
                // TryReadProtocol may hand out a document even when it returns false, which is
                // another reason the finally disposes it.
                if (!TryReadProtocol(rootElement, out protocolDocument))
                {
                    failureReason = "missing protocol object";
                    return false;
                }
                // A null document yields a default element whose kind is Undefined, so it fails
                // the object check below.
                var protocol = protocolDocument?.RootElement ?? default;
                if (protocol.ValueKind != JsonValueKind.Object)
                {
                    failureReason = "missing protocol object";
                    return false;
                }
                var root_title = ReadFirstString(rootElement, "title");
                var root_alert = ReadFirstString(rootElement, "alert");
                var protocol_content = ReadFirstString(protocol, "content");
                // The root alert takes priority; protocol content is used only when the alert is
                // blank or absent.
                var message = string.IsNullOrWhiteSpace(root_alert)
                    ? protocol_content
                    : root_alert;
                // An alert type the protocol parser rejects fails the whole notification, even if
                // every other field is present.
                if (!CloudWarnTriggerTypeProtocol.TryParse(
                    ReadFirstString(protocol, "alert_type", "alertType"),
                    out var triggerType))
                {
                    failureReason = "unsupported alert_type; expected BASIC, FORMULA or ABNORMAL";
                    return false;
                }

                // Title and message are trimmed, but the id, market and code fields are kept
                // exactly as read; RawData keeps the original input string.
                notification = new CloudWarnTriggerNotification
                {
                    Title = string.IsNullOrWhiteSpace(root_title) ? DefaultTitle : root_title.Trim(),
                    Message = string.IsNullOrWhiteSpace(message)
                        ? DefaultMessage
                        : message.Trim(),
                    NotificationId = ReadFirstString(rootElement, "notify_id"),
                    WarnId = ReadFirstString(protocol, "business_id", "businessId", "alert_id", "alertId"),
                    MarketId = ReadFirstString(protocol, "market", "market_id", "marketId"),
                    Code = ReadFirstString(
                        protocol,
                        "security_code",
                        "securityCode",
                        "code",
                        "C"),
                    TriggerTime = ReadTriggerTime(protocol),
                    Status = ResolveStatus(ReadFirstString(protocol, "operation")),
                    TriggerType = triggerType,
                    RawData = data
                };
                return true;
            }
            finally
            {
                protocolDocument?.Dispose();
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    public static bool TryParseApplePushUserInfo(
        string userInfo,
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
            using var root = JsonHelper.ParseDocument(userInfo);
            var rootElement = root.RootElement;
            // The business payload must sit under M as an object; a string there is rejected.
            if (rootElement.ValueKind != JsonValueKind.Object ||
                !TryGetPropertyIgnoreCase(rootElement, "M", out var businessPayload) ||
                businessPayload.ValueKind != JsonValueKind.Object)
            {
                failureReason = "missing APNs M object";
                return false;
            }
            var apnsType = ReadFirstString(businessPayload, "type");
            // Compares against the enum's integer value written in invariant culture, so the type
            // must match as exact ordinal text.
            if (!string.Equals(apnsType, ((int)ClientPushMessageType.CloudWarn).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                failureReason = "unsupported APNs type " + apnsType;
                return false;
            }
            ReadAppleAlert(rootElement, out var alertTitle, out var alertMessage);
            // Protocol is stored as the raw JSON text of M, so TryParse takes its string branch
            // and parses it again. A blank APNs alert still falls back to the defaults there.
            var normalizedPayload = JsonHelper.SerializeObjectByModelOrThrow(
                new
                {
                    title = alertTitle,
                    alert = alertMessage,
                    notify_id = ReadFirstString(rootElement, "notify_id"),
                    protocol = businessPayload.GetRawText()
                });
            // TryParse's reason is passed through unchanged, so callers see the same messages from
            // both entry points.
            return TryParse(normalizedPayload, out notification, out failureReason);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    private static void ReadAppleAlert(JsonElement root, out string title, out string message)
    {
        title = string.Empty;
        message = string.Empty;
        // A missing aps or alert leaves both outputs empty rather than failing.
        if (!TryGetPropertyIgnoreCase(root, "aps", out var aps) ||
            !TryGetPropertyIgnoreCase(aps, "alert", out var alert))
        {
            return;
        }
        // A plain-string alert carries only the body; the title stays empty.
        if (alert.ValueKind == JsonValueKind.String)
        {
            message = alert.GetString() ?? string.Empty;
            return;
        }
        if (alert.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        title = ReadFirstString(alert, "title");
        message = ReadFirstString(alert, "body");
    }

    private static bool TryReadProtocol(
        JsonElement root,
        out JsonDocument? protocolDocument)
    {
        protocolDocument = null;
        if (!TryGetPropertyIgnoreCase(root, "protocol", out var protocol))
        {
            return false;
        }
        // An object protocol is re-parsed from its raw text so the returned document has its own
        // lifetime, separate from the root document disposed by the caller.
        if (protocol.ValueKind == JsonValueKind.Object)
        {
            protocolDocument = JsonHelper.ParseDocument(protocol.GetRawText());
            return true;
        }
        if (protocol.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var protocolText = protocol.GetString();
        if (string.IsNullOrWhiteSpace(protocolText))
        {
            return false;
        }
        protocolDocument = JsonHelper.ParseDocument(protocolText);
        // Returns false for a string that parses to a non-object such as an array, yet the
        // document is still assigned for the caller to dispose.
        return protocolDocument.RootElement.ValueKind == JsonValueKind.Object;
    }

    private static CloudWarnTriggerStatus ResolveStatus(string operation)
    {
        // Trimmed and upper-cased, so " off " gives Close. Any other value, including empty, gives
        // Open.
        return operation.Trim().ToUpperInvariant() switch
        {
            "OFF" => CloudWarnTriggerStatus.Close,
            "DELETE" => CloudWarnTriggerStatus.Deleted,
            _ => CloudWarnTriggerStatus.Open
        };
    }

    private static DateTimeOffset? ReadTriggerTime(JsonElement protocol)
    {
        if (!TryGetPropertyIgnoreCase(protocol, "time", out var value))
        {
            return null;
        }
        // A number with a fraction fails TryGetInt64 and then hits the non-string check, giving
        // null.
        if (value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var unixValue))
        {
            return FromUnixTimestamp(unixValue);
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Numeric text such as "1700000000" is handled like a JSON number, before any date parsing
        // is tried.
        if (long.TryParse(
            text.Trim(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out unixValue))
        {
            return FromUnixTimestamp(unixValue);
        }
        // Date text with no offset is read as local time because of AssumeLocal; text that fails
        // to parse gives null.
        return DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsedValue)
            ? parsedValue
            : null;
    }

    /// <summary>
    /// With 1700000000 the value is below 10000000000 and read as seconds; with 1700000000000 it is
    /// read as milliseconds.
    /// </summary>
    private static DateTimeOffset FromUnixTimestamp(long value)
    {
        // Server push may provide either seconds or milliseconds.
        return value < 10_000_000_000
            ? DateTimeOffset.FromUnixTimeSeconds(value)
            : DateTimeOffset.FromUnixTimeMilliseconds(value);
    }

    private static string ReadFirstString(
        JsonElement element,
        params string[] propertyNames)
    {
        // Aliases are tried in the given order. A present but null value moves on to the next
        // name; the first other value wins.
        foreach (var propertyName in propertyNames)
        {
            if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            {
                continue;
            }
            switch (value.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    continue;
                case JsonValueKind.String:
                    return value.GetString() ?? string.Empty;
                default:
                    // Non-string values return their JSON text, so a numeric market 1 becomes "1"
                    // and an object becomes its raw JSON.
                    return value.ToString();
            }
        }
        return string.Empty;
    }

    private static bool TryGetPropertyIgnoreCase(
        JsonElement element,
        string propertyName,
        out JsonElement value)
    {
        return JsonElementHelper.TryGetPropertyIgnoreCase(element, propertyName, out value);
    }
}
