/*
 * Installer for platforms without automatic installation: each launch completes at once with code
 * -1 and a fixed message, and nothing is started.
 */
using System.Threading.Tasks;
using GalvaRia.Interface.Update;
using GalvaRia.Model;

namespace GalvaRia.Business.Update
{
    public sealed class UnsupportedUpdateInstaller : IUpdateInstaller
    {
        public Task<ResultInfo> LaunchAsync(UpdateInstallRequest request)
            => Task.FromResult(new ResultInfo(-1, "当前平台暂不支持自动安装"));
    }
}
