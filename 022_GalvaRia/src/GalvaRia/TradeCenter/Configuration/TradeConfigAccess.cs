/*
 * Reads trade configuration through the service locator. TryGet returns null, rather than calling
 * the accessor, while the config service is absent or not yet initialized.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.TradeCenter.Configuration;

internal static class TradeConfigAccess
{
    internal static bool IsReady =>
        ServiceLocator.TryGetService<IConfigService>()?.IsInitialized ?? false;

    internal static IConfigAccessor Accessor =>
        ServiceLocator.GetService<IConfigAccessor>();

    internal static TConfig TryGet<TConfig>(string instanceName = null)
        where TConfig : class
    {
        return IsReady ? Accessor.Get<TConfig>(instanceName) : null;
    }
}
