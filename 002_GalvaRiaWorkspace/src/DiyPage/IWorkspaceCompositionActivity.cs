using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GalvaRia.Interface.Capabilities.Ports;
namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Stabilizes generated activity labels without making the dashboard scan every binding.
/// </summary>
public interface IWorkspaceCompositionActivity
{
    /// <summary>
    /// Every member is keyed by the binding id string, so queueing, busy checks, state lookup and
    /// completion must use the same id.
    /// </summary>
    void EnqueueBindingRemoved(string bindingId);

    bool TryEnqueueRegeneration(string bindingId);

    bool IsBusy(string bindingId);

    WorkspaceCompositionBindingRuntimeState GetRuntimeState(string bindingId);

    void ReplaceRuntimeStates(IReadOnlyList<WorkspaceCompositionBindingRuntimeState> states);

    void Complete(string bindingId);

    void Clear();
}
