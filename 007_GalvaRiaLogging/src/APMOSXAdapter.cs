/*
 * Implements IAPMUpload on macOS by sending all work through one native library loaded from the
 * HxPerformance directory. A static constructor installs a DllImport resolver that maps the
 * logical name "hxapm" to that dylib path. OS_StartHxPerformance parses the start JSON, builds an
 * init config that switches the wanted modules on, and calls hx_apm_init once. After a successful
 * init, OS_ApmPostLog and OS_ApmPostCustomMetric wrap their arguments as JSON and post them, and
 * OS_ApmInit re-runs init when the user id changes. The per-module start methods just return 0,
 * and OS_StopHxPerformance flushes and then shuts down.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog.Events;

namespace GalvaRia.Logging
{
    /// <summary>
    /// macOS 平台 APM 适配器。
    ///   - 基础指标：委托 hxapm dylib（libhxapm.dylib）原生 SDK 完成采集 + 上报
    ///   - 事件/日志/自定义指标：同样由 hxapm dylib 通过 hx_apm_* 统一接管
    /// </summary>
    [SupportedOSPlatform("osx")]
    internal class APMOSXAdapter : IAPMUpload
    {
        // dylib 基础名；文件实际路径为 {bin}/HxPerformance/libhxapm.dylib
        public const string _dylibPerfMonName = "libhxapm.dylib";

        // .NET 进程内的逻辑库名，由 ResolveNativeLibrary 映射到 dylib 实际路径
        private const string NativeLib = "hxapm";

        /// <summary>
        /// Gates every post and every stop. It is set only when hx_apm_init returns 0 and is
        /// cleared by OS_StopHxPerformance. It is volatile because start, user updates and posts
        /// can run on different threads.
        /// </summary>
        private volatile bool _inited;
        /// <summary>
        /// User id from the last successful init. OS_ApmInit compares against it to skip re-inits
        /// for the same user.
        /// </summary>
        private volatile string _currentUserId = "";

        /// <summary>
        /// Runs before the first use of any static member, so the resolver is registered before any
        /// hx_apm_* P/Invoke is bound.
        /// </summary>
        static APMOSXAdapter()
        {
            NativeLibrary.SetDllImportResolver(typeof(APMOSXAdapter).Assembly, ResolveNativeLibrary);
        }

        /// <summary>
        /// Handles only the logical name "hxapm". Returning IntPtr.Zero, for other names or a
        /// failed load, lets the runtime fall back to its default probing.
        /// </summary>
        private static nint ResolveNativeLibrary(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == NativeLib)
            {
                var dylibPath = Path.Combine(LoggingPaths.GetHxPerformanceDir(), _dylibPerfMonName);
                if (NativeLibrary.TryLoad(dylibPath, out var handle))
                    return handle;
            }

            return IntPtr.Zero;
        }

        #region dylib P/Invoke
        [DllImport(NativeLib, EntryPoint = "hx_apm_init", CallingConvention = CallingConvention.Cdecl)]
        private static extern int hx_apm_init([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson);

        [DllImport(NativeLib, EntryPoint = "hx_apm_flush", CallingConvention = CallingConvention.Cdecl)]
        private static extern int hx_apm_flush(int timeoutMs);

        [DllImport(NativeLib, EntryPoint = "hx_apm_shutdown", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hx_apm_shutdown();

        [DllImport(NativeLib, EntryPoint = "hx_apm_post_log", CallingConvention = CallingConvention.Cdecl)]
        private static extern int hx_apm_post_log([MarshalAs(UnmanagedType.LPUTF8Str)] string logJson);

        [DllImport(NativeLib, EntryPoint = "hx_apm_post_custom_metric", CallingConvention = CallingConvention.Cdecl)]
        private static extern int hx_apm_post_custom_metric([MarshalAs(UnmanagedType.LPUTF8Str)] string metricJson);
        #endregion

        /// <summary>
        /// Sent as app_id in the init config.
        /// </summary>
        public string AppName => "YOUR_APM_APP_ID";

        public string GetPerformaceName() => _dylibPerfMonName;

        #region Performance metric collection

        /// <summary>
        /// Returns 0 without re-initialising when already inited; otherwise returns the hx_apm_init
        /// code. The out buffer is always left empty (0, 0).
        /// </summary>
        public int OS_StartHxPerformance(string startInfo, out nint pOutInfo, out int nOutInfoLen)
        {
            pOutInfo = 0;
            nOutInfoLen = 0;

            if (_inited)
                return 0;

            // 解析上游 JSON，把 productVersion / userId 喂给 libhxapm.dylib
            var root = JsonNode.Parse(startInfo);
            // Missing keys become empty strings. Malformed JSON makes JsonNode.Parse throw, and a
            // non-string value makes GetValue<string> throw; both exceptions reach the caller.
            var appVersion = root?["productVersion"]?.GetValue<string>() ?? "";
            var userId = root?["userId"]?.GetValue<string>() ?? "";
            var userName = root?["userName"]?.GetValue<string>() ?? "";
            var userAccount = root?["userAccount"]?.GetValue<string>() ?? "";

            var configJson = BuildInitConfig(appVersion, userId, userName, userAccount);

            var ret = hx_apm_init(configJson);
            // Only ret == 0 counts as success. On failure _inited stays false, so a later call
            // retries the init.
            _inited = (ret == 0);
            if (_inited)
                _currentUserId = userId;

            return ret;
        }

        /// <summary>
        /// Builds the hx_apm_init JSON. log_level follows the current Serilog minimum level through
        /// MapApmLogLevel. The modules block turns log upload, custom metric, event and base metric
        /// on and hung detection off; the OS_Start*Module methods return 0 on the strength of these
        /// flags.
        /// </summary>
        private string BuildInitConfig(string appVersion, string userId, string userName, string userAccount)
        {
            var cfg = new JsonObject
            {
                ["debug_dump_payload"] = false,
                ["app_id"] = AppName,
                ["app_version"] = appVersion,
                ["log_level"] = MapApmLogLevel(LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel),
                ["user_id"] = userId,
                ["user_info"] = new JsonObject
                {
                    ["user_name"] = userName,
                    ["user_account"] = userAccount
                },
                ["modules"] = new JsonObject
                {
                    ["log_upload"] = true,
                    ["custom_metric"] = true,
                    ["event"] = true,
                    ["hung"] = false,
                    ["base_metric"] = true
                }
            };

            return cfg.ToJsonString();
        }

        /// <summary>
        /// appId is not used. The 2000 ms flush gives queued data a chance to go out before
        /// shutdown, and its result is ignored.
        /// </summary>
        public void OS_StopHxPerformance(string appId)
        {
            if (!_inited)
                return;

            hx_apm_flush(2000);
            hx_apm_shutdown();
            _inited = false;
        }

        public void OS_ReleaseData(nint pData)
        {
            // dylib 内部自行管理内存，这里无需释放
        }

        #endregion

        public int OS_StartBaseMetricMonitorModule(string baseMetricInfo)
        {
            // base metric 模块随 init config 的 modules.base_metric=true 生效
            return 0;
        }

        /// <summary>
        /// 运行时用户信息更新。
        /// 若 userId 发生变更，用新的用户信息重新调用 init SDK。
        /// </summary>
        public void OS_ApmInit(string userInfoJson)
        {
            // Returns early when the new id is empty or equals the current one, so repeated pushes
            // for the same user do not re-init. A changed id calls hx_apm_init again with a fresh
            // config, and success marks the adapter inited even if OS_StartHxPerformance never
            // succeeded.
            var root = JsonNode.Parse(userInfoJson);
            var userId = root?["userId"]?.GetValue<string>() ?? "";

            if (string.IsNullOrEmpty(userId) || userId == _currentUserId)
                return;

            var appVersion = root?["productVersion"]?.GetValue<string>() ?? "";
            var userName = root?["userName"]?.GetValue<string>() ?? "";
            var userAccount = root?["userAccount"]?.GetValue<string>() ?? "";

            var ret = hx_apm_init(BuildInitConfig(appVersion, userId, userName, userAccount));
            if (ret == 0)
            {
                _inited = true;
                _currentUserId = userId;
            }
            else
            {
                // _currentUserId keeps the old id, so the next push that carries the new id tries
                // again.
                LogHelper.Quote.LogError($"APM hx_apm_init update user context failed, ret={ret}");
            }
        }

        #region Log & Event

        public int OS_StartLogUploadModule(string strLogUploadInfo)
        {
            // 日志上传模块随 init config 中的 modules.log_upload=true 一次性生效
            return 0;
        }

        // APM上报日志：统一走 hx_apm_post_log
        public void OS_ApmPostLog(
            string appID,
            string module,
            string logType,
            string business,
            string subname,
            string errCode,
            string data,
            string extData)
        {
            // Posts made before a successful init are dropped without notice, and the return code
            // of hx_apm_post_log is ignored.
            if (!_inited)
                return;

            // appID is not put in the payload; the app id travels only in the init config.
            var payload = new JsonObject
            {
                ["module"] = module,
                ["log_type"] = logType,
                ["business"] = business,
                ["sub_name"] = subname,
                ["err_code"] = errCode,
                ["data"] = data,
                ["ext"] = extData
            };

            hx_apm_post_log(payload.ToJsonString());
        }

        #endregion

        #region Hung detection

        public int OS_StartHungMonitorModule(string strHungInfo)
        {
            // hung 模块在 init config 中关闭（modules.hung=false），直接 no-op
            return 0;
        }

        #endregion

        #region Custom metric / Event collector

        public int OS_StartCustomMetricModule(string strHungInfo)
        {
            // custom_metric 模块随 init config 的 modules.custom_metric=true 自动生效
            return 0;
        }

        // APM上报自定义指标：统一走 hx_apm_post_custom_metric
        public void OS_ApmPostCustomMetric(
            string appID,
            string module,
            string metricName,
            string data)
        {
            // Dropped before init, like log posts; appID is not included and the return code is
            // ignored.
            if (!_inited)
                return;

            var payload = new JsonObject
            {
                ["module"] = module,
                ["metric"] = metricName,
                ["data"] = data,
            };

            hx_apm_post_custom_metric(payload.ToJsonString());
        }

        #endregion

        // 获取当前线程ID（跨平台）
        public int OS_GetCurrentThreadId() => Environment.CurrentManagedThreadId;

        // 启动APM事件收集模块
        public int OS_StartEventCollector(string strEventInfo)
        {
            // 事件收集模块已由 init config 的 modules.event=true 统一启用
            return 0;
        }

        #region Helpers

        /// <summary>
        /// Verbose and Debug both map to "debug", and any value not listed falls back to "info".
        /// </summary>
        private static string MapApmLogLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Verbose     => "debug",
            LogEventLevel.Debug       => "debug",
            LogEventLevel.Information => "info",
            LogEventLevel.Warning     => "warn",
            LogEventLevel.Error       => "error",
            LogEventLevel.Fatal       => "fatal",
            _ => "info"
        };

        #endregion
    }
}
