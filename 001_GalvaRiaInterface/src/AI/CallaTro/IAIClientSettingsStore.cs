/*
 * Holds the client settings: reads the current instance, returns a copy, and saves a given
 * settings object.
 */
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI.CallaTro;

public interface IAIClientSettingsStore
{
    AIClientSettings GetCurrent();

    AIClientSettings GetCopy();

    void Save(AIClientSettings settings);
}
