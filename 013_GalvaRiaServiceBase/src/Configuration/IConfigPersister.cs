using System;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// Persists one config type for the current user.
/// </summary>
public interface IConfigPersister
{
    /// <summary>
    /// 当前 persister 负责的配置类型。
    /// ConfigService 必须校验 key 对应的类型和这里一致。
    /// </summary>
    Type ConfigType { get; }

    /// <summary>
    /// 当前 persister 实际使用的配置文件路径。
    /// 路径由当前用户存储标识决定。
    /// </summary>
    string FilePath { get; }

    /// <summary>
    /// 读取配置。
    ///
    /// 发生以下情况时返回默认配置，禁止返回 null：
    /// 1. 配置文件不存在
    /// 2. 配置文件内容为空
    /// 3. JSON 格式错误
    /// 4. ConfigType 要求根节点为数组但实际不是数组
    /// 5. JSON 无法映射到 ConfigType
    /// </summary>
    object Load();

    /// <summary>
    /// 保存配置。
    /// 保存前必须确保目录存在。
    /// 普通对象类型应使用 GalvaRia.Util.JsonHelper.SaveJsonFileAllType 保存。
    /// </summary>
    void Save(object config);
}
