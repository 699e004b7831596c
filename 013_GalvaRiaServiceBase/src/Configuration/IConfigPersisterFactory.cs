namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// Produces persisters for keys resolved at run time.
/// </summary>
public interface IConfigPersisterFactory
{
    /// <summary>
    /// 判断当前工厂是否能够处理指定 key。
    /// 不得抛出「无规则」之类的业务异常，返回 false 表示本工厂不承诺处理该 key。
    /// </summary>
    bool CanCreate(string configKey);

    /// <summary>
    /// 创建对应的持久化器。
    /// 允许抛出配置格式非法等真正的运行时错误。
    /// 返回值不得为 null。
    /// </summary>
    IConfigPersister Create(string configKey);
}
