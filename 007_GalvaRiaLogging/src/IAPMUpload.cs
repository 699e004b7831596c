using System;

namespace GalvaRia.Logging
{
    /// <summary>
    /// Contract over the monitoring service's native entry points: strings are JSON request bodies
    /// and int results below zero mean failure, so callers must check signs rather than treating
    /// any non-zero as an error.
    /// </summary>
    internal interface IAPMUpload
    {
        /// <summary>
        /// Application name reported with monitoring data; read-only so it stays fixed for the
        /// lifetime of the implementation.
        /// </summary>
        string AppName
        {
            get;
        }

        /// <summary>
        /// Name used to identify the performance collector, kept separate from AppName so the two
        /// can differ.
        /// </summary>
        string GetPerformaceName();

        /// <summary>
        /// 启动采集<br />
        /// </summary>
        /// <param name="startInfo">包含启动感知分析相关信息的Json字符串，可空<br />
        /// Json字符串模板：<br />
        /// {<br />
        ///     "apm":{<br />
        ///         "actions":["access","first_screen","tinyGame","guide","load","ping"]<br />
        ///     }<br />
        /// }<br />
        /// </param>
        /// <returns>如失败返回值小于0</returns>
        int OS_StartHxPerformance(string startInfo, out IntPtr pOutInfo, out int nOutInfoLen);

        /// <summary>
        /// 停止采集
        /// </summary>
        void OS_StopHxPerformance(string appId);

        /// <summary>
        /// 释放数据Buffer
        /// </summary>
        void OS_ReleaseData(IntPtr pData);

        /// <summary>
        /// 启动基础指标上报功能
        /// </summary>
        /// <param name="baseMetricInfo">启动基础指标上报功能请求参数<br />
        /// {<br />
        ///     "apm":{<br />
        ///         "system_info_interval":10(系统信息上报间隔时间，取值范围[1, 60]; -1：不主动上报系统信息（CPU、内存信息）)<br />
        ///         "cpu_interval":10（cpu占用上报间隔时间，取值范围3-60,-1: 不主动上报cpu）,<br />
        ///         "memory_interval":30（内存占用上报间隔时间，取值范围100-60*60,-1: 不主动上报内存）,<br />
        ///         "heart_beat_interval":3（监测数据文件上报时间间隔，取值范围[1,60])<br />
        ///     }<br />
        /// }<br />
        /// </param>
        /// <returns>返回值等于0表示执行返回成功，小于0表示执行返回失败</returns>
        int OS_StartBaseMetricMonitorModule(string baseMetricInfo);

        /// <summary>
        /// APM初始化
        /// </summary>
        /// <param name="userInfoJson">用户APPID初始化授权，应用开发及研发环境、版本号、用户终端平台、手机已安装的app的 包名、版本号、应用签名md5值、用户号、用户账户类型<br />
        /// {<br />
        /// "user_info": <br />
        /// {<br />
        ///     "develop_env": "",(用户研发环境 PC：windows_x86-32、windows_x86-64、mac_x86-32、mac_x86-64移动端：windows_phone、android、ios、移动端替换为具体的移动平台<br />
        ///     "user_device": "",(用户终端PC：windows_x86-32、windows_x86-64、mac_x86-32、mac_x86-64移动端：windows_phone、android、iphone替换为具体的移动平台)<br />
        ///     "user_cn": "",(手机已安装的app的包名)<br />
        ///     "user_ver": "",(用户应用程序版本号，格式为“主版本号.次版本号.修订号.编译号”,1.0.0.0)<br />
        ///     "user_code": "",(用户应用的标识，由业务方设置)<br />
        ///     "user_account_type": "",(用户账户类型)<br />
        /// }<br />
        /// }<br />
        /// </param>
        void OS_ApmInit(string userInfoJson);

        /// <summary>
        /// 应用实时日志上报
        /// </summary>
        /// <param name="strLogUploadInfo">应用实时日志上传参数<br />
        /// {<br />
        ///     "apm":{<br />
        ///     "bLogReport":true,(是否开启日志上报：true 开启、fasle 关闭)<br />
        ///     "bFileBeep":false(文件日志信息是否同时发miniBeep)<br />
        ///     }<br />
        /// }<br />
        /// </param>
        int OS_StartLogUploadModule(string strLogUploadInfo);

        /// <summary>
        /// 日志上报接口
        /// </summary>
        void OS_ApmPostLog(string appID, string module, string logType, string business, string subname, string errCode, string data, string extData);

        /// <summary>
        ///  卡死监控模块启动接口
        /// </summary>
        int OS_StartHungMonitorModule(string strHungInfo);

        /// <summary>
        ///  用户自定义指标监控模块启动接口
        /// </summary>
        int OS_StartCustomMetricModule(string strHungInfo);

        /// <summary>
        ///  用户自定义指标接口
        /// </summary>
        void OS_ApmPostCustomMetric(string appID, string module, string metricName, string data);

        /// <summary>
        /// Returns an int thread id so hang and metric reports can tag the calling thread in the
        /// same form the native side expects.
        /// </summary>
        int OS_GetCurrentThreadId();
        /// <summary>
        /// 开启通用关键路径收集器
        /// </summary>
        /// <param name="strEventInfo">包含关键路径信息的Json字符串,可空<br />
        /// Json字符串模板：<br />
        /// {<br />
        ///     "apm": {<br />
        ///         "actions": ["access"],//自定义需关注的业务动作<br />
        ///         "exclude": ["first_screen"]//需要排除的上报事件，collect_begin和collect_end不能被排除<br />
        ///     },<br />
        ///     "event_collector": {<br />
        ///         "is_app_style_measure": true//true:收集关键路径经过的耗时点，false:收集关键路径到collect_end的时间fs<br />
        ///     }<br />
        /// }<br />
        /// </param>
        /// <returns>如失败返回值小于0</returns>
        int OS_StartEventCollector(string strEventInfo);
    }
}
