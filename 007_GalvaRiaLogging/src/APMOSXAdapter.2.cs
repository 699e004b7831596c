/*
 * Adapts the logging layer's APM upload interface to the native macOS library's JSON-based C API.
 * A static constructor installs a resolver so that every P/Invoke names the library by base name
 * and is loaded from the performance directory. OS_StartHxPerformance and OS_ApmInit parse caller
 * JSON, build one init config and call hx_apm_init. The volatile _inited and _currentUserId fields
 * record whether that succeeded and for which user. The post methods wrap their arguments in small
 * JSON objects and drop them until init has succeeded; several module-start methods are no-ops
 * returning 0.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Serilog.Events;

namespace GalvaRia.Logging;

/// <summary>
/// macOS(libhxapm.dylib) adapter.
/// </summary>
[SupportedOSPlatform("osx")]
internal class APMOSXAdapter : IAPMUpload
{
    public const string _dylibPerfMonName = "libhxapm.dylib";

    // P/Invoke calls against `[DllImport("hxapm")]` use the base name `hxapm`;
    // a `DllImport` resolver installed via `NativeLibrary.SetDllImportResolver`
    // loads the library from its explicit file path.
    private const string NativeLib = "hxapm";

    public string AppName
    {
        get { return "futures_cross_platform_pc"; }
    }

    /// <summary>
    /// A static constructor runs once per type, which matters because SetDllImportResolver throws
    /// if a resolver is already registered for the assembly; it also guarantees the resolver is in
    /// place before the first hx_apm_* call.
    /// </summary>
    static APMOSXAdapter()
    {
        NativeLibrary.SetDllImportResolver(typeof(APMOSXAdapter).Assembly, ResolveNativeLibrary);
    }

    private volatile bool _inited = false;
    private volatile string _currentUserId = "";

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "hx_apm_init")]
    private static extern int hx_apm_init([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "hx_apm_flush")]
    private static extern int hx_apm_flush(int timeoutMs);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "hx_apm_shutdown")]
    private static extern void hx_apm_shutdown();

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "hx_apm_post_log")]
    private static extern int hx_apm_post_log([MarshalAs(UnmanagedType.LPUTF8Str)] string logJson);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "hx_apm_post_custom_metric")]
    private static extern int hx_apm_post_custom_metric([MarshalAs(UnmanagedType.LPUTF8Str)] string metricJson);

#pragma warning disable CS0618 // Type or member is obsolete
    public string GetPerformaceName()
    {
        return _dylibPerfMonName;
    }

    /// <summary>
    /// No native output buffer exists on this platform, so both out values are zeroed and
    /// OS_ReleaseData has nothing to free. A second call after a successful init returns 0 without
    /// re-initialising. Missing JSON keys become empty strings, while malformed JSON or a
    /// non-string value throws from JsonNode.Parse or GetValue.
    /// </summary>
    public int OS_StartHxPerformance(string startInfo, out nint pOutInfo, out int nOutInfoLen)
    {
        pOutInfo = 0;
        nOutInfoLen = 0;
        if (_inited) return 0;

        var startNode = JsonNode.Parse(startInfo);
        string appVersion = startNode?["productVersion"]?.GetValue<string>() ?? "";
        string userId = startNode?["userId"]?.GetValue<string>() ?? "";
        string userName = startNode?["userName"]?.GetValue<string>() ?? "";
        string userAccount = startNode?["userAccount"]?.GetValue<string>() ?? "";

        int nRet = hx_apm_init(BuildInitConfig(appVersion, userId, userName, userAccount));
        // A native result of 0 means success; any other value is returned unchanged to the caller
        // and leaves the adapter uninitialised, so posts stay dropped.
        _inited = nRet == 0;
        if (_inited) _currentUserId = userId;
        return nRet;
    }

    /// <summary>
    /// The log level is read from the current logger model at call time, so a re-init through
    /// OS_ApmInit picks up any level change made since start.
    /// </summary>
    private string BuildInitConfig(string appVersion, string userId, string userName, string userAccount)
    {
        var init = new JsonObject
        {
            ["debug_dump_payload"] = true,
            ["app_id"] = AppName,
            ["app_version"] = appVersion,
            ["log_level"] = MapApmLogLevel(LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel),
            ["user_id"] = userId,
            ["user_info"] = new JsonObject
            {
                ["user_name"] = userName,
                ["user_account"] = userAccount,
            },
            ["modules"] = new JsonObject
            {
                ["log_upload"] = true,
                ["custom_metric"] = true,
                ["event"] = true,
                ["hung"] = false,
                ["base_metric"] = true,
            },
        };
        return init.ToJsonString();
    }

    public void OS_StopHxPerformance(string appId)
    {
        if (!_inited) return;
        // Pending data gets up to 2000 ms to flush before shutdown; _inited is cleared afterwards
        // so later posts are dropped and a new start can init again.
        hx_apm_flush(2000);
        hx_apm_shutdown();
        _inited = false;
    }
    public void OS_ReleaseData(nint pData) { }

    public int OS_StartBaseMetricMonitorModule(string baseMetricInfo) { return 0; }

    /// <summary>
    /// Re-initialises the native library only when the JSON carries a non-empty userId different
    /// from the current one, so repeated calls for the same user cost only a parse. On success it
    /// also marks the adapter initialised, even if OS_StartHxPerformance never ran.
    /// </summary>
    public void OS_ApmInit(string userInfoJson)
    {
        var userInfoNode = JsonNode.Parse(userInfoJson);
        string userId = userInfoNode?["userId"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(userId) || userId == _currentUserId) return;
        string appVersion = userInfoNode?["productVersion"]?.GetValue<string>() ?? "";
        string userName = userInfoNode?["userName"]?.GetValue<string>() ?? "";
        string userAccount = userInfoNode?["userAccount"]?.GetValue<string>() ?? "";
        int nRet = hx_apm_init(BuildInitConfig(appVersion, userId, userName, userAccount));
        if (nRet == 0)
        {
            _inited = true;
            _currentUserId = userId;
        }
        else
        {
            LogHelper.Quote.LogError($"APM hx_apm_init update user context failed, ret={nRet}");
        }
    }
    public int OS_StartLogUploadModule(string strLogUploadInfo) { return 0; }

    public void OS_ApmPostLog(string appID, string module, string logType, string business, string subname, string errCode, string data, string extData)
    {
        if(!_inited) return;
        var node = new JsonObject
        {
            ["module"] = module,
            ["log_type"] = logType,
            ["business"] = business,
            ["sub_name"] = subname,
            ["err_code"] = errCode,
            ["data"] = data,
            ["ext"] = extData,
        };
        // Every field is sent as a JSON string value; appID is not part of the payload because the
        // app id was fixed in the init config.
        hx_apm_post_log(node.ToJsonString());
    }

    public int OS_StartHungMonitorModule(string strHungInfo) { return 0; }

    public int OS_StartCustomMetricModule(string strHungInfo) { return 0; }

    public void OS_ApmPostCustomMetric(string appID, string module, string metricName, string data)
    {
        if (!_inited) return;
        var node = new JsonObject
        {
            ["module"] = module,
            ["metric"] = metricName,
            ["data"] = data,
        };
        hx_apm_post_custom_metric(node.ToJsonString());
    }

    public int OS_GetCurrentThreadId()
    {
        return Environment.CurrentManagedThreadId;
    }

    public int OS_StartEventCollector(string strEventInfo) { return 0; }
#pragma warning restore CS0618

    /// <summary>Maps Serilog's `LoggingLevel.MinimumLevel` (LogEventLevel) to the ApmLogLevel string in `libhxapm.dylib`.</summary>
    private static string MapApmLogLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "debug",
        LogEventLevel.Debug => "debug",
        LogEventLevel.Information => "info",
        LogEventLevel.Warning => "warn",
        LogEventLevel.Error => "error",
        LogEventLevel.Fatal => "fatal",
        _ => "info",
    };

    /// <summary>
    /// Returning IntPtr.Zero for any other library name, or when the load fails, tells the runtime
    /// to use its normal probing for that import.
    /// </summary>
    static private IntPtr ResolveNativeLibrary(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName != NativeLib) return IntPtr.Zero;

        string path = Path.Combine(LoggingPaths.GetHxPerformanceDir(), _dylibPerfMonName);
        if (NativeLibrary.TryLoad(path, out var h ))
            return  h;

        return IntPtr.Zero; // Fall back to the default probing.
    }
}
