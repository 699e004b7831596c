using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.Product.Shell;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

// Finds offline plugin routes before account epoch enumeration; revalidates after catalog,
// DOM, or site-registry changes, then restores just before terminal pageChanged and unwinds
// the route selection once.
internal sealed class DshPluginRouteRecovery : IDisposable
{
    private readonly AiShellWindow _shell;
    private readonly HostControlExternalSite.PluginSites _sites;
    private readonly Func<long, Control?> _readyDocument;
    private Selection? _selection;
    private IDisposable? _deadline;
    private HostControlLaunchIdentity? _launch;

    internal DshPluginRouteRecovery(AiShellWindow shell,
        HostControlExternalSite.PluginSites sites,
        Func<long, Control?> readyDocument)
    {
        _shell = shell;
        _sites = sites;
        _readyDocument = readyDocument;
        shell.RailPluginCatalogChanged += OnCatalogChanged;
        shell.WebNavigationCancelled += OnWebNavigationCancelled;
        sites.Reconciled += OnReconciled;
    }

    // Any host-initiated plugin request must be visible to lifecycle recovery. Before
    // confirmation its displayed site and owner-control version are uncommitted input.
    internal RouteObservation? ObserveRouteRequest(string route, long epoch)
    {
        // Non-plugin routes yield null, which CaptureBeforeRestart treats as no confirmation.
        if (!AiShellPages.IsPluginPage(route)) return null;
        return new RouteObservation(route, epoch, _sites.ObservePresentation(),
            _shell.PluginPageSelectionVersion);
    }

    internal void CaptureBeforeRestart(long epoch, string reportedRoute,
        RouteObservation? confirmed)
    {
        // A capture for any epoch other than the current launch's stops recovery entirely,
        // including the launch.
        if (_launch?.AccountEpoch != epoch) { Stop(); return; }
        var current = _selection;
        // A selection that is still current survives repeated captures, so its timer and
        // reservation are not restarted.
        if (current is not null && IsCurrent(current)) return;
        ClearSelection();
        // A selection recorded for the reloaded document can be stale after the catalog is
        // refreshed. Only the exact pageChanged observation, which this shell
        // has itself produced into a loaded Copilot document, is authoritative.
        if (confirmed is not { } candidate || candidate.Epoch != epoch
            || candidate.Page != reportedRoute || candidate.Page != _shell.ActiveShellPage
            || _shell.LayoutMode != "aiExpanded"
            || candidate.SelectionVersion != _shell.PluginPageSelectionVersion
            || _readyDocument(epoch) is null || !_shell.HasRailPlugin(candidate.Page)
            || _sites.GetDisplayedRegistration(epoch, candidate.Baseline)
                is not { } registration) return;
        var selection = new Selection(candidate.Page, registration, candidate.SelectionVersion,
            _shell.WebWorkspaceCopilotVisible);
        _selection = selection;
        // Closing and replacing the body host restores the native shell below Copilot to a
        // deterministic state, and restoring the Copilot page rebuilds it. Reserve the
        // body lock here; success leaves the active document loaded and ready.
        _shell.ReservePluginPageRestore(selection.Page);
        // The timer clears only the selection it was created for. A newer capture is untouched by
        // it.
        _deadline = DispatcherTimer.RunOnce(() =>
        { if (ReferenceEquals(_selection, selection)) ClearSelection(); },
            HostControlExternalSite.PluginSites.TakeoverTimeout);
    }

    internal void StartLaunch(HostControlLaunchIdentity launch)
    {
        // A fresh AI-enter inside the timeout restarts the confirmation lifetime so it is not
        // inherited from the initiating account action.
        if (_launch is null || launch.AccountKey is null || _launch.AccountKey != launch.AccountKey
            || launch.AccountEpoch <= _launch.AccountEpoch)
            ClearSelection();
        _launch = launch;
        // Each enumeration has independent registry and CDP terminal state. Keep the route
        // and Copilot repair until this epoch observes the catalog and a fresh trusted site.
        if (_selection is not { } selection) return;
        // Per-epoch progress is reset, so this epoch must see the catalog and a fresh registration
        // again before dispatch.
        selection.CatalogSeen = false;
        selection.Registration = null;
        selection.Document = null;
        // Keep the restored Copilot body locked during the whole enumeration. The owner lock
        // lifetime itself is independently bounded by the offline validation deadline.
        _shell.ReservePluginPageRestore(selection.Page);
    }

    // A selected route that naturally settles offline can be captured once; refreshing the
    // catalog can synthesize a new empty plugin document which is not eligible here.
    internal Selection? DispatchedSelection(string page)
    {
        // Returns a selection only after dispatch assigned a document and while the restore is
        // still pending for the same version.
        if (_selection is not { Document: not null } selection || selection.Page != page
            || !IsCurrent(selection) || !_shell.IsPluginRestorePending(page, selection.Version))
            return null;
        return selection;
    }

    internal bool CanConfirm(Selection attempt)
    {
        if (!ReferenceEquals(attempt, _selection) || _selection is not { } selection
            || _launch is not { } launch || !IsCurrent(selection) || !_shell.IsPluginRestorePending(selection.Page, selection.Version)
            || !selection.CatalogSeen || !_shell.HasRailPlugin(selection.Page)
            || selection.Document is null || selection.Document != _readyDocument(launch.AccountEpoch))
            return false;
        // Compared by reference, so a re-registration after reconciliation fails confirmation even
        // if its fields match.
        return ReferenceEquals(_sites.GetRegistration(launch.AccountEpoch, selection.Site.Site), selection.Registration);
    }

    internal void Complete(Selection attempt)
    {
        // Stale attempts are ignored, so they cannot clear a newer selection.
        if (ReferenceEquals(attempt, _selection)) ClearSelection();
    }

    internal void OnDocumentReady() => ScheduleDispatch();

    internal void Stop(long throughEpoch = long.MaxValue)
    {
        // Launches newer than throughEpoch are left running.
        if (_launch is { } launch && launch.AccountEpoch > throughEpoch) return;
        ClearSelection();
        _launch = null;
    }

    public void Dispose()
    {
        Stop();
        _sites.Reconciled -= OnReconciled;
        _shell.WebNavigationCancelled -= OnWebNavigationCancelled;
        _shell.RailPluginCatalogChanged -= OnCatalogChanged;
    }

    private void OnWebNavigationCancelled()
    {
        // Cancellation matters only once a document has been assigned. Before that, the selection
        // keeps waiting.
        if (_selection is { Document: not null }) ClearSelection();
    }

    private void OnCatalogChanged()
    {
        if (_selection is not { } selection) return;
        // A page missing before the catalog was ever seen just waits. A page that disappears after
        // being seen drops the selection.
        if (_shell.HasRailPlugin(selection.Page)) selection.CatalogSeen = true;
        else if (selection.CatalogSeen) { ClearSelection(deferShellRelease: true); return; }
        ScheduleDispatch();
    }

    private void OnReconciled(long epoch)
    {
        if (_launch?.AccountEpoch != epoch || _selection is not { } selection) return;
        var registration = _sites.GetRegistration(epoch, selection.Site.Site);
        // Only a new registration for the same site, owner and URL is accepted, so a differing
        // RegistrationId is required. Once one is accepted in this epoch, any other instance drops
        // the selection.
        if (registration is null || registration.Owner != selection.Site.Owner
            || registration.Url != selection.Site.Url
            || registration.RegistrationId == selection.Site.RegistrationId
            || (selection.Registration is { } old
                && !ReferenceEquals(registration, old)))
        { ClearSelection(deferShellRelease: true); return; }
        selection.Registration = registration;
        ScheduleDispatch();
    }

    internal sealed record RouteObservation(string Page, long Epoch,
        HostControlExternalSite.PluginSites.PresentationBaseline Baseline, long SelectionVersion);

    internal sealed class Selection(string page,
        HostControlPluginSiteRegistry<HostControlExternalSite.PluginView>.Registration site,
        long selectionVersion, bool copilotVisible)
    {
        internal string Page { get; } = page;
        internal HostControlPluginSiteRegistry<HostControlExternalSite.PluginView>.Registration Site { get; } = site;
        internal long Version { get; } = selectionVersion;
        internal bool CopilotVisible { get; } = copilotVisible;
        internal long Started { get; } = Stopwatch.GetTimestamp();
        internal bool CatalogSeen { get; set; }
        internal HostControlPluginSiteRegistry<HostControlExternalSite.PluginView>.Registration? Registration { get; set; }
        internal Control? Document { get; set; }
    }

    /// <summary>
    /// Started is fixed when the selection is captured, and StartLaunch never resets it, so the
    /// timeout spans every enumeration that follows.
    /// </summary>
    private bool IsCurrent(Selection selection) =>
        selection.Version == _shell.PluginPageSelectionVersion
        && Stopwatch.GetElapsedTime(selection.Started)
            < HostControlExternalSite.PluginSites.TakeoverTimeout;

    private void ScheduleDispatch()
    {
        // Dispatch needs the catalog seen, a registration accepted and no document assigned yet.
        if (_launch is not { } launch || _selection is not { Document: null, CatalogSeen: true,
            Registration: not null } selection) return;
        // The registry observer may run while the WebView2 wrapper is suspended. Defer DOM
        // creation until the UI loop can accept it; keep the route attempt alive meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            // State may have changed before the posted callback runs, so every condition is
            // checked again here.
            if (!ReferenceEquals(selection, _selection) || launch != _launch
                || selection.Document is not null) return;
            if (!IsCurrent(selection)) { ClearSelection(); return; }
            // No ready document yet is not a failure. The selection stays, and OnDocumentReady
            // schedules another attempt.
            if (_readyDocument(launch.AccountEpoch) is not { } document) return;
            if (!_shell.HasRailPlugin(selection.Page)
                || !ReferenceEquals(selection.Registration, _sites.GetRegistration(
                    launch.AccountEpoch, selection.Site.Site)))
            { ClearSelection(); return; }
            // Document is set before TryRestorePluginPage, so a re-entrant dispatch sees the
            // selection as taken. A failed restore clears it.
            selection.Document = document;
            if (!_shell.TryRestorePluginPage(selection.Page, selection.Version,
                selection.CopilotVisible)) ClearSelection();
        });
    }

    // Releasing the shell lock can synchronously settle a selected DOM plugin into an empty
    // one (the synthetic catalog refresh it triggers). Keep the selection cleared first so
    // that settlement goes through the ordinary no-selection handling.
    private void ClearSelection(bool deferShellRelease = false)
    {
        if (_selection is not { } selection) return;
        _selection = null;
        _deadline?.Dispose();
        _deadline = null;
        // The user-initiated release must not preempt the WebView2 wrapper while it is still
        // suspending for an external confirmation attempt.
        if (deferShellRelease)
            Dispatcher.UIThread.Post(() =>
            {
                // Skipped when a newer selection was captured before this post ran, so that
                // selection keeps its reservation.
                if (_selection is null)
                    _shell.ReleasePluginPageRestore(selection.Page, selection.Version);
            });
        else if (_selection is null) _shell.ReleasePluginPageRestore(selection.Page, selection.Version);
    }
}
