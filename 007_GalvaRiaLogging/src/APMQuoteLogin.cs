/*
 * Reports quote login results and the time taken by the quote login sequence to APMImport. Success
 * and failure are single posts, and the success path calls APMImport.APMInit with the user
 * identity before logging. Timing uses a static Stopwatch and a dictionary shared by every caller.
 * MarkLoginStep records elapsed milliseconds per step. The MainWindowShown step triggers
 * PostQuoteLoginTimeCost, which reads the DoLogin, AuthEnd, ServerConnected and MainWindowShown
 * entries, and then the shared state is reset for the next login.
 */
using GalvaRia.Util;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace GalvaRia.Logging
{
    public static class APMQuoteLogin
    {
        /// <summary>
        /// 行情登录成功上传
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <param name="userAccount"></param>
        public static void QuoteLoginSuccess(string userID, string userName, string userAccount)
        {
            // APMInit runs before AddApmLog so the success record below goes out with this user's
            // identity; the error code is fixed at "0".
            APMImport.APMInit(userID, userName, userAccount);

            string jobject = new JsonObject
            {
                { "loginAccount", userName }
            }.ToJsonString();

            APMImport.AddApmLog("pc-login", "login_result", "QuoteLogin", "QuoteLoginSuccess", "0", jobject, "");
        }

        /// <summary>
        /// 行情登录失败上传
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="errorModule"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMsg"></param>
        /// <param name="address"></param>
        public static void QuoteLoginFailed(string userName, string errorModule, string errorCode, string errorMsg, string address)
        {
            string jobject = new JsonObject
            {
                { "loginAccount", userName },
                { "failedModule", errorModule },
                { "msg", errorMsg },
                { "address", address }
            }.ToJsonString();
            // errorCode is passed unchanged as the error-code argument instead of being put inside
            // the JSON.
            APMImport.AddApmLog("pc-login", "login_result", "QuoteLogin", "QuoteLoginFailed", errorCode, jobject, "");
        }

        /// <summary>
        /// Starts on the first MarkLoginStep call, not at construction, so every recorded time is
        /// measured from the first marked step.
        /// </summary>
        private static Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Maps each step to the stopwatch reading in milliseconds; marking the same step twice
        /// keeps only the later reading.
        /// </summary>
        private static Dictionary<QuoteLoginStep, long> _dicQuoteLoginTime = new Dictionary<QuoteLoginStep, long>();

        /// <summary>
        /// 标记耗时左点
        /// </summary>
        /// <param name="step"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <param name="userAccount"></param>
        public static void MarkLoginStep(QuoteLoginStep step, string userID = "", string userName = "", string userAccount = "")
        {
            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
            }

            // Example: DoLogin marked first at 0, AuthEnd at 800, ServerConnected at 1500 and
            // MainWindowShown at 3200 give LoginTimeCost 3200 - 0 = 3200.
            _dicQuoteLoginTime[step] = _stopwatch.ElapsedMilliseconds;
            if (step == QuoteLoginStep.MainWindowShown)
            {
                // The timings are posted before the stopwatch stops. The dictionary is cleared
                // and the stopwatch is reset, so a later login starts with fresh times.
                PostQuoteLoginTimeCost(userID, userName, userAccount);
                _stopwatch.Reset();
                _dicQuoteLoginTime.Clear();
            }
        }

        /// <summary>
        /// 上报登录埋点左点时间记录
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <param name="userAccount"></param>
        public static void PostQuoteLoginTimeCost(string userID, string userName, string userAccount)
        {
            try
            {
                APMImport.APMInit(userID, userName, userAccount);
                // Each indexer throws KeyNotFoundException if its step was never marked; the catch
                // below logs it and nothing is posted, while MarkLoginStep still resets the
                // stopwatch and dictionary afterwards.
                string jobject = new JsonObject
                {
                    { "LoginTimeCost", _dicQuoteLoginTime[QuoteLoginStep.MainWindowShown] - _dicQuoteLoginTime[QuoteLoginStep.DoLogin] },
                    { "LoginStart", _dicQuoteLoginTime[QuoteLoginStep.DoLogin] },
                    { "AuthEnd", _dicQuoteLoginTime[QuoteLoginStep.AuthEnd] },
                    { "ServerConnected", _dicQuoteLoginTime[QuoteLoginStep.ServerConnected] },
                    { "MainWindowShown", _dicQuoteLoginTime[QuoteLoginStep.MainWindowShown] }
                }.ToJsonString();

                APMImport.AddApmLog("pc-login", "apm_login_timecost", "Login", "QuoteLoginTime", "0", jobject, "");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"APMQuoteLogin PostQuoteLoginTimeCost: {ex}");
            }
        }
    }

}
