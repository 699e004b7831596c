namespace GalvaRia.QuoteCenter.Data;

/// <summary>
/// 数据服务器分组类型
/// </summary>
internal enum DataServerGroupType
{
    /// <summary>
    /// 第2版的数据服务器
    /// </summary>
    V2,
    /// <summary>
    /// 第3版的数据服务器
    /// </summary>
    V3
}

/// <summary>
/// 数据服务器分组优先级：主用（不管是否连接成功）、备用（仅当主用的所有数据服务器连接不上时才连接备用服务器）
/// </summary>
internal enum DataServerGroupPriority
{
    /// <summary>
    /// 主用
    /// </summary>
    Primary,
    /// <summary>
    /// 备用
    /// </summary>
    Secondary
}
