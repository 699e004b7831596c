/*
 * Reads and switches the HDP daemon environment asynchronously. Both calls return an environment
 * snapshot.
 */
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>顶层调试能力使用的 HDP 后台环境切换接口。</summary>
public interface IHdpDaemonEnvironmentService
{
    Task<HdpDaemonEnvironmentSnapshot> GetEnvironmentAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The setter returns a snapshot too, so callers get a result without making a separate read.
    /// </summary>
    Task<HdpDaemonEnvironmentSnapshot> SetEnvironmentAsync(
        HdpDaemonEnvironment configuration,
        CancellationToken cancellationToken);
}
