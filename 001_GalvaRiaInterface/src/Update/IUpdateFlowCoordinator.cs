/*
 * Runs the update flow: Snapshot and StateChanged report progress, while HasAvailableUpdate,
 * AvailableVersion and AvailabilityChanged report what is available. CheckAvailabilityAsync
 * returns the package, and CheckAndPromptInBackground is the only check that returns void.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Update;

public interface IUpdateFlowCoordinator
{
    bool IsSupported { get; }

    UpdateFlowSnapshot Snapshot { get; }

    event EventHandler? StateChanged;

    Task InstallPendingAsync();

    bool HasAvailableUpdate { get; }

    string AvailableVersion { get; }

    event EventHandler? AvailabilityChanged;

    Task<ResultInfo<UpdatePackageInfo>> CheckAvailabilityAsync(UpdateTriggerType trigger);

    Task CheckAndPromptAsync(UpdateTriggerType trigger);

    void CheckAndPromptInBackground(UpdateTriggerType trigger);
}
