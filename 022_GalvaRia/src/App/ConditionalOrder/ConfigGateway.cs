/*
 * Reads typed configuration through the service locator; GetConfig returns null until an
 * IConfigService is registered and reports itself initialized, so it never reaches the accessor
 * too early.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.ServiceBase.Infrastructure;

namespace App.ConditionalOrder;

internal static class ConfigGateway
{
    internal static bool IsReady =>
        ServiceLocator.TryGetService<IConfigService>()?.IsInitialized ?? false;

    internal static IConfigAccessor Accessor =>
        ServiceLocator.GetService<IConfigAccessor>();

    internal static TConfig? GetConfig<TConfig>(string? instanceName = null) where TConfig : class
    {
        if (!IsReady)
        {
            return null;
        }

        return Accessor.Get<TConfig>(instanceName);
    }
}
