/*
 * Data shapes for a GMS push connection. A constructor-validated environment snapshot holds the
 * host, port and app id. A constants class supplies protocol defaults, and the subscription
 * objects pick their platform-dependent values from it when they are created. JSON-mapped classes
 * cover the auth, login-subscription, device-update and receipt payloads. A plain envelope class
 * holds a received push's raw header and body next to its fields. The receipt classes repeat
 * several envelope fields (Id, Key, PushType, ClientUploadCustomize) in snake_case form.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Model.Gms;

/// <summary>
/// Event arguments for a channel state change. A null message becomes an empty string, so handlers
/// can read Message without a null check.
/// </summary>
public sealed class GmsChannelStateChangedEventArgs(GmsChannelState state, string message) : EventArgs
{
    public GmsChannelState State { get; } = state;

    public string Message { get; } = message ?? string.Empty;
}

public sealed class GmsEnvironmentSnapshot
{
    /// <summary>
    /// Validates before assigning, so an instance exists only with a named enum value, a non-blank
    /// host and app id, and a port from 1 to 65535 inclusive.
    /// </summary>
    public GmsEnvironmentSnapshot(GmsEnvironment environment, string host, int port, string appId)
    {
        // IsDefined rejects integers cast to GmsEnvironment that match no named member; the range
        // checks on other arguments alone would not catch them.
        if (!Enum.IsDefined(environment))
        {
            throw new ArgumentOutOfRangeException(nameof(environment), environment, "不支持的 GMS 环境。");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);

        Environment = environment;
        Host = host;
        Port = port;
        AppId = appId;
    }

    public GmsEnvironment Environment { get; }

    public string Host { get; }

    public int Port { get; }

    public string AppId { get; }

    /// <summary>
    /// Plain host:port join with no brackets or scheme; Host "gms-push.example" and Port 9000 give
    /// "gms-push.example:9000".
    /// </summary>
    public string Endpoint => $"{Host}:{Port}";
}

/// <summary>
/// Constants that seed the default values of the payload models below.
/// </summary>
public static class GmsProtocolDefaults
{
    public const string DefaultServerName = "drawline_client_sync";
    public const string DefaultServerHost = "gms-push.example";
    public const int DefaultServerPort = 9000;
    public const string TestServerHost = "10.217.0.107";
    public const int TestServerPort = 80;
    public const string DefaultTraceIdPrefix = "demo_drawline";
    public const string WindowsAppId = "43";
    public const string MacOSAppId = "271";
    public const string AppType = "free";
    public const string WindowsChannel = "pc";
    public const string MacOSChannel = "mac";
    public const string ApplePushChannel = "mac";
    public const string MacOsAppId = "271";
    public const string DefaultProgramId = "7016";
    public const string DefaultSourceId = "800";
    public const string DefaultCharSet = "GB2312";
    /// <summary>
    /// The receipt constants match the types of the GmsReceiptModel fields: a string for LogType
    /// and ints for ReceiptType and PushType.
    /// </summary>
    public const string ReceiptLogType = "PR";
    public const int ReceiptType = 4;
    public const int ReceiptPushType = 1;

    /// <summary>
    /// Computed on every read rather than stored: macOS yields MacOSAppId and any other OS yields
    /// WindowsAppId.
    /// </summary>
    public static string AppId => OperatingSystem.IsMacOS() ? MacOSAppId : WindowsAppId;

    /// <summary>
    /// Same OS test as AppId: macOS gets ApplePushChannel, any other OS gets WindowsChannel.
    /// </summary>
    public static string Channel => OperatingSystem.IsMacOS() ? ApplePushChannel : WindowsChannel;
}

public sealed class GmsConfigModel
{
    /// <summary>
    /// The string enum converter reads and writes the environment by member name instead of by
    /// number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<GmsEnvironment>))]
    public GmsEnvironment Environment { get; set; }

    /// <summary>
    /// Both lists start empty, so a config whose JSON omits these keys leaves empty lists rather
    /// than null.
    /// </summary>
    public List<string> ServerNames { get; set; } = [];

    public List<GmsConfigSite> ServerSites { get; set; } = [];
}

public sealed class GmsConfigSite
{
    public string IPAddress { get; set; } = string.Empty;

    public int Port { get; set; }
}

public sealed class GmsServerInfo
{
    /// <summary>
    /// Get-only, so callers fill these lists in place instead of replacing them.
    /// </summary>
    public List<GmsServerName> ServerList { get; } = [];

    public List<GmsSite> Sites { get; } = [];
}

public sealed class GmsServerName
{
    public string Name { get; set; } = string.Empty;
}

public sealed class GmsSite
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; }
}

/// <summary>
/// Auth payload with snake_case keys; the three nested objects are created eagerly, so a new
/// instance always serializes all of them.
/// </summary>
public sealed class GmsAuthInfoModel
{
    [JsonPropertyName("login_info")]
    public GmsLoginInfo LoginInfo { get; set; } = new();

    [JsonPropertyName("device_info")]
    public GmsDeviceInfo DeviceInfo { get; set; } = new();

    [JsonPropertyName("client_info")]
    public GmsClientInfo ClientInfo { get; set; } = new();

    [JsonPropertyName("extended_info")]
    public string ExtendedInfo { get; set; } = string.Empty;
}

public sealed class GmsLoginInfo
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = string.Empty;

    [JsonPropertyName("passport")]
    public string Passport { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

public sealed class GmsDeviceInfo
{
    [JsonPropertyName("sys_name")]
    public string SystemName { get; set; } = string.Empty;

    [JsonPropertyName("sys_version")]
    public string SystemVersion { get; set; } = string.Empty;

    /// <summary>
    /// A separate property mapped to the key "sys_verison", so the JSON carries both that key and
    /// "sys_version", each from its own property.
    /// </summary>
    [JsonPropertyName("sys_verison")]
    public string LegacySystemVersion { get; set; } = string.Empty;

    [JsonPropertyName("imei")]
    public string Imei { get; set; } = string.Empty;

    [JsonPropertyName("imsi")]
    public string Imsi { get; set; } = string.Empty;

    [JsonPropertyName("mac_address")]
    public string MacAddress { get; set; } = string.Empty;

    [JsonPropertyName("phone_model")]
    public string PhoneModel { get; set; } = string.Empty;
}

public sealed class GmsClientInfo
{
    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;

    /// <summary>
    /// ProgramId and SourceId start with the protocol constants; the other client fields start
    /// empty.
    /// </summary>
    [JsonPropertyName("program_id")]
    public string ProgramId { get; set; } = GmsProtocolDefaults.DefaultProgramId;

    [JsonPropertyName("source_id")]
    public string SourceId { get; set; } = GmsProtocolDefaults.DefaultSourceId;

    [JsonPropertyName("udid")]
    public string Udid { get; set; } = string.Empty;

    [JsonPropertyName("function_bit")]
    public string FunctionBit { get; set; } = string.Empty;
}

public sealed class GmsLaunchDataModel
{
    /// <summary>
    /// A new model starts with exactly one default entry, so serializing it unchanged yields a
    /// single thspush/login item.
    /// </summary>
    [JsonPropertyName("data")]
    public List<GmsLaunchData> Data { get; set; } = [new GmsLaunchData()];
}

public sealed class GmsLaunchData
{
    [JsonPropertyName("group")]
    public string Group { get; set; } = "thspush";

    [JsonPropertyName("method")]
    public string Method { get; set; } = "login";

    [JsonPropertyName("obj")]
    public GmsLoginSubscriptionObject Object { get; set; } = new();
}

public sealed class GmsLoginSubscriptionObject
{
    /// <summary>
    /// AppId and Channel are read from GmsProtocolDefaults when the object is constructed, so they
    /// match the OS the process runs on.
    /// </summary>
    [JsonPropertyName("app_id")]
    public string AppId { get; set; } = GmsProtocolDefaults.AppId;

    [JsonPropertyName("app_type")]
    public string AppType { get; set; } = GmsProtocolDefaults.AppType;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = GmsProtocolDefaults.Channel;
}

public sealed class GmsDeviceUpdateDataModel
{
    /// <summary>
    /// Unlike the launch model, this list starts empty and serializes as [] until entries are
    /// added.
    /// </summary>
    [JsonPropertyName("data")]
    public List<GmsDeviceUpdateData> Data { get; set; } = [];
}

public sealed class GmsDeviceUpdateData
{
    [JsonPropertyName("group")]
    public string Group { get; set; } = "device_info";

    [JsonPropertyName("method")]
    public string Method { get; set; } = "add";

    [JsonPropertyName("obj")]
    public GmsDeviceSubscriptionObject Object { get; set; } = new();
}

public sealed class GmsDeviceSubscriptionObject
{
    [JsonPropertyName("app_id")]
    public string AppId { get; set; } = GmsProtocolDefaults.AppId;

    [JsonPropertyName("app_type")]
    public string AppType { get; set; } = GmsProtocolDefaults.AppType;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = GmsProtocolDefaults.Channel;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Mapped to the key "system_verison".
    /// </summary>
    [JsonPropertyName("system_verison")]
    public string SystemVersion { get; set; } = string.Empty;

    [JsonPropertyName("ui")]
    public string UI { get; set; } = string.Empty;

    [JsonPropertyName("ext_ui")]
    public string ExtUI { get; set; } = string.Empty;

    [JsonPropertyName("device_token")]
    public string DeviceToken { get; set; } = string.Empty;

    /// <summary>
    /// The two switches are strings defaulting to "1", not booleans, so they serialize as quoted
    /// values.
    /// </summary>
    [JsonPropertyName("system_switch")]
    public string SystemSwitch { get; set; } = "1";

    [JsonPropertyName("in_device_switch")]
    public string InDeviceSwitch { get; set; } = "1";

    [JsonPropertyName("ext_device_id")]
    public string ExtDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("device_env")]
    public string DeviceEnv { get; set; } = string.Empty;
}

/// <summary>
/// No JSON attributes here; it holds a received push's raw header and body text alongside the
/// individual fields.
/// </summary>
public sealed class GmsPushEnvelope
{
    public string RawHeader { get; set; } = string.Empty;

    public string RawBody { get; set; } = string.Empty;

    public long EndTime { get; set; }

    public int Priority { get; set; }

    public int PushType { get; set; }

    public int LogType { get; set; }

    public string Id { get; set; } = string.Empty;

    public string AppId { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty so it is never null on a new envelope.
    /// </summary>
    public Dictionary<string, string> ClientUploadCustomize { get; set; } = new();
}

/// <summary>
/// Receipt payload in snake_case; ReceiptList starts empty and serializes as [] if nothing is
/// added.
/// </summary>
public sealed class GmsMsgReplayModel
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("app_id")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("app_type")]
    public string AppType { get; set; } = string.Empty;

    [JsonPropertyName("receipt_list")]
    public List<GmsReceiptModel> ReceiptList { get; set; } = [];
}

public sealed class GmsReceiptModel
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("receipt_type")]
    public int ReceiptType { get; set; }

    /// <summary>
    /// A string here while GmsPushEnvelope.LogType is an int; ReceiptLogType supplies a string
    /// value for it.
    /// </summary>
    [JsonPropertyName("log_type")]
    public string LogType { get; set; } = string.Empty;

    [JsonPropertyName("push_type")]
    public int PushType { get; set; }

    [JsonPropertyName("client_upload_customize")]
    public Dictionary<string, string> ClientUploadCustomize { get; set; } = new();
}
