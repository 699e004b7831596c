/*
 * Turns UTF-8 JSON host-control messages into validated requests and issues per-account secret
 * keys. TryParseRequest checks the size, parses the JSON and checks the envelope fields. It then
 * runs the type-specific payload checks: the HTTP transport check, the platform contract, then the
 * local ValidatePayload switch. It returns a request whose payload is cloned out of the parsed
 * document. The Only, String and Integer helpers are shared with HostControlSecretContract.
 * HostControlSecretKeys uses that contract to name a store service, then reads or creates a
 * 32-byte key under a lock and returns it as base64 with a hash id, zeroing raw key arrays after
 * use.
 */
namespace GalvaRia.Ai.Runtime;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The last three members are optional and default to null, so callers built before they existed
/// still compile.
/// </summary>
public sealed record HostControlShellState(
    string Layout,
    double SidebarWidthDip,
    long Revision,
    HostControlShellSidebar HistorySidebar,
    bool AiContentVisible,
    bool? WorkspaceCopilotVisible = null,
    string? DockSide = null,
    bool? HomeHistoryPeek = null);
public static class HostControlProtocol
{
    public const string Schema = "galvaria.host-control.v1";
    /// <summary>
    /// This is 2^53 - 1, the largest integer a JavaScript number holds exactly, so epochs and
    /// counts above it are rejected.
    /// </summary>
    public const long MaxJsonSafeInteger = 9_007_199_254_740_991;
    public const int MaxEnvelopeBytes = 256 * 1024;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null members are left
    /// out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// On failure, request stays null and error is BadRequest unless a more specific check set it.
    /// Success needs every envelope and payload check to pass.
    /// </summary>
    public static bool TryParseRequest(
        ReadOnlySpan<byte> utf8,
        out HostControlRequest? request,
        out HostControlErrorCode error)
    {
        request = null;
        error = HostControlErrorCode.BadRequest;
        // This hard cap is checked before any parsing or copying, so oversized input never reaches
        // JsonDocument.
        if (utf8.Length > 6_356_992)
        {
            error = HostControlErrorCode.TooLarge;
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(utf8.ToArray());
            var root = document.RootElement;
            // Bodies over 256 KiB are parsed but only kept when they are objects of type
            // http.request or clipboard.write. Every other type above the envelope limit reports
            // TooLarge.
            if (utf8.Length > MaxEnvelopeBytes
                && (root.ValueKind != JsonValueKind.Object
                    || !String(root, "type", out var largeType)
                    || largeType is not ("http.request" or "clipboard.write")))
            {
                error = HostControlErrorCode.TooLarge;
                return false;
            }
            // Only rejects unknown or repeated top-level names. The checks that follow require
            // every envelope field except revision, with requestId 1–64 non-blank characters and a
            // non-empty type.
            if (root.ValueKind != JsonValueKind.Object
                || !Only(root, [
                    "schema", "processId", "accountEpoch", "requestId", "type", "revision", "payload"])
                || !String(root, "schema", out var schema)
                || schema != Schema
                || !String(root, "processId", out var processId)
                || !Integer(root, "accountEpoch", out var accountEpoch)
                || accountEpoch is < 0 or > MaxJsonSafeInteger
                || !String(root, "requestId", out var requestId)
                || string.IsNullOrWhiteSpace(requestId)
                || requestId.Length > 64
                || !String(root, "type", out var type)
                || type.Length == 0
                || !root.TryGetProperty("payload", out var payload)
                || payload.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            long? revision = null;
            // Revision is optional. When present it must be a whole Int64 from 0 up to
            // long.MaxValue - 2.
            if (root.TryGetProperty("revision", out var revisionElement))
            {
                if (revisionElement.ValueKind != JsonValueKind.Number
                    || !revisionElement.TryGetInt64(out var value)
                    || value is < 0 or >= long.MaxValue - 1)
                {
                    return false;
                }
                revision = value;
            }
            // Because of the short-circuit, the transport validator only runs for HTTP requests,
            // and its error code replaces the default.
            if (type is "http.request"
                && !HostControlHttpTransport.ValidatePayload(payload, out error))
            {
                return false;
            }
            // Requests owned by the platform contract may not carry a revision, and they must also
            // pass that contract's own payload rules.
            if (HostControlPlatformContract.IsRequest(type)
                && (revision is not null
                    || !HostControlPlatformContract.Validate(type, payload, out error)))
            {
                return false;
            }
            // This runs last for every type, so a type can be checked by more than one validator.
            if (!ValidatePayload(type, payload, revision))
            {
                return false;
            }
            request = new HostControlRequest(
                schema,
                processId,
                accountEpoch,
                requestId,
                type,
                revision,
                payload.Clone());
            return true;
        }
        catch (JsonException)
        {
            // A body over the envelope limit that fails to parse reports TooLarge rather than
            // BadRequest.
            if (utf8.Length > MaxEnvelopeBytes)
            {
                error = HostControlErrorCode.TooLarge;
            }
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Plugin ids are delegated to the shell contract. All other routes must match the fixed list
    /// exactly, with case counted.
    /// </summary>
    public static bool IsRoute(string route) =>
        HostControlShellContract.IsPluginId(route) ||
        route is "home" or "chat" or "news" or "history" or "settings/general" or
            "settings/models" or "settings/recharge" or "workbench" or "store" or
            "files" or "automation" or "projects" or "strategy" or "feedback" or
            "market-watch" or "file-preview";

    public static bool IsControlledCsvRequest(string type) =>
        type is "library.controlledCsv.commit"
            or "library.controlledCsv.inspect"
            or "library.controlledCsv.read";

    /// <summary>
    /// The base64 limit (64 * 1024 + 2) / 3 * 4 is 65538 / 3 = 21846 groups times 4 = 87384
    /// characters, which is the encoded length of exactly 64 KiB. Inspect takes an empty object.
    /// </summary>
    public static bool ValidateControlledCsvPayload(string type, JsonElement p) =>
        p.ValueKind == JsonValueKind.Object
        && type switch
        {
            "library.controlledCsv.commit" =>
                Only(
                    p,
                    "challengeId",
                    "sessionId",
                    "artifactId",
                    "bytesBase64",
                    "visibleCount")
                && Identifier(p, "challengeId")
                && Identifier(p, "sessionId")
                && Identifier(p, "artifactId")
                && String(p, "bytesBase64", out var controlledBytes)
                && controlledBytes.Length <= (64 * 1024 + 2) / 3 * 4
                && Integer(p, "visibleCount", out var visibleCount)
                && visibleCount >= 0
                && visibleCount <= MaxJsonSafeInteger,
            "library.controlledCsv.inspect" => Empty(p),
            "library.controlledCsv.read" =>
                Only(p, "id") && Identifier(p, "id"),
            _ => false,
        };

    /// <summary>
    /// The value must be a JSON string of 1–256 characters with no whitespace or control
    /// characters.
    /// </summary>
    private static bool Identifier(JsonElement p, string name)
    {
        if (!String(p, name, out var value))
        {
            return false;
        }
        return value.Length is > 0 and <= 256
            && !value.Any(char.IsWhiteSpace)
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Maps each error code to its wire string. An enum value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string Code(HostControlErrorCode code) => code switch
    {
        HostControlErrorCode.Unsupported => "unsupported",
        HostControlErrorCode.BadRequest => "bad_request",
        HostControlErrorCode.StaleEpoch => "stale_epoch",
        HostControlErrorCode.StaleRevision => "stale_revision",
        HostControlErrorCode.Unauthorized => "unauthorized",
        HostControlErrorCode.NotFound => "not_found",
        HostControlErrorCode.Conflict => "conflict",
        HostControlErrorCode.Cancelled => "cancelled",
        HostControlErrorCode.Timeout => "timeout",
        HostControlErrorCode.TooLarge => "too_large",
        HostControlErrorCode.Unavailable => "unavailable",
        HostControlErrorCode.Revoked => "revoked",
        HostControlErrorCode.AuthUnavailable => "auth_unavailable",
        HostControlErrorCode.Denied => "denied",
        HostControlErrorCode.InternalError => "internal_error",
        HostControlErrorCode.OperationFailed => "operation_failed",
        HostControlErrorCode.ApplicationFailed => "application_failed",
        HostControlErrorCode.NativeOperationFailed => "native_operation_failed",
        HostControlErrorCode.CaptureFailed => "capture_failed",
        HostControlErrorCode.ConnectionFailed => "connection_failed",
        HostControlErrorCode.Terminal => "terminal",
        _ => throw new ArgumentOutOfRangeException(nameof(code)),
    };

    /// <summary>
    /// Only checks payload shape and how the envelope revision relates to it. Types not listed here
    /// fall to the final arm and get no checks in this method.
    /// </summary>
    private static bool ValidatePayload(
        string type,
        JsonElement p,
        long? revision) => type switch
    {
        "library.controlledCsv.commit"
            or "library.controlledCsv.inspect"
            or "library.controlledCsv.read" => revision is null
                && ValidateControlledCsvPayload(type, p),
        // Validated by HostControlHttpTransport.
        "http.request" => true,
        "cookie.get" => revision is null
            && Only(p, "surfaceId")
            && (!p.TryGetProperty("surfaceId", out var surfaceId)
                || (surfaceId.ValueKind == JsonValueKind.String
                    && IsSurfaceIdentifier(surfaceId.GetString()!))),
        "hello" =>
            Only(p, "client", "versions", "routeAcks", "pluginExternalSites")
            && String(p, "client", out var client)
            && client == "supercode-host-ui-control"
            && p.TryGetProperty("versions", out var versions)
            && versions.ValueKind == JsonValueKind.Array
            && versions.GetArrayLength() == 1
            && versions[0].ValueKind == JsonValueKind.String
            && versions[0].GetString() == "v1"
            && (!p.TryGetProperty("routeAcks", out var routeAcks)
                || routeAcks.ValueKind == JsonValueKind.True)
            && (!p.TryGetProperty("pluginExternalSites", out var externalSites)
                || externalSites.ValueKind == JsonValueKind.True),
        "route.changed" =>
            Only(
                p,
                "route",
                "revision",
                "sessionId",
                "targetId",
                "routeRequestId",
                "rejected")
            && String(p, "route", out var route)
            && IsRoute(route)
            && Integer(p, "revision", out var routeRevision)
            && routeRevision is >= 0
            && routeRevision < long.MaxValue - 1
            && (!p.TryGetProperty("targetId", out var targetId)
                || (targetId.ValueKind == JsonValueKind.String
                    && targetId.GetString() is { Length: > 0 and <= 64 }))
            && (revision is null || revision == routeRevision)
            && (!p.TryGetProperty("routeRequestId", out var requestId)
                || (requestId.ValueKind == JsonValueKind.String
                    && requestId.GetString() is { Length: > 0 and <= 64 }))
            && (!p.TryGetProperty("rejected", out var rejected)
                || (requestId.ValueKind == JsonValueKind.String
                    && rejected.ValueKind == JsonValueKind.True))
            && (!p.TryGetProperty("sessionId", out var sessionId)
                || (route == "chat"
                    && sessionId.ValueKind == JsonValueKind.String
                    && sessionId.GetString() is { Length: > 0 and <= 256 })),
        "secret.key" => revision is null && HostControlSecretContract.Validate(p),
        "window.state" =>
            revision is null
                && Only(p, "surfaceId")
                && String(p, "surfaceId", out var windowSurfaceId)
                && IsSurfaceIdentifier(windowSurfaceId),
        "theme.snapshot" => Empty(p),
        "cancel" =>
            Only(p, "targetRequestId")
            && String(p, "targetRequestId", out var target)
            && target.Length is > 0 and <= 64,
        "store.read" => Only(p, "namespace", "key") && StoreKey(p),
        "store.writeCAS" => Only(p, "namespace", "key", "expectedVersion", "value")
            && StoreKey(p)
            && Integer(p, "expectedVersion", out var expected)
            && expected is >= 0 and < long.MaxValue
            && p.TryGetProperty("value", out var value)
            && JsonSerializer.SerializeToUtf8Bytes(value).Length <= 64 * 1024,
        "attachment.import" => Only(p, "sessionId", "accept")
            && String(p, "sessionId", out var sessionId)
            && sessionId.Length is > 0 and <= 256
            && p.TryGetProperty("accept", out var accept)
            && accept.ValueKind == JsonValueKind.Array
            && accept.GetArrayLength() is > 0 and <= 2
            && accept.EnumerateArray().All(item =>
                item.ValueKind == JsonValueKind.String
                && item.GetString() is "text" or "image"),
        "attachment.read" => Only(p, "importId", "offset", "maxBytes")
            && String(p, "importId", out var importId)
            && importId.Length > 0
            && Integer(p, "offset", out var offset)
            && offset >= 0
            && Integer(p, "maxBytes", out var size)
            && size is > 0 and <= 4 * 1024 * 1024,
        "attachment.revoke" =>
            Only(p, "importId")
            && String(p, "importId", out var revokedImport)
            && revokedImport.Length > 0,
        _ => true,
    };

    /// <summary>
    /// Accepts 1–64 characters with no whitespace or control characters. Null fails the pattern.
    /// </summary>
    internal static bool IsSurfaceIdentifier(string? value) =>
        value is { Length: > 0 and <= 64 }
        && !value.Any(char.IsWhiteSpace)
        && !value.Any(char.IsControl);

    /// <summary>
    /// The namespace must be pinned-sessions or ui-state. The key must be 1–128 characters of
    /// lowercase letters, digits, underscore, hyphen or dot, with no "..". For example "ui.layout"
    /// passes, while "a..b" and "UI" fail.
    /// </summary>
    private static bool StoreKey(JsonElement p)
    {
        if (!String(p, "namespace", out var ns)
            || !(ns is "pinned-sessions" or "ui-state")
            || !String(p, "key", out var key)
            || key.Length is <= 0 or > 128
            || key.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }
        return key.All(c =>
            c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');
    }

    /// <summary>
    /// The caller must pass an object, because EnumerateObject throws InvalidOperationException on
    /// other kinds. TryParseRequest catches that exception.
    /// </summary>
    private static bool Empty(JsonElement value) =>
        !value.EnumerateObject().Any();

    /// <summary>
    /// Rejects repeated names, which JsonDocument keeps and enumerates twice, and any name not in
    /// allowed. It does not require any listed name to be present.
    /// </summary>
    internal static bool Only(JsonElement value, params string[] allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!seen.Add(property.Name)
                || !allowed.Contains(property.Name, StringComparer.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fails when the key is missing or the value is not a JSON string. For a string kind,
    /// GetString yields the text, so result is never null.
    /// </summary>
    internal static bool String(JsonElement value, string key, out string result)
    {
        result = string.Empty;
        if (!value.TryGetProperty(key, out var item)
            || item.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        result = item.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// TryGetInt64 fails on fractions or on numbers outside the Int64 range, so "1.5" and 1e30 both
    /// return false.
    /// </summary>
    internal static bool Integer(JsonElement value, string key, out long result)
    {
        result = 0;
        return value.TryGetProperty(key, out var item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt64(out result);
    }
}
/// <summary>
/// Today the only namespace allowed is remote-use.
/// </summary>
public static class HostControlSecretContract
{
    public const string Request = "secret.key";
    public const int KeyBytes = 32;
    private const string ServicePrefix = "supercode-secret/";
    private static readonly string[] Namespaces = ["remote-use"];

    public static bool Validate(JsonElement p) =>
        p.ValueKind == JsonValueKind.Object
        && HostControlProtocol.Only(p, "namespace")
        && HostControlProtocol.String(p, "namespace", out var value)
        && IsNamespace(value);

    /// <summary>
    /// The shape check runs first, so the allow-list is only searched for lowercase values of 1–32
    /// characters that start with a letter.
    /// </summary>
    public static bool IsNamespace(string? value) =>
        IsNamespaceShape(value) && Namespaces.Contains(value, StringComparer.Ordinal);

    private static bool IsNamespaceShape(string? value) => value is { Length: > 0 and <= 32 }
        && value[0] is >= 'a' and <= 'z'
        && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    /// <summary>
    /// The store service name is the prefix plus the namespace, for example
    /// supercode-secret/remote-use.
    /// </summary>
    public static string Service(string ns) => ServicePrefix + ns;

    // Public, stable, non-reversible identity of a secret.
    public static string KeyId(ReadOnlySpan<byte> key) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(key))[..16];
}
public sealed class HostControlSecretPayload(string key, string keyId)
{
    public string Key { get; } = key;
    public string KeyId { get; } = keyId;
    /// <summary>
    /// ToString is overridden so that logging or formatting the object never prints the key.
    /// </summary>
    public override string ToString() => "Host control secret payload (redacted)";
}
public sealed class HostControlSecretKeys
{
    /// <summary>
    /// The lock covers one instance. Other processes are handled through the store's Duplicate
    /// status.
    /// </summary>
    private IHostControlSecretStore store;
    private readonly Lock _gate = new();

    public HostControlSecretKeys(IHostControlSecretStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Argument checks come before the lock: a bad namespace gives BadRequest and a blank account
    /// gives AuthUnavailable. The read, add and re-read then run under the gate, so callers in this
    /// process never race to create two keys.
    /// </summary>
    public HostControlDataResult GetOrCreate(string ns, string accountKey)
    {
        if (!HostControlSecretContract.IsNamespace(ns))
        {
            return new HostControlDataResult(null, HostControlErrorCode.BadRequest);
        }
        if (string.IsNullOrWhiteSpace(accountKey))
        {
            return new HostControlDataResult(null, HostControlErrorCode.AuthUnavailable);
        }
        var service = HostControlSecretContract.Service(ns);

        using var scope = _gate.EnterScope();
        switch (store.TryRead(service, accountKey, out var existing))
        {
            case HostControlSecretStatus.Ok:
                return Payload(existing);
            case HostControlSecretStatus.NotFound:
                break;
            // On any status other than Ok or NotFound, whatever bytes were returned are zeroed
            // before reporting Unavailable.
            default:
                Clear(existing);
                return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
        }

        // A fresh 32-byte random key is only generated when the store has no entry.
        var candidate = System.Security.Cryptography.RandomNumberGenerator.GetBytes(
            HostControlSecretContract.KeyBytes);
        try
        {
            switch (store.TryAdd(service, accountKey, candidate))
            {
                case HostControlSecretStatus.Ok:
                    // Payload gets its own copy, which it zeroes after encoding, while the finally
                    // block zeroes candidate itself.
                    return Payload((byte[])candidate.Clone());
                case HostControlSecretStatus.Duplicate:
                    // Another current process won. Return only that committed
                    // value; the duplicate candidate is overwritten immediately.
                    return store.TryRead(service, accountKey, out var winner)
                        == HostControlSecretStatus.Ok
                        ? Payload(winner)
                        : Fail(winner);
                default:
                    return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(candidate);
        }
    }
    /// <summary>
    /// A null key or one of the wrong length gives Unavailable. A valid 32-byte key becomes a
    /// 44-character base64 string plus its KeyId, and the input array is always zeroed in the
    /// finally block.
    /// </summary>
    private static HostControlDataResult Payload(byte[] key)
    {
        try
        {
            return key is null || key.Length != HostControlSecretContract.KeyBytes
                ? new HostControlDataResult(null, HostControlErrorCode.Unavailable)
                // Convert once immediately.
                : new HostControlDataResult(new HostControlSecretPayload(
                    Convert.ToBase64String(key),
                    HostControlSecretContract.KeyId(key)));
        }
        finally
        {
            Clear(key);
        }
    }

    /// <summary>
    /// Handles a failed re-read after Duplicate by zeroing whatever was read and reporting
    /// Unavailable.
    /// </summary>
    private static HostControlDataResult Fail(byte[] key)
    {
        Clear(key);
        return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
    }

    /// <summary>
    /// Null is tolerated because failed store reads may leave the out array null.
    /// </summary>
    private static void Clear(byte[] key)
    {
        if (key is not null)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }
}
