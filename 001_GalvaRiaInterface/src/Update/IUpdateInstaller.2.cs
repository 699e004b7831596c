/*
 * Starts installing an update from a request and returns a result.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Update;

public interface IUpdateInstaller
{
    Task<ResultInfo> LaunchAsync(UpdateInstallRequest request);
}
