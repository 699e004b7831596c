/*
 * Reports trade login success, failure and retry outcomes, plus the time taken by the trade login
 * sequence, to APMImport.AddApmLog. Every record carries uniqueAccount, built as
 * userId|companyName|counterName, so entries for the same account and counter can be matched.
 * Timing state is a static Stopwatch and dictionary shared by all callers. MarkLoginStep records
 * elapsed milliseconds per TradeLoginStep, and a DoLogin mark restarts the clock. A
 * MainWindowShown mark posts through PostTradeLoginTimeCost, stops the clock and clears the
 * dictionary.
 */
using GalvaRia.Util;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace GalvaRia.Logging
{
    public static class APMTradeLogin
    {
        /// <summary>
        /// 交易登录成功上传
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="companyName"></param>
        /// <param name="counterName"></param>
        public static void TradeLoginSuccess(string userId, string companyName, string counterType, string counterName)
        {
            // Example: userId "u1", companyName "A" and counterName "C1" give "u1|A|C1";
            // counterType is not part of it, and a null part just leaves its segment empty.
            string uniqueAccount = $"{userId}|{companyName}|{counterName}";            

            string jobject = new JsonObject
            {
                { "companyName", companyName },
                { "counterName", counterName },
                { "uniqueAccount", uniqueAccount },
                { "counterType", counterType }
            }.ToJsonString();
      
            // Unlike the quote login success, no APMInit call is made here; the error code is
            // fixed at "0".
            APMImport.AddApmLog("pc-login", "login_result", "TradeLogin", "TradeLoginSuccess", "0", jobject, "");
        }

        /// <summary>
        /// 交易登录失败上传
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="errorModule"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMsg"></param>
        /// <param name="companyId"></param>
        /// <param name="companyName"></param>
        /// <param name="counterType"></param>
        /// <param name="counterName"></param>
        /// <param name="address"></param>
        public static void TradeLoginFailed(string userId, string errorModule, string errorCode, string errorMsg, string companyId, string companyName, string counterType, string counterName, string address)
        {
            string uniqueAccount = $"{userId}|{companyName}|{counterName}";

            // errorCode travels as the error-code argument rather than in the JSON, and
            // counterType is stored as a string.
            string jobject = new JsonObject
            {
                { "failedModule", errorModule },
                { "msg", errorMsg },
                { "companyID", companyId },
                { "companyName", companyName },
                { "counterType", counterType.ToString() },
                { "counterName", counterName },
                { "address", address },
                { "uniqueAccount", uniqueAccount },
            }.ToJsonString();

            APMImport.AddApmLog("pc-login", "login_result", "TradeLogin", "TradeLoginFailed", errorCode, jobject, "");
        }

        /// <summary>
        /// 交易登录重试阶段埋点（重做任意次上报，不依赖退出码）
        /// </summary>
        /// <param name="userId">交易账号</param>
        /// <param name="errorCode">本次重试结果的退出码，"0" 表示成功、非 0 表示失败</param>
        /// <param name="errorMsg">退出原因（errorCode != "0" 时填写）</param>
        /// <param name="companyId"></param>
        /// <param name="companyName"></param>
        /// <param name="counterType"></param>
        /// <param name="counterName"></param>
        /// <param name="address"></param>
        public static void TradeLoginRetry(string userId, string errorCode, string errorMsg, string companyId, string companyName, string counterType, string counterName, string address)
        {
            string uniqueAccount = $"{userId}|{companyName}|{counterName}";

            // result comes from an exact string comparison: "0" gives "success", and any other
            // value, including "00" or null, gives "failed".
            var jobject = new JsonObject
            {
                { "result", errorCode == "0" ? "success" : "failed" }
            };
            // msg is added only on failure, so a successful retry payload has no msg key at all.
            if (errorCode != "0")
            {
                jobject.Add("msg", errorMsg);
            }
            jobject.Add("companyID", companyId);
            jobject.Add("companyName", companyName);
            jobject.Add("counterType", counterType);
            jobject.Add("counterName", counterName);
            jobject.Add("address", address);
            jobject.Add("uniqueAccount", uniqueAccount);
            string jobjectString = jobject.ToJsonString();

            // errorCode is also passed as the error code, so retries can be grouped by code as
            // well as by the result field.
            APMImport.AddApmLog("pc-login", "login_result", "TradeLogin", "TradeLoginRetry", errorCode, jobjectString, "");
        }

        /// <summary>
        /// Unlike the quote-side stopwatch, this one is restarted by every DoLogin mark and only
        /// stopped, not reset, after posting.
        /// </summary>
        private static Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Maps each step to elapsed milliseconds; it is cleared after each MainWindowShown so a
        /// new login never mixes with older readings.
        /// </summary>
        private static Dictionary<TradeLoginStep, long> _dicTradeLoginTime = new Dictionary<TradeLoginStep, long>();

        /// <summary>
        /// 标记耗时左点
        /// </summary>
        /// <param name="step"></param>
        /// <param name="companyId"></param>
        /// <param name="companyName"></param>
        /// <param name="counterType"></param>
        /// <param name="counterName"></param>
        /// <param name="account"></param>
        /// <param name="address"></param>
        public static void MarkLoginStep(TradeLoginStep step, string companyId, string companyName, string counterType, string counterName, string account = null, string address = null)
        {
            // 没有记录过任何左点时，右点直接跳过
            if (step == TradeLoginStep.MainWindowShown && !_dicTradeLoginTime.Any())
            {
                return;
            }

            // DoLogin always restarts from zero, so LoginStart is about 0 and LoginTimeCost is
            // about the MainWindowShown reading. A step marked while the clock is stopped also
            // restarts it. A later DoLogin then restarts it again, which leaves that earlier
            // step's time measured from the older start.
            if (!_stopwatch.IsRunning || step == TradeLoginStep.DoLogin)
            {
                _stopwatch.Restart();
            }

            _dicTradeLoginTime[step] = _stopwatch.ElapsedMilliseconds;
            if (step == TradeLoginStep.MainWindowShown)
            {
                PostTradeLoginTimeCost(companyId, companyName, counterType, counterName, account, address);
                // Stop keeps the last reading; the next mark sees IsRunning false and calls
                // Restart, so times never carry over from the previous login.
                _stopwatch.Stop();

                // 清理缓存，避免重登录时使用历史时间戳导致 LoginTimeCost 为负，且表内多次登录数据口径一致
                _dicTradeLoginTime.Clear();
            }
        }

        /// <summary>
        /// 上报登录埋点左点时间记录
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="companyName"></param>
        /// <param name="counterType"></param>
        /// <param name="counterName"></param>
        /// <param name="account"></param>
        /// <param name="address"></param>
        public static void PostTradeLoginTimeCost(string companyId, string companyName, string counterType, string counterName, string account, string address)
        {
            try
            {
                // 需要判断字典里的步骤是否完整（须 DoLogin、CounterInited、ContractInited、MainWindowShown 皆有）
                if (_dicTradeLoginTime.Count >= 4)
                {
                    // Example: DoLogin 0, CounterInited 1200, ContractInited 2500 and
                    // MainWindowShown 4000 give LoginTimeCost 4000. The count check does not
                    // confirm which four steps are present; a missing one makes its indexer throw
                    // KeyNotFoundException, which the catch logs.
                    string jobject = new JsonObject
                    {
                        { "LoginTimeCost", _dicTradeLoginTime[TradeLoginStep.MainWindowShown] - _dicTradeLoginTime[TradeLoginStep.DoLogin] },
                        { "LoginStart", _dicTradeLoginTime[TradeLoginStep.DoLogin] },
                        { "CounterInited", _dicTradeLoginTime[TradeLoginStep.CounterInited] },
                        { "ContractInited", _dicTradeLoginTime[TradeLoginStep.ContractInited] },
                        { "MainWindowShown", _dicTradeLoginTime[TradeLoginStep.MainWindowShown] },
                        { "CompanyID", companyId },
                        { "CompanyName", companyName },
                        { "CounterType", counterType },
                        { "CounterName", counterName },
                        { "Address", address },
                    }.ToJsonString();

                    APMImport.AddApmLog("pc-login", "apm_login_timecost", "Login", "TradeLoginTime", "0", jobject, "");
                }
            }
            catch (Exception ex)
            {
                // Failures are written to LogHelper.Quote and do not reach the caller, so a bad
                // timing record never interrupts the login.
                LogHelper.Quote.LogError($"APMTradeLogin PostTradeLoginTimeCost: {ex}");
            }
        }
    }
}
