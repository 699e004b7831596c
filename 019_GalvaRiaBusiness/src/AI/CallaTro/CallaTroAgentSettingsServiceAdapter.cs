/*
 * Lets code written against the settings-service interface reach the CallaTro API without knowing
 * the concrete class; the adapter adds no validation, caching or error handling, so failures and
 * cancellation surface exactly as the API raises them.
 */
using GalvaRia.Interface.AI.CallaTro;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// Exposes CallaTroApi through ICallaTroAgentSettingsService; version, agent settings reads and
    /// saves go to the API unchanged, with the caller's cancellation token.
    /// </summary>
    public sealed class CallaTroAgentSettingsServiceAdapter : ICallaTroAgentSettingsService
    {
        private readonly CallaTroApi _callaTroApi;
        public CallaTroAgentSettingsServiceAdapter(CallaTroApi callaTroApi)
        {
            _callaTroApi = callaTroApi;
        }

        public Task<CallaTroVersionInfo> GetVersionAsync(CancellationToken cancellationToken = default)
        {
            return _callaTroApi.GetVersionAsync(cancellationToken);
        }

        public Task<CallaTroAgentSettings> GetAgentSettingsAsync(CancellationToken cancellationToken = default)
        {
            return _callaTroApi.GetAgentSettingsAsync(cancellationToken);
        }

        /// <summary>
        /// The API's task is returned directly, so the result the caller awaits is whatever that
        /// task yields.
        /// </summary>
        public Task<CallaTroAgentSettings> SaveAgentSettingsAsync(
            CallaTroAgentSettings settings,
            CancellationToken cancellationToken = default)
        {
            return _callaTroApi.SaveAgentSettingsAsync(settings, cancellationToken);
        }
    }
}
