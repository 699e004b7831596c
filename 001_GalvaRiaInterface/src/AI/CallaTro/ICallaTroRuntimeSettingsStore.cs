/*
 * Same read-current, read-copy and save shape as the client settings store, applied to runtime
 * settings.
 */
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI.CallaTro;

public interface ICallaTroRuntimeSettingsStore
{
    CallaTroRuntimeSettings GetCurrent();

    CallaTroRuntimeSettings GetCopy();

    void Save(CallaTroRuntimeSettings settings);
}
