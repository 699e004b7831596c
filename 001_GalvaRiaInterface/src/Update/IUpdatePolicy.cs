/*
 * Describes what a distribution channel permits for updates, with texts to show the user.
 */
namespace GalvaRia.Interface.Update;

public interface IUpdatePolicy
{
    DistributionChannel Channel { get; }

    bool SupportsSelfUpdate { get; }

    bool IsAppStoreManaged { get; }

    string UnsupportedMessage { get; }

    string SettingsStatusText { get; }

    /// <summary>
    /// Has a default body that passes both arguments to UpdatePolicy.EvaluateStrategy, so an
    /// implementer can leave it out.
    /// </summary>
    UpdatePolicyDecision Evaluate(GalvaRia.Model.Models.UpdatePackageInfo info, UpdateTriggerType trigger)
        => UpdatePolicy.EvaluateStrategy(info, trigger);
}
