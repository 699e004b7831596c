/*
 * Registers how GridColumnStateConfig is persisted. Register wraps CreatePersister in an instance
 * factory and adds that factory to the registry, which later calls CreatePersister with a widget
 * key to build a persister for that widget.
 */
using System;
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.ServiceBase.Configuration;

namespace GalvaRia.Business.GridColumns
{
    /// <summary>
    /// 列状态持久化注册.
    /// 把 <see cref="GridColumnStateConfig"/> 的持久化策略注册到 <see cref="ConfigPersisterRegistry"/>.
    /// </summary>
    public static class GridColumnStatePersisterRegistration
    {
        /// <summary>
        /// JSON 序列化选项
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// 注册持久化工厂
        /// </summary>
        /// <param name="registry">配置持久化注册表</param>
        public static void Register(ConfigPersisterRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(registry);

            var factory = new InstanceConfigPersisterFactory();
            factory.Register<GridColumnStateConfig>(CreatePersister);

            registry.RegisterFactory(factory);
        }

        /// <summary>
        /// 创建持久化器
        /// </summary>
        private static IConfigPersister CreatePersister(string widgetKey)
        {
            // Each widget gets its own file named after its key, stored under a per-user path. The
            // user identity comes through a delegate, so Require runs only when the persister
            // invokes it, not at registration. The shared options read property names
            // case-insensitively and write compact JSON.
            return new UserJsonRootArrayConfigPersister<GridColumnStateConfig, GridColumnState>(
                widgetKey + ".json",
                key: "Columns",
                currentUserStorageIdentityProvider: () => CurrentUserStorageIdentity.Require(nameof(GridColumnStateConfig)),
                pathFactory: (string identity) => AppPaths.GetGridColumnStatePath(identity, widgetKey),
                options: SerializerOptions);
        }
    }
}
