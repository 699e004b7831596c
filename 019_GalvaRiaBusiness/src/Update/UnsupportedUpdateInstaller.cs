using GalvaRia.Interface.Update;
using GalvaRia.Model;

namespace GalvaRia.Business.Update;

/// <summary>
/// 当前平台不支持自动安装时返回显式失败。
/// </summary>
public sealed class UnsupportedUpdateInstaller : IUpdateInstaller
{
    /// <inheritdoc />
    public Task<ResultInfo> LaunchAsync(UpdateInstallRequest request)
        => Task.FromResult(new ResultInfo(-1, "当前平台暂不支持自动安装"));
}
