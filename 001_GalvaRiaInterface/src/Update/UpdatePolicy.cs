using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Update;

/// <summary>
/// How an available package is offered: its strategy, whether it must be installed and whether
/// the server named a strategy at all.
/// </summary>
public sealed record UpdatePolicyDecision(UpdatePackageStrategy Strategy, bool IsRequired, bool WasConfigured);

/// <summary>
/// Default update policy, used when no channel policy is registered: no self-update, and the
/// package's own strategy (silent / force / violent, otherwise normal) decides how it is offered.
/// </summary>
public sealed class UpdatePolicy : IUpdatePolicy
{
    public DistributionChannel Channel => DistributionChannel.Development;

    public bool SupportsSelfUpdate => false;

    public bool IsAppStoreManaged => false;

    public string UnsupportedMessage => "当前版本不支持自动更新";

    public string SettingsStatusText => UnsupportedMessage;

    public UpdatePolicyDecision Evaluate(UpdatePackageInfo info, UpdateTriggerType trigger) => EvaluateStrategy(info, trigger);

    internal static UpdatePolicyDecision EvaluateStrategy(UpdatePackageInfo info, UpdateTriggerType trigger)
    {
        ArgumentNullException.ThrowIfNull(info);
        var raw = info.package_strategy?.Trim().ToLowerInvariant();
        var strategy = raw switch
        {
            "silent" => UpdatePackageStrategy.Silent,
            "force" => UpdatePackageStrategy.Force,
            "violent" => UpdatePackageStrategy.Violent,
            _ => UpdatePackageStrategy.Normal
        };
        return new UpdatePolicyDecision(
            strategy,
            strategy is UpdatePackageStrategy.Force or UpdatePackageStrategy.Violent,
            !string.IsNullOrEmpty(raw));
    }
}
