/*
 * Fetches the feature-switch list over HTTP once and answers lookups by switch type from that
 * cached list. A lazily created singleton holds one shared load task. InitOperationUrl starts that
 * task, or restarts it when a finished load left the list null or empty, and every caller awaits
 * the same task. The synchronous lookup returns null while a load is running, while the
 * asynchronous lookup waits for it.
 */
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Business.FeatureSwitches
{
    public class OperationManager
    {
        /// <summary>
        /// Guarded by _lock, so a new request starts only when no task exists or the previous one
        /// has finished.
        /// </summary>
        private Task<List<OperationConfig>> _initTask;

        /// <summary>
        /// The outer null test skips the lock once the instance exists. The inner test stops two
        /// threads that both saw null from each creating an instance.
        /// </summary>
        public static OperationManager Getinstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new OperationManager();
                    }
                }
            }
            return _instance;
        }
        /// <summary>
        /// Each load replaces this list, and a rejected response sets it to null, which lets the
        /// next InitOperationUrl call retry.
        /// </summary>
        List<OperationConfig> configs = new List<OperationConfig>();
        
        private OperationManager() 
        {
        }

        /// <summary>
        /// 请求路径接口
        /// </summary>
        /// <returns></returns>
        public async Task InitOperationUrl()
        {
            try
            {
                Task<List<OperationConfig>> task;
                lock (_lock)
                {
                    // The first call creates the task. A later call starts a fresh load only if
                    // the finished one left configs null or empty. Otherwise the existing task,
                    // running or done, is reused.
                    if (_initTask == null || (_initTask.IsCompleted && (configs == null || configs.Count == 0)))
                    {
                        _initTask = InitConfigsAsync();
                    }
                    task = _initTask;
                }

                // Request failures surface here and are logged instead of reaching the caller.
                await task;
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "OperationClass.InitOperationUrl", "");
            }
        }

        private async Task<List<OperationConfig>> InitConfigsAsync() 
        {
            string jsonStr = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.OperationUrl), "application/x-www-form-urlencoded", 4000);

            configs = ParseOperationUrl(jsonStr);

            return configs;
        }

        /// <summary>
        /// 解析功能开关URL
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        List<OperationConfig> ParseOperationUrl(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                return null;
            }

            var obj = JsonHelper.DeserializeObjectByString<ConfigResponseData>(jsonStr);
            // Only a code of "0" counts as success; any other code is logged and yields null.
            if (obj == null || obj.code != "0")
            {
                LogHelper.Quote.LogError($"OperationManager.ParseOperationUrl: invalid response, code={obj?.code}, message={obj?.msg}");
                return null;
            }
            return obj.data;
        }

        /// <summary>
        /// 同步获取指定类型的功能开关配置（数组中的某个对象）
        /// </summary>
        public OperationConfig GetOperationConfigSync(FutureOperationType type)
        {
            try
            {
                // With no load ever started, this reads the initial empty list.
                if (_initTask != null && !_initTask.IsCompleted)
                {
                    return null;
                }

                // Compares the exact, case-sensitive enum name and returns the first match.
                return configs?.FirstOrDefault(o => o.Type != null && o.Type.Equals(type.ToString()));
            }
            catch
            {
                return null;
            }
          }

        /// <summary>
        /// 异步获取指定类型的功能开关配置（数组中的某个对象）
        /// </summary>
        public async Task<OperationConfig> GetOperationConfig(FutureOperationType type)
        {
            try
            {
                if (_initTask != null && !_initTask.IsCompleted)
                {
                    // If the load faulted, the catch below turns the exception into a null result.
                    await _initTask;
                }

                return configs?.FirstOrDefault(o => o.Type != null && o.Type.Equals(type.ToString()));
            }
            catch
            {
                return null;
            }
        }
        
        private static OperationManager _instance = null;
        private static readonly object _lock = new object();
    }
}
