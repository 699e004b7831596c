/*
 * Reports trade-side counts, failures, timings and disconnects. The first three methods share
 * BuildTradeContext, which turns the company, counter and account strings into a JsonObject with
 * nulls replaced by "". Each of them then adds its own field and posts through
 * APMImport.AddApmLog, with the description text of the BusinessType as the subname. Disconnects
 * go through APMException.AddErrorLog instead.
 */
using GalvaRia.Util;
using System.Text.Json.Nodes;

namespace GalvaRia.Logging
{
    public static class APMTradeBusiness
    {
        public static void AddCount(string companyName, string counterName, string counterType, string tradeAccount, BusinessType method)
        {
            var jobject = BuildTradeContext(companyName, counterName, counterType, tradeAccount);
            // No extra field is added, so each record counts as one occurrence, with business
            // "TradeBusiness" and error code "0".
            APMImport.AddApmLog("pc-bussiness", "apm_error", "TradeBusiness", method.GetEnumDescription(), "0", jobject.ToJsonString(), "");
        }

        /// <summary>
        /// 交易业务失败日志记录
        /// </summary>
        /// <param name="method">交易业务接口</param>
        /// <param name="errorCode">错误码</param>
        /// <param name="errorMsg">错误信息</param>
        /// <param name="companyName">接入公司名称</param>
        /// <param name="counterName">柜台名称</param>
        /// <param name="counterType">柜台类型</param>
        /// <param name="tradeAccount">交易账号</param>
        public static void AddFailed(string companyName, string counterName, string counterType, string tradeAccount, BusinessType method, int errorCode, string errorMsg)
        {
            var jobject = BuildTradeContext(companyName, counterName, counterType, tradeAccount);
            // A null errorMsg is sent as "" rather than JSON null; the numeric errorCode, e.g.
            // 1003, is passed as the string "1003".
            jobject.Add("errorMsg", errorMsg ?? string.Empty);

            APMImport.AddApmLog("pc-bussiness", "apm_error", "TradeFailed", method.GetEnumDescription(), errorCode.ToString(), jobject.ToJsonString(), "");
        }

        /// <summary>
        /// 交易业务信息耗时日志记录
        /// </summary>
        /// <param name="timeCost">耗时日志(ms)</param>
        /// <param name="method">交易业务接口</param>
        /// <param name="companyName">接入公司名称</param>
        /// <param name="counterName">柜台名称</param>
        /// <param name="counterType">柜台类型</param>
        /// <param name="tradeAccount">交易账号</param>
        public static void AddTimeCost(int timeCost, string companyName, string counterName, string counterType, string tradeAccount, BusinessType method)
        {
            var jobject = BuildTradeContext(companyName, counterName, counterType, tradeAccount);
            // timeCost is written as a JSON number of milliseconds, e.g. 250, while the error code
            // stays "0".
            jobject.Add("timeCost", timeCost);
            APMImport.AddApmLog("pc-bussiness", "apm_error", "TradeTimeCost", method.GetEnumDescription(), "0", jobject.ToJsonString(), "");
        }

        /// <summary>
        ///  交易链接断开事件
        /// </summary>
        /// <param name="displayName">SIMBA-名称（拼音）-SIMBA账号</param>
        /// <param name="tradeAccount">SIMBA账号</param>
        public static void AddDisconnect(string displayName, string tradeAccount)
        {
            // Example: displayName "  " and tradeAccount null give copName "Unknown" and
            // accountName "", so the second argument is PinYinClass.GetAllSpell("Unknown") with
            // nothing appended.
            string copName = string.IsNullOrWhiteSpace(displayName) ? "Unknown" : displayName;
            string accountName = tradeAccount ?? string.Empty;
            string copNameSpell = PinYinClass.GetAllSpell(copName) + accountName;
            APMException.AddErrorLog(APMBusinessType.TradeDisconnect, copNameSpell, "", new[] { copName, accountName });
        }

        /// <summary>
        /// Returns a new object on each call, so callers can Add keys without affecting any other
        /// record.
        /// </summary>
        private static JsonObject BuildTradeContext(string companyName, string counterName, string counterType, string tradeAccount)
        {
            return new JsonObject
            {
                { "companyName", companyName ?? string.Empty },
                { "counterName", counterName ?? string.Empty },
                { "counterType", counterType ?? string.Empty },
                { "tradeAccount", tradeAccount ?? string.Empty },
            };
        }
    }
}
