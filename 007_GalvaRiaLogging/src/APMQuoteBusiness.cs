/*
 * Builds small JSON payloads for quote-side failures and events and hands each one to
 * APMImport.AddApmLog. These cover chart requests, margin queries, block requests, disconnects,
 * system environment, the futures watch-list, CDN downloads, warning batches and GMS
 * authorization. Each method creates a fresh JsonObject, serializes it with ToJsonString, and
 * passes it with the fixed literals "pc-bussiness" and "apm_error". The methods share no state and
 * need no call order. Only the business and subname pair and the payload keys differ, and
 * depending on the method either the caller supplies that pair or it is fixed.
 */
using GalvaRia.Util;
using System.Text.Json.Nodes;

namespace GalvaRia.Logging
{
    /// <summary>
    /// Holds only static methods, so callers use it without creating an instance.
    /// </summary>
    public class APMQuoteBusiness
    {
        /// <summary>
        /// 分时或者日K线
        /// </summary>
        /// <param name="business"></param>
        /// <param name="subName"></param>
        /// <param name="method"></param>
        /// <param name="market"></param>
        /// <param name="code"></param>
        /// <param name="dataServer"></param>
        /// <param name="requestArgs">请求参数</param>
        public static void TimeKLineFailed(string business, string subName, string method, string market, string code, string dataServer, string requestArgs = "")
        {
            // Keys are fixed, and a null string argument becomes a JSON null rather than "",
            // because the JsonNode conversion of a null string is null.
            var jobject = new JsonObject
            {
                { "Method", method },
                { "Market", market },
                { "Code", code },
                { "Address", dataServer }
            };

            // 如果请求参数不为空，则添加请求参数
            if (!string.IsNullOrWhiteSpace(requestArgs))
            {
                // IsNullOrWhiteSpace drops an argument of only spaces such as "  " just like an
                // empty one, so the payload then has four keys instead of five.
                jobject.Add("RequestArgs",  requestArgs );
            }

            string jobjectString = jobject.ToJsonString();
            // The fifth argument, the slot APMUpdate.Post fills with an error code, is empty here
            // as in every method of this class, and the last argument is empty too.
            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subName, "", jobjectString, "");
        }

        /// <summary>
        /// 保证金查询失败埋点
        /// </summary>
        /// <param name="business"></param>
        /// <param name="subName"></param>
        /// <param name="symbol"></param>
        /// <param name="errorMsg"></param>
        public static void MarginQueryingFailed(string business, string subName, string symbol, string errorMsg)
        {
            // Only the symbol, under the key "Code", and the error text are reported; the caller
            // chooses the business and subname.
            string jobject = new JsonObject
            {
                { "Code", symbol },
                { "ErrorMsg", errorMsg },
            }.ToJsonString();
            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subName, "", jobject, "");
        }

        /// <summary>
        /// 实时盘口请求失败埋点
        /// </summary>
        /// <param name="business"></param>
        /// <param name="subName"></param>
        /// <param name="method"></param>
        /// <param name="blockId"></param>
        /// <param name="blockName"></param>
        /// <param name="dataServer"></param>
        public static void BlockFailed(string business, string subName, string method, string blockId, string blockName, string dataServer = "")
        {
            // dataServer defaults to "", so callers that omit it still produce an "Address" key
            // with an empty value.
            string jobject = new JsonObject
            {
                { "Method", method },
                { "BlockID", blockId },
                { "BlockName", blockName },
                { "Address", dataServer }
            }.ToJsonString();
            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subName, "", jobject, "");
        }

        /// <summary>
        /// 埋点：行情接口断开，上报的error_code 配置为模块内canNOtConnectToServer对应的数字，上报ClientQsid
        /// </summary>
        /// <param name="subName"></param>
        /// <param name="groupName"></param>
        /// <param name="address"></param>
        public static void QuoteDisconnect(string subName, string groupName, string address)
        {
            // Unlike the other methods here, the business is fixed to "QuoteDisconnect" and only
            // the subname comes from the caller.
            string jobject = new JsonObject
            {
                { "GroupName", groupName },
                { "Address", address },
            }.ToJsonString();

            APMImport.AddApmLog("pc-bussiness", "apm_error", "QuoteDisconnect", subName, "", jobject, "");
        }

        /// <summary>
        /// 埋点 收集系统环境：系统版本、位数、是否纯净版、操作系统名称、CPU名称、物理内存、分辨率、Dotnet版本，错误码默认0，QSID
        /// 用户行为日志
        /// </summary>
        /// <param name="systemVersion">系统版本</param>
        /// <param name="softwareOnly">是否纯净版 0还是1还是2</param>
        /// <param name="systemName">操作系统名称</param>
        /// <param name="cpuName">CPU名称</param>
        /// <param name="phyMemory">物理内存</param>
        /// <param name="resolution">分辨率</param>
        /// <param name="dotnetVersion">Dotnet版本</param>
        /// <param name="qsid">QSID</param>
        public static void CollectSystemInfo(string systemVersion, int softwareOnly, string systemName, string cpuName, string phyMemory, string resolution, string dotnetVersion, string qsid)
        {
            // SystemBit comes from Environment.Is64BitOperatingSystem, so it reflects the
            // operating system rather than the running process: a 32-bit process on 64-bit Windows
            // still reports 64. softwareOnly is written as a JSON number, not a string.
            string jobject = new JsonObject
            {
                { "SystemVersion", systemVersion },
                { "SystemBit", Environment.Is64BitOperatingSystem ? 64: 32 },
                { "SoftwareOnly", softwareOnly },
                { "SystemName", systemName},
                { "CpuName", cpuName },
                { "PhyMemory", phyMemory },
                { "Resolution", resolution },
                { "DotnetVersion", dotnetVersion },
                { "ClientQsid", qsid }
            }.ToJsonString();

            // Business and subname are both fixed, and the log type is still "apm_error" even
            // though this records environment data rather than a failure.
            APMImport.AddApmLog("pc-bussiness", "apm_error", "SystemInfo", "SystemInfoCollection", "", jobject, "");
        }

        #region 期货自选

        /// <summary>
        /// 期货自选埋点
        /// </summary>
        /// <param name="extraMsg">其他参数值集合</param>
        public static void CollectFuturesSelfCodeLog(string extraMsg)
        {
            // extraMsg is sent as one opaque string under "ExtraMsg"; any structure inside it is
            // left to the caller.
            JsonObject jbject = new();
            jbject.Add("ExtraMsg", extraMsg);
            APMImport.AddApmLog("pc-bussiness", "apm_error", "FuturesSelfStock", "FuturesSelfStockLog", "", jbject.ToJsonString(), "");
        }

        #endregion

        #region 期货CDN下载日志

        /// <summary>
        /// 期货CDN下载日志
        /// </summary>
        /// <param name="fileKey"></param>
        public static void CdnDownloadLog(string fileKey)
        {
            JsonObject jbject = new();
            jbject.Add("FileKey", fileKey);
            // Business "FuturesCDNDownload" and subname "DownloadLog" are fixed; only the file key
            // varies between records.
            APMImport.AddApmLog("pc-bussiness", "apm_error", "FuturesCDNDownload", "DownloadLog", "", jbject.ToJsonString(), "");
        }

        #endregion

        #region 警示数据批量新增日志

        /// <summary>
        /// 警示数据转换后新增日志
        /// </summary>
        /// <param name="totalCount"></param>
        /// <param name="failedCount"></param>
        /// <param name="errorMsg"></param>
        public static void WarnDataBatchAddLog(int totalCount, int failedCount, string errorMsg)
        {
            // Counts go in as JSON numbers; for example totalCount 120 and failedCount 3 with an
            // empty message serialize to {"TotalCount":120,"FailedCount":3}.
            JsonObject jbject = new();
            jbject.Add("TotalCount", totalCount);
            jbject.Add("FailedCount", failedCount);

            // This check uses IsNullOrEmpty rather than IsNullOrWhiteSpace as in TimeKLineFailed,
            // so a message of only spaces is still added.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                jbject.Add("ErrorMsg", errorMsg);
            }
         
            APMImport.AddApmLog("pc-bussiness", "apm_error", "Warn", "BatchAdd", "", jbject.ToJsonString(), "");
        }

        #endregion

        #region GMS鉴权403极速权限问题埋点

        /// <summary>
        /// 行情登录时候GMS鉴权403极速权限问题埋点日志
        /// </summary>
        /// <param name="business">一级类型</param>
        /// <param name="subname">二级类型</param>
        /// <param name="errorMsg">错误日志</param>
        public static void GMSAuthAddLog(string business, string subname, string errorMsg)
        {
            // With a null or empty errorMsg the object stays empty and the call still posts the
            // payload "{}".
            JsonObject jbject = new();
            if (!string.IsNullOrEmpty(errorMsg))
            {
                jbject.Add("ErrorMsg", errorMsg);
            }

            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subname, "", jbject.ToJsonString(), "");
        }

        #endregion

        /// <summary>
        /// 用于APM转换的日志
        /// </summary>
        public static void APMBusinessError(string business, string subName, string errorMsg)
        {
            // The general form: any caller-chosen business and subname with a single "ErrorMsg"
            // key; a null errorMsg serializes as JSON null.
            string jobject = new JsonObject
            {
                { "ErrorMsg", errorMsg },
            }.ToJsonString();
            APMImport.AddApmLog("pc-bussiness", "apm_error", business, subName, "", jobject, "");
        }
    }
}
