using System;

namespace GalvaRia.Business.FeatureSwitches;

/// <summary>
/// 功能开关配置，来自接口 function_switch
/// </summary>
public class OperationConfig
{
    /// <summary>
    /// 显示名
    /// </summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// 开关类型
    /// </summary>
    public string Type { get; set; }
    /// <summary>
    /// 是否可用
    /// </summary>
    public int IsAvailable { get; set; }
    /// <summary>
    /// 链接地址或备用值
    /// </summary>
    public string Value { get; set; }
}
