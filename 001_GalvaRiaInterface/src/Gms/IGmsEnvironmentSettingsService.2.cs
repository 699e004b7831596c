/*
 * Reads and sets the GMS environment, returning snapshots, and loads server info.
 */
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

public interface IGmsEnvironmentSettingsService
{
    GmsEnvironmentSnapshot GetSnapshot();

    GmsEnvironmentSnapshot SetEnvironment(GmsEnvironment environment);

    GmsServerInfo LoadServerInfo();
}
