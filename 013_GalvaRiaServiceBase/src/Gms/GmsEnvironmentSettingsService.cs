/*
 * Forwards snapshot reads, environment changes and server-info loads unchanged to a config store
 * built from the runtime environment.
 */
using GalvaRia.Model.Gms;
using GalvaRia.Interface.Gms;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// GMS 可操作环境配置服务。
/// </summary>
public sealed class GmsEnvironmentSettingsService : IGmsEnvironmentSettingsService
{
    private readonly GmsConfigStore _configStore;

    /// <summary>
    /// 初始化 GMS 环境配置服务。
    /// </summary>
    public GmsEnvironmentSettingsService(IGmsRuntimeEnvironment runtimeEnvironment)
    {
        ArgumentNullException.ThrowIfNull(runtimeEnvironment);

        _configStore = new GmsConfigStore(runtimeEnvironment);
    }

    /// <inheritdoc />
    public GmsEnvironmentSnapshot GetSnapshot()
    {
        return _configStore.LoadSnapshot();
    }

    /// <inheritdoc />
    public GmsEnvironmentSnapshot SetEnvironment(GmsEnvironment environment)
    {
        // Returns the snapshot that the store produces for the saved environment.
        return _configStore.SaveEnvironment(environment);
    }

    /// <inheritdoc />
    public GmsServerInfo LoadServerInfo()
    {
        // GmsChannelService calls this on every start, so an environment change applies at the
        // next start.
        return _configStore.LoadServerInfo();
    }
}
