/*
 * Defines the per-user lock state for drawing alerts and registers its JSON persister. Register
 * hands the registry the file name, a lookup of the current user's storage identity, the path
 * resolver and a factory for the default config.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.ServiceBase.Configuration;

namespace GalvaRia.Business.CloudWarn;

/// <summary>
/// 画线预警锁定状态（用户级）。键为 "市场:代码:预警Id"，只保存已锁定的项。
/// </summary>
public sealed class CloudWarnLineLockStateConfig
{
    public Dictionary<string, bool>? LockedWarnings { get; set; }
}

/// <summary>
/// 注册画线预警锁定状态的持久器，文件在当前用户的 cloud-warn 目录下。
/// </summary>
public static class CloudWarnLineLockStatePersisterRegistration
{
    public static void Register(ConfigPersisterRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        // The default config starts empty, with keys compared ignoring case.
        registry.RegisterPersister(new UserJsonConfigPersister<CloudWarnLineLockStateConfig>(
            "cloud-warn-line-lock-state.json",
            () => CurrentUserStorageIdentity.Require(nameof(CloudWarnLineLockStateConfig)),
            AppPaths.GetCloudWarnLineLockStatePath,
            () => new CloudWarnLineLockStateConfig { LockedWarnings = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase) }));
    }
}
