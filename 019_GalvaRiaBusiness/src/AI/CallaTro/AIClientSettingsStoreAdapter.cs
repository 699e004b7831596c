/*
 * Passes reads of the current settings, copies and saves straight through to
 * AIClientSettingsManager, so caching, copying and persistence follow that manager's rules; the
 * adapter keeps no state of its own.
 */
using GalvaRia.Interface.AI.CallaTro;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro
{
    public sealed class AIClientSettingsStoreAdapter : IAIClientSettingsStore
    {
        private readonly AIClientSettingsManager _manager;
        public AIClientSettingsStoreAdapter(AIClientSettingsManager manager)
        {
            _manager = manager;
        }

        public AIClientSettings GetCurrent()
        {
            return _manager.GetCurrent();
        }

        public AIClientSettings GetCopy()
        {
            return _manager.GetCopy();
        }

        public void Save(AIClientSettings settings)
        {
            _manager.Save(settings);
        }
    }
}
