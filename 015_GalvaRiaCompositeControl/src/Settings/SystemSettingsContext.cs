using System;

namespace GalvaRia.CompositeControl.Settings
{
    /// <summary>
    /// 系统全局设置的跨程序集入口。
    /// 主程序在创建 UI 对象前注册实现，设置页只依赖这里的稳定动作，避免反向引用主程序导致项目循环依赖。
    /// </summary>
    public static class SystemSettingsContext
    {
        /// <summary>
        /// 获取或设置请求重置主程序框架布局的动作。
        /// </summary>
        public static Action? ContractPageLayoutResetRequested { get; set; }
    }
}
