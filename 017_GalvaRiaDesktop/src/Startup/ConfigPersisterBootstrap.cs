/*
 * Builds the configuration persister registry at startup. It creates an empty
 * ConfigPersisterRegistry, lets four registration classes add their persisters to it in the order
 * listed, and returns the filled registry.
 */
using GalvaRia.Business.CloudWarn;
using GalvaRia.Business.GridColumns;
using GalvaRia.Business.TradeSettings;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.Configuration;

namespace GalvaRia.Desktop.Startup
{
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
}
