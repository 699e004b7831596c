/*
 * Exposes a proxy port, an emergency flag and a RouteChanged event. Initialization, applying a
 * policy and looking up the HDP HTTP route are asynchronous, the route may be null, and the
 * service is disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Events.Network;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Network;

public interface IWebViewDohService : IDisposable
{
    int ProxyPort { get; }
    bool IsEmergencyActive { get; }
    event Action? RouteChanged;

    Task InitializeAsync();
    Task<bool> ApplyCommandAsync(WebViewDohPolicyReceivedEvent policy, CancellationToken cancellationToken);
    Task<HdpHttpEmergencyRoute?> GetHdpHttpRouteAsync(string scope, CancellationToken cancellationToken);
}
