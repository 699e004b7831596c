using GalvaRia.Interface.AI.CallaTro;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// Exposes CallaTroRuntimeSettingsManager through ICallaTroRuntimeSettingsStore; GetCurrent
    /// returns the shared cached instance, and GetCopy returns a detached copy.
    /// </summary>
    public sealed class CallaTroRuntimeSettingsStoreAdapter : ICallaTroRuntimeSettingsStore
    {
        private readonly CallaTroRuntimeSettingsManager _manager;
        public CallaTroRuntimeSettingsStoreAdapter(CallaTroRuntimeSettingsManager manager)
        {
            _manager = manager;
        }

        public CallaTroRuntimeSettings GetCurrent()
        {
            return _manager.GetCurrent();
        }

        public CallaTroRuntimeSettings GetCopy()
        {
            return _manager.GetCopy();
        }

        public void Save(CallaTroRuntimeSettings settings)
        {
            _manager.Save(settings);
        }
    }
}
