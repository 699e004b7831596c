/*
 * Creates one config persister registry at startup and has four business areas register their
 * persisters into it, in a fixed order, before returning it.
 */
using GalvaRia.Business.CloudWarn;
using GalvaRia.Business.GridColumns;
using GalvaRia.Business.TradeSettings;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.Configuration;

namespace GalvaRia.FenvoTix.Desktop.Startup;

internal static class ConfigPersisterBootstrap
{
    internal static ConfigPersisterRegistry CreateRegistry()
    {
        var configPersisterRegistry = new ConfigPersisterRegistry();

        CloudWarnLineLockStatePersisterRegistration.Register(configPersisterRegistry);
        TradeSettingsPersisterRegistration.Register(configPersisterRegistry);
        TradeCenterPersisterRegistration.Register(configPersisterRegistry);
        GridColumnStatePersisterRegistration.Register(configPersisterRegistry);

        return configPersisterRegistry;
    }
}
