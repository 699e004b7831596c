/*
 * Fronts a platform APM adapter: it creates the adapter on first use, starts its monitoring
 * modules, registers the user and posts logs and metrics through it. Every public entry point
 * first checks IsApmEnabled, which needs the adapter and its library file in the performance
 * directory. InitMonitor must run first, because StartHxPerformance sets _isStarted, which APMInit
 * needs before it dispatches; ApmStop resets both flags. AddApmLog passes every log through a
 * one-minute throttle shared by all threads and reports what it dropped once the next window
 * opens.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Logging
{
    /// <summary>
    /// 性能监控类
    /// </summary>
    public static class APMImport
    {
        /// <summary>
        /// Set only by StartHxPerformance, and true only when the adapter returns 0. While it is
        /// true, InitMonitor returns early and APMInit may dispatch.
        /// </summary>
        static bool _isStarted = false;
        /// <summary>
        /// True once APMInit has dispatched with a non-empty user id; after that, dispatches
        /// without an id are blocked.
        /// </summary>
        private static bool _isInited = false;
        static nint _hideWinHandle = 0;
        /// <summary>
        /// Captured in InitMonitor on the calling thread, before the startup work moves to the
        /// thread pool, and passed to the base metric module.
        /// </summary>
        static int _mainThreadID = 0;
        private static string _userId = "";
        private static string _userName = "";
        private static string _userAccount = "";
        static IAPMUpload apmAdapter;

        /// <summary>
        /// Per window, a single key sends at most 60 logs and all keys together send at most 600.
        /// </summary>
        private const int ApmThrottlePerKeyPerWindow = 60;
        private const int ApmThrottleGlobalPerWindow = 600;
        private const long ApmThrottleWindowMs = 60000L;
        /// <summary>
        /// A value of 0 means no window has opened yet; otherwise this is an
        /// Environment.TickCount64 reading in milliseconds.
        /// </summary>
        private static long _apmThrottleWindowStart;
        private static int _apmThrottleGlobalCount;
        private static readonly object _apmThrottleLock = new object();
        /// <summary>
        /// Per-key counts for the current window; both dictionaries are read and written only under
        /// _apmThrottleLock.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> _apmThrottleEmitted = new System.Collections.Generic.Dictionary<string, int>();
        private static readonly System.Collections.Generic.Dictionary<string, int> _apmThrottleDropped = new System.Collections.Generic.Dictionary<string, int>();

        #region 启动时初始化
        /// <summary>
        /// APM初始化监控
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> InitMonitor()
        {
            MakeApmAdapter();
            if (!IsApmEnabled())
            {
                return false;
            }
            // A second call after a successful start returns true without restarting any module;
            // after ApmStop, the next call starts everything again.
            if (_isStarted)
            {
                return true;
            }
            try
            {
                // The thread id is read here rather than inside Task.Run, where the current thread
                // would be a pool thread.
                _mainThreadID = apmAdapter.OS_GetCurrentThreadId();
                CreateHungHookWindow();
                // The modules after StartHxPerformance start even when it fails, and the returned
                // result reflects only that first step.
                var result = await Task.Run(() =>
                {
                    var startHxResult = StartHxPerformance();
                    StartBaseMetricMonitor();
                    // With _isStarted now set and _isInited false, this dispatches an init with an
                    // empty user. It also replaces any user fields stored by an earlier APMInit
                    // call with empty strings.
                    APMInit("", "", "");
                    StartLogUpload();
                    StartCustomMetric();
                    StartEventCollector();
                    return startHxResult;
                });
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"{ex}");
                return false;
            }
        }

        /// <summary>
        /// APM初始化
        /// </summary>
        public static void APMInit(string userID, string userName, string userAccount)
        {
            MakeApmAdapter();
            // The fields are stored before the dispatch check, so the values are kept even when
            // nothing is sent.
            _userId = userID ?? "";
            _userName = userName ?? "";
            _userAccount = userAccount ?? "";
            var apmEnabled = IsApmEnabled();
            var validLogin = !string.IsNullOrEmpty(_userId);
            // Dispatch rule traced step by step. Before start, nothing is sent. After start, a
            // call with "" is sent while not yet inited. A call with "u1" is sent and sets
            // _isInited. A later "" is skipped, and a later "u2" is sent again.
            var shouldDispatch = apmEnabled && _isStarted && (!_isInited || validLogin);
            // Diagnostic: exposes the silent-skip path.
            LogHelper.Quote.LogInfo($"APMImport.APMInit called: userId={(validLogin ? _userId : "(empty)")}, started={_isStarted}, inited={_isInited}, enabled={apmEnabled}, dispatch={shouldDispatch}");
            if (!shouldDispatch)
            {
                return;
            }
            var initParam = new JsonObject
            {
                { "appID", apmAdapter.AppName },
                { "userId", _userId },
                { "userName", _userName },
                { "productVersion", ApplicationHelper.GetExeVersion() },
                { "userAccount",_userAccount }
            }.ToJsonString();
            apmAdapter.OS_ApmInit(initParam);
            // An empty id never marks the adapter as inited, so a later real login still
            // dispatches.
            if (validLogin)
            {
                _isInited = true;
            }
        }
        #endregion

        #region 埋点部分
        internal static void AddApmLog(string module, string logType, string business, string subname, string errCode, string data, string extData = "")
        {
            if (!IsApmEnabled())
            {
                return;
            }
            // The key joins five fields, so pc-http|apm_http_error_request|Quote||404 and the same
            // key ending in 500 are counted separately.
            var apmKey = string.Join('|', module, logType, business, subname, errCode);
            var allowed = AllowApmLog(apmKey, out var rolledOverDrops);
            // The previous window's summary is emitted even when the current log is itself
            // dropped.
            if (rolledOverDrops != null)
            {
                EmitApmThrottleSummary(rolledOverDrops);
            }
            if (!allowed)
            {
                return;
            }
            // Null values become empty strings before the adapter call.
            data = string.IsNullOrEmpty(data) ? "" : data;
            extData = string.IsNullOrEmpty(extData) ? "" : extData;
            apmAdapter.OS_ApmPostLog(apmAdapter.AppName, module, logType, business, subname, errCode, data, extData);
        }

        /// <summary>
        /// APM 日志上报限频。每个窗口（1 分钟）内同一 key 最多放行 ApmThrottlePerKeyPerWindow 条，全局
        /// 最多 ApmThrottleGlobalPerWindow 条；被抑制的条数在下一个窗口起点通过一条汇总日志上报。</summary>
        private static bool AllowApmLog(string key, out System.Collections.Generic.Dictionary<string, int>? rolledOverDrops)
        {
            rolledOverDrops = null;
            lock (_apmThrottleLock)
            {
                var now = Environment.TickCount64;
                // Opens a new window on the very first call, or on the first call 60000 ms or more
                // after the window start. A quiet period longer than that opens only one new
                // window, not several.
                if (_apmThrottleWindowStart == 0 || now - _apmThrottleWindowStart >= ApmThrottleWindowMs)
                {
                    // 跨窗口：把上一窗口的抑制统计交给调用方汇总上报，然后重置窗口。
                    if (_apmThrottleDropped.Count > 0)
                    {
                        // The counts are copied because the Clear below would empty the shared
                        // dictionary before the caller could read it.
                        rolledOverDrops = new System.Collections.Generic.Dictionary<string, int>(_apmThrottleDropped);
                    }
                    _apmThrottleWindowStart = now;
                    _apmThrottleGlobalCount = 0;
                    _apmThrottleEmitted.Clear();
                    _apmThrottleDropped.Clear();
                }

                bool allowed;
                // The global cap is checked first. Once 600 logs have passed, every key is refused
                // for the rest of the window and per-key counts stop growing; for example, the
                // 61st log with one key is refused and recorded as one drop.
                if (_apmThrottleGlobalCount >= ApmThrottleGlobalPerWindow)
                {
                    allowed = false;
                }
                else
                {
                    _apmThrottleEmitted.TryGetValue(key, out var emittedForKey);
                    if (emittedForKey >= ApmThrottlePerKeyPerWindow)
                    {
                        allowed = false;
                    }
                    else
                    {
                        _apmThrottleEmitted[key] = emittedForKey + 1;
                        _apmThrottleGlobalCount++;
                        allowed = true;
                    }
                }
                if (!allowed)
                {
                    // Refusals are counted per key for the next summary, and these counts have no
                    // cap.
                    _apmThrottleDropped.TryGetValue(key, out var droppedForKey);
                    _apmThrottleDropped[key] = droppedForKey + 1;
                }
                return allowed;
            }
        }

        /// <summary>
        /// Runs outside the lock on a private copy, so sorting and posting do not block other
        /// loggers.
        /// </summary>
        private static void EmitApmThrottleSummary(System.Collections.Generic.Dictionary<string, int> drops)
        {
            int total = 0;
            foreach (var count in drops.Values)
            {
                total += count;
            }
            // Returns early when every count is zero.
            if (total <= 0)
            {
                return;
            }
            var sorted = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(drops);
            // Sorts by count, largest first. For example, drops {A=10, B=3, C=7} give a total of
            // 20 and TopKeys A=10; C=7; B=3, and at most five keys are listed.
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var top = new System.Text.StringBuilder();
            var topCount = sorted.Count < 5 ? sorted.Count : 5;
            for (int i = 0; i < topCount; i++)
            {
                if (i > 0) top.Append("; ");
                top.Append(sorted[i].Key).Append('=').Append(sorted[i].Value);
            }
            var summary = $"APM 上报限频：上一窗口共抑制 {total} 条，TopKeys: {top}";
            LogHelper.Quote.LogWarn(summary);
            try
            {
                var json = new JsonObject
                {
                    { "suppressedTotal", total },
                    { "topKeys", top.ToString() },
                }.ToJsonString();
                // Posted straight to the adapter rather than through AddApmLog, so the summary is
                // neither throttled nor counted and cannot trigger another summary.
                apmAdapter.OS_ApmPostLog(apmAdapter.AppName, "pc-bussiness", "apm_throttle", "Throttle", "Suppressed", "0", json, "");
            }
            catch
            {
                // 监控面本身不能因此抛错；本地 log 已经写了。
            }
        }
        #endregion
        internal static void AddApmCustomMetric(string moduleName, string metricName, string data)
        {
            if (!IsApmEnabled())
            {
                return;
            }
            // Custom metrics do not go through the throttle.
            apmAdapter.OS_ApmPostCustomMetric(apmAdapter.AppName, moduleName, metricName, data);
        }

        public static void ApmStop()
        {
            if (IsApmEnabled())
            {
                // Both flags are cleared even when the adapter is not enabled, so a later
                // InitMonitor starts from scratch and APMInit can dispatch again.
                apmAdapter.OS_StopHxPerformance(apmAdapter.AppName);
            }
            _isStarted = false;
            _isInited = false;
        }

        #region 进程hung检测
        public static void StartHungMonitor()
        {
            if (!IsApmEnabled())
            {
                return;
            }
            var json = new JsonObject
            {
                { "app_id", apmAdapter.AppName },
                { "moduleName", apmAdapter.AppName },
                { "delayCheckWnd", _hideWinHandle.ToInt64() },
                { "currentProcessId", System.Diagnostics.Process.GetCurrentProcess().Id },
            };
            var jsonString = json.ToJsonString();
            var ret = apmAdapter.OS_StartHungMonitorModule(jsonString);
            // A non-zero return is only logged; the caller is not told.
            if (ret != 0)
            {
                LogHelper.Quote.LogError("APM StartHungMonitorModule failed");
            }
        }
        #endregion

        #region HxPerformance
        private static string GetPerformanceDirectory()
        {
            return LoggingPaths.GetHxPerformanceDir();
        }
        static bool StartHxPerformance()
        {
            try
            {
                var hxperformanceExePath = Path.Combine(GetPerformanceDirectory(), "hxperformance.exe");
                var initParam = new JsonObject
                {
                    { "app_id", apmAdapter.AppName },
                    { "productName", "happ" },
                    { "productBuild", ApplicationHelper.GetExeVersion() },
                    { "productVersion", ApplicationHelper.GetExeVersion() },
                    { "needStartPerformance", true },
                    { "performancePath", hxperformanceExePath },
                    { "userId", _userId },
                    { "userName", _userName },
                    { "userAccount", _userAccount }
                }.ToString();
                var errorMsg = apmAdapter.OS_StartHxPerformance(initParam, out var result, out var hxPerformanceAutoPid);
                // A non-zero result pointer is handed back to the adapter to be freed.
                if (result != nint.Zero)
                {
                    apmAdapter.OS_ReleaseData(result);
                }
                // A non-zero error code leaves _isStarted false.
                _isStarted = errorMsg == 0;
                return _isStarted;
            }
            catch (Exception ex)
            {
                // On an exception, _isStarted keeps its previous value and false is returned.
                LogHelper.Quote.LogError($"{ex}");
                return false;
            }
        }

        /// <summary>
        /// 启动基础监控项
        /// 需要初始化后自启动
        /// </summary>
        static void StartBaseMetricMonitor()
        {
            var json = new JsonObject
            {
                { "app_id", apmAdapter.AppName },
                { "currentProcessId", System.Diagnostics.Process.GetCurrentProcess().Id },
                { "mainThreadId",  _mainThreadID},
                { "moduleName", "" },
            }.ToString();
            var ret = apmAdapter.OS_StartBaseMetricMonitorModule(json);
            if (ret != 0)
            {
                LogHelper.Quote.LogError("APM StartBaseMetricMonitorModule failed");
            }
        }

        static void StartLogUpload()
        {
            var json = new JsonObject
            {
                { "app_id", apmAdapter.AppName },
                { "moduleName", "" },
            }.ToString();
            var ret = apmAdapter.OS_StartLogUploadModule(json);
            if (ret != 0)
            {
                LogHelper.Quote.LogError("APM StartLogUploadModule failed");
            }
        }

        static void StartCustomMetric()
        {
            var json = new JsonObject
            {
                { "app_id", apmAdapter.AppName },
                { "moduleList", new JsonArray(["logintimecost_metric"]) }
            }.ToJsonString();
            var ret = apmAdapter.OS_StartCustomMetricModule(json);
            if (ret != 0)
            {
                LogHelper.Quote.LogError("APM StartCustomMetricModule failed");
            }
        }

        static void CreateHungHookWindow()
        {
        }

        /// <summary>
        /// 启动事件收集
        /// 包含：
        /// 1. crash 收集
        /// 2. hung & ANR 收集
        /// 3. snail 收集
        /// </summary>
        static void StartEventCollector()
        {
            var json = new JsonObject
            { 
                { "app_id", apmAdapter.AppName },
                { "appName", "happ.exe" }
            }.ToJsonString();
            var ret = apmAdapter.OS_StartEventCollector(json);
            if (ret != 0)
            {
                LogHelper.Quote.LogError("APM StartEventCollector failed");
            }
        }
        #endregion

        static bool IsApmEnabled()
        {
            if (apmAdapter == null)
            {
                return false;
            }

            // Runs on every call, so each AddApmLog queries the file system. If the adapter
            // library is missing from the performance directory, all starting and posting is
            // skipped.
            var performanceDir = LoggingPaths.GetHxPerformanceDir();
            var adapterPath = Path.Combine(performanceDir, apmAdapter.GetPerformaceName());
            return File.Exists(adapterPath);
        }

        internal static void MakeApmAdapter()
        {
            if (apmAdapter != null)
            {
                return;
            }
            // The adapter is created once and then reused; every system but Windows takes the
            // macOS layout.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                apmAdapter = new ApmWindowsAdapter();
                return;
            }
            apmAdapter = new APMOSXAdapter();
        }
    }
}
