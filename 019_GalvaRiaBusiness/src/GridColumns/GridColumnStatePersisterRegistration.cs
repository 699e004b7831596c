/*
 * Registers a factory that builds one persister per widget key, storing a GridColumnStateConfig as
 * a per-user JSON file whose root array is the Columns list of GridColumnState items. Register
 * wraps CreatePersister in an InstanceConfigPersisterFactory and adds that factory to the
 * registry, and each persister gets the user identity and file path as delegates.
 */
namespace GalvaRia.Business.GridColumns
{
    using GalvaRia.Business.Authentication;
    using GalvaRia.Business.Paths;
    using GalvaRia.ServiceBase.Configuration;
    using System;
    using System.Text.Json;

    /// <summary>
    /// 用户级栏位状态持久器注册。
    /// 所有 Grid 栏位状态以“帐号 + 小工具键”隔离，并复用同一份 UserData JSON 根数组配置化能力。
    /// </summary>
    public static class GridColumnStatePersisterRegistration
    {
        /// <summary>
        /// Output is written on one line, and property names bind regardless of case when read.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// 注册栏位状态持久器工厂。
        /// </summary>
        public static void Register(ConfigPersisterRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(registry);

            var factory = new InstanceConfigPersisterFactory();
            factory.Register<GridColumnStateConfig>(CreatePersister);
            registry.RegisterFactory(factory);
        }

        private static IConfigPersister CreatePersister(string widgetKey)
        {
            // Identity and path are passed as delegates rather than computed here; for widget key
            // "quote" the file name is "quote.json" and the root array property is "Columns".
            var persister = new UserJsonRootArrayConfigPersister<GridColumnStateConfig, GridColumnState>(
                widgetKey + ".json",
                "Columns",
                () => CurrentUserStorageIdentity.Require(nameof(GridColumnStateConfig)),
                identity => AppPaths.GetGridColumnStatePath(identity, widgetKey),
                SerializerOptions);

            return persister;
        }
    }
}
