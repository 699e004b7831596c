/*
 * Produces snapshots of the AI's view of the workspace (current page, security, tabs, available
 * pages and widgets) from an optional workspace host. When both the host and a UI dispatch port
 * are given, the snapshot is built on the UI thread and the caller blocks until it finishes.
 * Without a host, every host-derived field falls back to null or an empty default.
 */
using System.Collections.Generic;
using System.Threading;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Business.AI;

public sealed class DefaultAIContextProvider : IAIContextProvider
{
    private readonly IAIWorkspaceHost? _workspaceHost;
    private readonly IUiThreadDispatchPort? _uiThreadDispatchPort;
    /// <summary>
    /// Shared across calls; Interlocked.Increment gives each snapshot from this instance a
    /// distinct, increasing revision, starting at 1.
    /// </summary>
    private long _revision;

    public DefaultAIContextProvider(
        IAIWorkspaceHost? workspaceHost = null,
        IUiThreadDispatchPort? uiThreadDispatchPort = null)
    {
        _workspaceHost = workspaceHost;
        _uiThreadDispatchPort = uiThreadDispatchPort;
    }

    public AIContextSnapshot GetCurrent(string? pageKey = null)
    {
        // A host without a dispatcher is read directly on the calling thread, as is the case with
        // no host.
        if (_workspaceHost is not null && _uiThreadDispatchPort is not null)
        {
            return _uiThreadDispatchPort
                .InvokeAsync(
                    () => BuildSnapshot(pageKey),
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        return BuildSnapshot(pageKey);
    }

    private AIContextSnapshot BuildSnapshot(string? pageKey)
    {
        // An explicit page key wins, then the host's current page, and "合约" is used otherwise; the
        // displayed-widgets query gets the raw pageKey, which may be null. Tabs come only from a
        // host that also reports its page path.
        var pagePath = (_workspaceHost as IAIWorkspacePagePathHost)?.CurrentPagePath;
        return new AIContextSnapshot
        {
            SnapshotId = Guid.NewGuid().ToString("N"),
            Revision = Interlocked.Increment(ref _revision),
            ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            CurrentPageKey = !string.IsNullOrWhiteSpace(pageKey)
                ? pageKey!
                : _workspaceHost?.CurrentPageKey ?? "合约",
            CurrentSecurityCode = _workspaceHost?.CurrentSecurityCode,
            CurrentSecurityName = _workspaceHost?.CurrentSecurityName,
            CurrentSecurity = _workspaceHost?.CurrentSecurity,
            CurrentPrimaryTab = pagePath?.PrimaryTab,
            CurrentSecondaryTab = pagePath?.SecondaryTab,
            AvailablePageKeys = _workspaceHost?.GetAvailablePageKeys()
                ?? System.Array.Empty<string>(),
            AvailableWidgetKeys = new List<string>(
                AIWidgetCatalog.All.Keys),
            WidgetDisplayNames = AIWidgetCatalog.All,
            DisplayedWidgetsJson = _workspaceHost?
                .GetDisplayedWidgetsSnapshot(pageKey),
        };
    }
}
