/*
 * Declares what an implementation must supply to start and stop performance, base-metric, hang,
 * custom-metric, event-collection and log-upload modules. It also covers posting logs and custom
 * metrics and releasing native data buffers. Most starters take one string and return an int,
 * while OS_StartHxPerformance also returns a native pointer and its length.
 */
using System;

namespace GalvaRia.Logging
{
    internal interface IAPMUpload
    {
        string AppName
        {
            get;
        }
        string GetPerformaceName();
        int OS_StartHxPerformance(string startInfo, out IntPtr pOutInfo, out int nOutInfoLen);
        void OS_StopHxPerformance(string appId);
        void OS_ReleaseData(IntPtr pData);
        int OS_StartBaseMetricMonitorModule(string baseMetricInfo);
        void OS_ApmInit(string userInfoJson);
        int OS_StartLogUploadModule(string strLogUploadInfo);
        void OS_ApmPostLog(string appID, string module, string logType, string business, string subname, string errCode, string data, string extData);
        int OS_StartHungMonitorModule(string strHungInfo);
        int OS_StartCustomMetricModule(string strHungInfo);
        void OS_ApmPostCustomMetric(string appID, string module, string metricName, string data);
        int OS_GetCurrentThreadId();
        int OS_StartEventCollector(string strEventInfo);
    }
}
