/*
 * Reports each step of the automatic update flow, from check and prompt through download and
 * verify to install, to APMImport.AddApmLog. Every public method builds a JsonObject in which null
 * strings are replaced by "". It then hands the object to Post with a log type, a business and
 * subname from nameof on UpdateEvent and UpdateStep members, and an error code. Post adds the
 * fixed module and serializes the payload. No state is shared, so the methods can be called in any
 * order.
 */
using System.Text.Json.Nodes;
using GalvaRia.Util;

namespace GalvaRia.Logging
{
    /// <summary>
    /// APM 自动更新埋点工具
    /// 模块头固定为 pc-bussiness；通过 LogMsgType + Method + SubMethod 维度区分：
    /// - update_result：结果型（CheckHasUpdate / PromptShown / DownloadFailed / UserChoice / InstallerLaunch / InstallResult）
    /// - update_timecost：耗时型（DownloadSuccess）
    /// - business / SubName 固定使用 nameof(UpdateEvent.X) + nameof(UpdateStep[.X])，方便后续按事件名 group by 聚合
    /// </summary>
    public static class APMUpdate
    {
        /// <summary>
        /// Passed as the first argument of every AddApmLog call made from this class.
        /// </summary>
        private const string Module = "pc-bussiness";

        public static void CheckHasUpdate(string from, string to, string strategy, string pkgType, string trigger)
        {
            var data = new JsonObject
            {
                { "from", from ?? string.Empty },
                { "to", to ?? string.Empty },
                { "strategy", strategy ?? string.Empty },
                { "pkgType", pkgType ?? string.Empty },
                { "trigger", trigger ?? string.Empty }
            };
            // nameof yields only the member name, here "UpdateCheck" and "CheckHasUpdate";
            // renaming either enum member changes the strings that are sent.
            Post("update_result", nameof(UpdateEvent.UpdateCheck), nameof(UpdateStep.CheckHasUpdate), "0", data);
        }

        public static void CheckNoUpdate(string from, string trigger)
        {
            var data = new JsonObject
            {
                { "from", from ?? string.Empty },
                { "trigger", trigger ?? string.Empty }
            };
            Post("update_result", nameof(UpdateEvent.UpdateCheck), nameof(UpdateStep.CheckNoUpdate), "0", data);
        }

        public static void CheckFailed(int errorCode, string trigger, string errorMsg)
        {
            var data = new JsonObject
            {
                { "trigger", trigger ?? string.Empty },
                { "errorMsg", errorMsg ?? string.Empty }
            };
            // The int code is sent as its decimal string, e.g. 404 becomes "404", so check
            // failures can be grouped by code.
            Post("update_result", nameof(UpdateEvent.UpdateCheck), nameof(UpdateStep.CheckFailed), errorCode.ToString(), data);
        }

        public static void PromptShown(string to, string strategy, string dispatch)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "strategy", strategy ?? string.Empty },
                { "dispatch", dispatch ?? string.Empty }
            };
            Post("update_result", nameof(UpdateEvent.UpdatePrompt), nameof(UpdateStep.PromptShown), "0", data);
        }

        public static void UserChoice(string to, string outcome)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "outcome", outcome ?? string.Empty }
            };
            Post("update_result", nameof(UpdateEvent.UpdatePrompt), nameof(UpdateStep.UserChoice), "0", data);
        }

        /// <summary>
        /// 下载成功：上报下载耗时（ms）与文件大小，error_code = 0
        /// </summary>
        public static void DownloadSuccess(string to, long timeCostMs, long sizeBytes)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "timeCost", timeCostMs },
                { "sizeBytes", sizeBytes }
            };
            // This is the only method using the "update_timecost" log type; timeCost and sizeBytes
            // stay JSON numbers, e.g. 1850 and 52428800.
            Post("update_timecost", nameof(UpdateEvent.UpdateDownload), nameof(UpdateStep.DownloadSuccess), "0", data);
        }

        public static void DownloadFailed(int errorCode, string to, string errorMsg)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "errorMsg", errorMsg ?? string.Empty }
            };
            // Unlike DownloadFail below, this sends the caller's own code rather than a fixed
            // "-1".
            Post("update_result", nameof(UpdateEvent.UpdateDownload), nameof(UpdateStep.DownloadFailed), errorCode.ToString(), data);
        }

        public static void InstallerLaunch(int errorCode, string to, bool relaunch, string errorMsg = "")
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "relaunch", relaunch },
                { "errorMsg", errorMsg ?? string.Empty }
            };
            // relaunch is written as a JSON boolean; errorMsg defaults to "" so a successful
            // launch still carries the key.
            Post("update_result", nameof(UpdateEvent.UpdateInstall), nameof(UpdateStep.InstallerLaunch), errorCode.ToString(), data);
        }

        /// <summary>
        /// 安装结果（成功/失败）：后续安装器 / 接力流程回报最终结果时调用；SubName 按 success/failed 二分以便在 APM 后台按子类直接聚合
        /// </summary>
        public static void InstallResult(bool success, string from, string to, string message,
            string status = "",
            string failedStep = "",
            string stepElapsedMs = "",
            string totalElapsedMs = "",
            string resultTime = "",
            bool recoveryUrlProvided = false,
            bool logPathProvided = false)
        {
            var data = new JsonObject
            {
                { "from", from ?? string.Empty },
                { "to", to ?? string.Empty },
                { "status", status ?? string.Empty },
                { "failedStep", failedStep ?? string.Empty },
                { "stepElapsedMs", stepElapsedMs ?? string.Empty },
                { "totalElapsedMs", totalElapsedMs ?? string.Empty },
                { "resultTime", resultTime ?? string.Empty },
                { "recoveryUrlProvided", recoveryUrlProvided },
                { "logPathProvided", logPathProvided },
                { "message", message ?? string.Empty }
            };
            // success chooses both subname and code: true gives InstallResultSuccess with "0",
            // false gives InstallResultFailed with "-1". The elapsed and time fields are strings
            // passed through as given.
            Post("update_result", nameof(UpdateEvent.UpdateInstall),
                success ? nameof(UpdateStep.InstallResultSuccess) : nameof(UpdateStep.InstallResultFailed),
                success ? "0" : "-1", data);
        }

        public static void DownloadStart(string to)
        {
            var data = new JsonObject { { "to", to ?? string.Empty } };
            // Only the target version is recorded, and the code is always "0".
            Post("update_result", nameof(UpdateEvent.UpdateDownload), nameof(UpdateStep.DownloadStart), "0", data);
        }

        public static void DownloadSource(string uri)
        {
            var data = new JsonObject { { "uri", uri ?? string.Empty } };
            Post("update_result", nameof(UpdateEvent.UpdateDownload), nameof(UpdateStep.DownloadSource), "0", data);
        }

        public static void DownloadFail(string to, string reason)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "reason", reason ?? string.Empty }
            };
            // The code is always "-1", whatever the reason text says.
            Post("update_result", nameof(UpdateEvent.UpdateDownload), nameof(UpdateStep.DownloadFail), "-1", data);
        }

        public static void VerifyResult(string to, string result)
        {
            var data = new JsonObject
            {
                { "to", to ?? string.Empty },
                { "result", result ?? string.Empty }
            };
            // Only the exact, case-sensitive string "ok" maps to "0"; "OK", "" or null all map to
            // "-1", and a null result also appears as "" in the payload.
            Post("update_result", nameof(UpdateEvent.UpdateInstall), nameof(UpdateStep.VerifyResult),
                result == "ok" ? "0" : "-1", data);
        }

        private static void Post(string logType, string business, string subname, string errCode, JsonObject data)
        {
            // data is serialized here once per call, and the last argument is always empty.
            APMImport.AddApmLog(Module, logType, business, subname, errCode, data.ToJsonString(), "");
        }
    }
}
