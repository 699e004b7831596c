/*
 * Keeps the GMS settings in one JSON file, at the path the runtime environment gives, and turns
 * them into either the page snapshot or the server list. Every read goes through
 * LoadOrCreateConfig. It returns the file contents only when they pass IsValid; otherwise it
 * writes the production defaults and returns those, so callers always get at least one name and
 * one site. SaveEnvironment does not merge: it rebuilds the whole config from the built-in host
 * and port for the chosen environment and overwrites the file.
 */
using GalvaRia.Interface.Gms;
using GalvaRia.Logging;
using GalvaRia.Model.Gms;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// 负责加载、持久化和转换 GMS 配置文件，统一处理默认环境与服务地址格式。
/// </summary>
internal sealed class GmsConfigStore
{
    private readonly IGmsRuntimeEnvironment _runtimeEnvironment;

    /// <summary>
    /// 初始化 GMS 配置存储。
    /// </summary>
    public GmsConfigStore(IGmsRuntimeEnvironment runtimeEnvironment)
    {
        _runtimeEnvironment = runtimeEnvironment;
    }

    /// <summary>
    /// 读取并返回页面展示所需的环境快照；若配置缺失或损坏则自动回退到默认生产配置。
    /// </summary>
    public GmsEnvironmentSnapshot LoadSnapshot()
    {
        return ToSnapshot(LoadOrCreateConfig());
    }

    /// <summary>
    /// 保存管理员选择的环境配置；若目标环境未变化也照常落盘，便于页面端以统一快照刷新状态。
    /// </summary>
    public GmsEnvironmentSnapshot SaveEnvironment(GmsEnvironment environment)
    {
        // Rejects numeric values outside the enum, such as (GmsEnvironment)99, before anything is
        // written, so an invalid choice leaves the existing file untouched.
        if (!Enum.IsDefined(environment))
        {
            throw new ArgumentOutOfRangeException(nameof(environment), environment, "不支持的 GMS 环境。");
        }

        // The file is replaced with the fixed defaults for this environment, so any extra server
        // names or sites in the old file do not survive a save.
        var config = CreateEnvironmentConfig(environment);
        SaveConfig(config);
        var snapshot = ToSnapshot(config);
        LogHelper.Quote.LogInfo($"[GMS] Environment saved. environment={snapshot.Environment}, endpoint={snapshot.Endpoint}, appId={snapshot.AppId}");
        return snapshot;
    }

    /// <summary>
    /// 读取当前配置并返回服务器信息对象。
    /// </summary>
    public GmsServerInfo LoadServerInfo()
    {
        return ToServerInfo(LoadOrCreateConfig());
    }

    /// <summary>
    /// 读取现有配置文件；若文件不存在、格式非法或字段不完整，则重建为生产环境默认配置。
    /// </summary>
    private GmsConfigModel LoadOrCreateConfig()
    {
        var path = _runtimeEnvironment.ConfigFilePath;
        // The file is used only if it reads, deserializes to a non-null model and passes IsValid;
        // a file with, say, port 0 or an empty site list is treated as invalid.
        if (JsonHelper.TryReadJsonFileData(path, out GmsConfigModel? config) && config != null && IsValid(config))
        {
            return config;
        }

        // A missing file is the normal first run and is not logged as an error; only an existing
        // but rejected file is.
        if (File.Exists(path))
        {
            LogHelper.Quote.LogError($"[GMS] Config is unreadable or invalid, fallback to production. path={path}");
        }

        var defaultConfig = CreateEnvironmentConfig(GmsEnvironment.Production);
        // Writing the defaults back replaces the rejected file, so the next load reads a valid
        // config instead of falling back again.
        SaveConfig(defaultConfig);
        LogHelper.Quote.LogInfo(
            $"[GMS] Default config created. path={path}, host=push.gms.example, port=9000");
        return defaultConfig;
    }

    /// <summary>
    /// 将当前内存配置写入 json 文件。
    /// </summary>
    private void SaveConfig(GmsConfigModel config)
    {
        var path = _runtimeEnvironment.ConfigFilePath;
        var directory = Path.GetDirectoryName(path);
        // For a bare file name GetDirectoryName yields an empty directory, so nothing is created
        // and the file lands relative to the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        JsonHelper.SaveJsonFile(config, path);
    }

    /// <summary>
    /// 按目标环境构造默认配置。
    /// </summary>
    private static GmsConfigModel CreateEnvironmentConfig(GmsEnvironment environment)
    {
        var (host, port) = environment switch
        {
            GmsEnvironment.Production => ("push.gms.example", 9000),
            GmsEnvironment.Test => ("10.217.0.107", 80),
            _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, "不支持的 GMS 环境。")
        };

        return new GmsConfigModel
        {
            Environment = environment,
            ServerNames = ["drawline_client_sync"],
            ServerSites =
            [
                new GmsConfigSite
                {
                    IPAddress = host,
                    Port = port
                }
            ]
        };
    }

    /// <summary>
    /// 校验配置字段是否完整，避免页面显示为空或运行时拿到无效服务地址。
    /// </summary>
    private static bool IsValid(GmsConfigModel config)
    {
        // Ports must lie in 1 to 65535, and every name and host must be non-blank; a single bad
        // site rejects the whole file.
        return Enum.IsDefined(typeof(GmsEnvironment), config.Environment) &&
               config.ServerNames is { Count: > 0 } &&
               config.ServerNames.All(name => !string.IsNullOrWhiteSpace(name)) &&
               config.ServerSites is { Count: > 0 } &&
               config.ServerSites.All(site => site is not null &&
                                              !string.IsNullOrWhiteSpace(site.IPAddress) &&
                                              site.Port is > 0 and <= 65535);
    }

    /// <summary>
    /// 把底层配置映射为页面可消费的当前环境快照，保留当前端点与默认 AppId。
    /// </summary>
    private static GmsEnvironmentSnapshot ToSnapshot(GmsConfigModel config)
    {
        // Index 0 is present because configs come either through IsValid, which requires at least
        // one site, or from CreateEnvironmentConfig, which builds exactly one; any later sites do
        // not appear in the snapshot.
        var site = config.ServerSites[0];
        return new GmsEnvironmentSnapshot(
            config.Environment,
            site.IPAddress,
            site.Port,
            GmsProtocolDefaults.AppId);
    }

    /// <summary>
    /// 把基础配置转换为服务器名称与站点对象集合。
    /// </summary>
    private static GmsServerInfo ToServerInfo(GmsConfigModel config)
    {
        var serverInfo = new GmsServerInfo();
        foreach (var serverName in config.ServerNames)
        {
            serverInfo.ServerList.Add(new GmsServerName
            {
                Name = serverName
            });
        }

        foreach (var site in config.ServerSites)
        {
            serverInfo.Sites.Add(new GmsSite
            {
                Host = site.IPAddress,
                Port = site.Port
            });
        }

        return serverInfo;
    }
}
