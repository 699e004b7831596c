using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// GMS 环境设置服务接口。
/// </summary>
public interface IGmsEnvironmentSettingsService
{
    /// <summary>
    /// 获取当前 GMS 环境快照。
    /// </summary>
    GmsEnvironmentSnapshot GetSnapshot();

    /// <summary>
    /// 切换 GMS 环境。
    /// </summary>
    GmsEnvironmentSnapshot SetEnvironment(GmsEnvironment environment);

    /// <summary>
    /// 加载服务端连接信息。
    /// </summary>
    GmsServerInfo LoadServerInfo();
}
