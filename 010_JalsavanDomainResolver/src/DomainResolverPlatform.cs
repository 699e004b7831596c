using System;

namespace Jalsavan.DomainResolver
{
    /// <summary>
    /// 跨平台接口
    /// </summary>
    public sealed class DomainResolverPlatform
    {
        /// <summary>
        /// 设置域名替换开关
        /// </summary>
        /// <param name="hostOverrideEnabledState"></param>
        public void OS_SetHostOverrideEnabledState(HostOverrideEnabledState hostOverrideEnabledState)
        {
            JalnoMex.SetHostOverrideEnabledState(hostOverrideEnabledState);
        }
        /// <summary>
        /// 从服务器获取域名替换配置
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appVersion"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public AcquireHostConfigurationResult OS_AcquireHostConfiguration(IntPtr appId, IntPtr appVersion, IntPtr userId)
        {
            // appId and appVersion must be non-zero pointers to ANSI strings; userId may be zero.
            return JalnoMex.AcquireHostConfiguration(appId, appVersion, userId);
        }
        /// <summary>
        /// 获取替换后的域名
        /// </summary>
        /// <param name="originalURL"></param>
        /// <returns></returns>
        public IntPtr OS_GetOverrideURL(IntPtr originalURL)
        {
            // The result is an unmanaged copy that must be passed to OS_FreeReturnedData. A zero
            // input gives zero.
            return JalnoMex.GetOverrideURL(originalURL);
        }


        /// <summary>
        /// 释放 OS_GetOverrideURL 返回的数据
        /// </summary>
        /// <param name="data"></param>
        public void OS_FreeReturnedData(IntPtr data)
        {
            JalnoMex.FreeReturnedData(data);
        }
    }
}
