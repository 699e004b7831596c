/*
 * Coordinates update checks by trigger. It offers a check that returns package info, a check that
 * prompts the user, and a background variant. It also exposes availability state and a change
 * event.
 */
namespace GalvaRia.Interface.Update;

public interface IUpdateFlowCoordinator
{
    bool IsSupported { get; }

    bool HasAvailableUpdate { get; }

    string? AvailableVersion { get; }

    event EventHandler? AvailabilityChanged;

    Task<Model.ResultInfo<Model.Models.UpdatePackageInfo>> CheckAvailabilityAsync(UpdateTriggerType trigger);

    Task CheckAndPromptAsync(UpdateTriggerType trigger);

    void CheckAndPromptInBackground(UpdateTriggerType trigger);
}
