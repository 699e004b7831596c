// STUB (stubs/): the account menu's balance ports. The first commit names no server endpoint for
// the points balance or the free-quota share, so both reads answer "unknown" (null) and the menu
// shows no figure. Recharge opens the SuperCode settings/recharge route, which the host-control
// protocol does name. Replace the two reads once the billing endpoints are known.
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshAccountMenuPorts(
    HostControlSession session,
    HostControlLaunchIdentity owner,
    IHostControlHttpTransport http,
    IHostControlCookie cookie)
{
    private readonly HostControlSession _session = session;
    private readonly HostControlLaunchIdentity _owner = owner;

    public Task<decimal?> ReadPointsAsync(CancellationToken token) => Task.FromResult<decimal?>(null);

    public Task<double?> ReadQuotaPercentAsync(CancellationToken token) => Task.FromResult<double?>(null);

    /// <summary>False when the launch is no longer the signed-in one.</summary>
    public Task<bool> OpenRechargeAsync()
    {
        if (!_session.IsCurrentLaunch(_owner)) return Task.FromResult(false);
        _session.RequestRoute("settings/recharge");
        return Task.FromResult(true);
    }
}
