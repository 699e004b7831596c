/*
 * Reads version info and agent settings, and saves agent settings, all asynchronously. Each call
 * takes an optional cancellation token that defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI.CallaTro;

public interface ICallaTroAgentSettingsService
{
    Task<CallaTroVersionInfo> GetVersionAsync(CancellationToken cancellationToken = default);

    Task<CallaTroAgentSettings> GetAgentSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Save returns a settings object instead of nothing, so the caller gets back whatever the
    /// service hands over after saving.
    /// </summary>
    Task<CallaTroAgentSettings> SaveAgentSettingsAsync(CallaTroAgentSettings settings,
        CancellationToken cancellationToken = default);
}
