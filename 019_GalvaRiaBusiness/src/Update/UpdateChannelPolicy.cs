/*
 * Turns the resolved distribution channel and the current sandbox state into update permissions
 * and user-facing texts. Only the DeveloperId channel outside an App Sandbox may update itself; a
 * MacAppStore channel or any sandbox counts as App Store managed. The sandbox variable is read on
 * every property access, while the channel comes from the injected service.
 */
using GalvaRia.Interface.Update;

namespace GalvaRia.Business.Update;

/// <summary>
/// 根据分发渠道判断是否允许客户端接管站外更新。
/// </summary>
public sealed class UpdateChannelPolicy : IUpdatePolicy
{
    private const string AppSandboxContainerId = "APP_SANDBOX_CONTAINER_ID";
    private readonly IDistributionChannelService _channelService;
    private readonly Func<string, string?> _environmentReader;

    /// <summary>
    /// 创建更新渠道策略。
    /// </summary>
    /// <param name="channelService">当前分发渠道服务。</param>
    public UpdateChannelPolicy(IDistributionChannelService channelService)
        : this(channelService, Environment.GetEnvironmentVariable)
    {
    }

    internal UpdateChannelPolicy(
        IDistributionChannelService channelService,
        Func<string, string?> environmentReader)
    {
        _channelService = channelService ?? throw new ArgumentNullException(nameof(channelService));
        _environmentReader = environmentReader;
    }

    /// <inheritdoc />
    public DistributionChannel Channel => _channelService.CurrentChannel;

    /// <inheritdoc />
    public bool SupportsSelfUpdate =>
        Channel == DistributionChannel.DeveloperId &&
        !IsRunningInAppSandbox();

    /// <inheritdoc />
    public bool IsAppStoreManaged => Channel == DistributionChannel.MacAppStore || IsRunningInAppSandbox();

    /// <inheritdoc />
    public string UnsupportedMessage => IsAppStoreManaged
        ? "当前版本由 App Store 管理更新"
        : "当前环境不支持客户端自更新（仅站外 macOS 包生效）";

    /// <inheritdoc />
    public string SettingsStatusText => IsAppStoreManaged
        ? "更新由 App Store 管理"
        : UnsupportedMessage;

    /// <summary>
    /// Example: a Development channel without the variable gives SupportsSelfUpdate false and
    /// IsAppStoreManaged false, so both UnsupportedMessage and SettingsStatusText show the generic
    /// unsupported text.
    /// </summary>
    private bool IsRunningInAppSandbox()
    {
        return !string.IsNullOrWhiteSpace(_environmentReader(AppSandboxContainerId));
    }
}
