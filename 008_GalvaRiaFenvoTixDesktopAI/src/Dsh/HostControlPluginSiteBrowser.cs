/*
 * Builds a hidden, non-interactive embedded browser view for a plugin site on macOS, then waits
 * for its ephemeral session to become ready. Both methods must run on the UI thread. Create
 * returns either a view or an error code. WaitForPreparationAsync then takes that view and
 * disposes it unless the session reaches Ready. The view's session and its navigation predicate
 * are tied to the viewOwner token and the isRegistrationCurrent callback.
 */
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class HostControlPluginSiteBrowser
{
    internal static (GalvaRiaBrowserView? View, HostControlErrorCode? Error) Create(
        Uri declaredUrl,
        CancellationToken viewOwner,
        Func<bool> isRegistrationCurrent)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Non-macOS platforms and an already cancelled owner get the same error code as a failed
        // creation, and nothing is built.
        if (!OperatingSystem.IsMacOS() || viewOwner.IsCancellationRequested)
        {
            return (null, HostControlErrorCode.NativeOperationFailed);
        }

        GalvaRiaBrowserView? view = null;
        try
        {
            // The policy's predicate holds only while the owner token is uncancelled and the
            // registration callback still returns true.
            var policy = GalvaRiaBrowserNavigationPolicy.CreateStrict(
                declaredUrl,
                () => !viewOwner.IsCancellationRequested && isRegistrationCurrent());
            view = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                Url: declaredUrl.AbsoluteUri,
                Source: "AIPluginSite",
                BridgeMode: GalvaRiaWebBridgeMode.None,
                CapturePopupWindows: true,
                PageBridgeFactory: null,
                HostedApplication: null,
                NavigationPolicy: policy,
                SessionPolicy: new GalvaRiaBrowserSessionPolicy(
                    GalvaRiaBrowserSessionProfile.Ephemeral,
                    OwnerCancellation: viewOwner)));
            view.Opacity = 0;
            view.IsHitTestVisible = false;
            view.Focusable = false;
            return (view, null);
        }
        catch (Exception exception)
        {
            // The view is non-null here only if CreateView returned and a later property set
            // threw, so the partly configured view is disposed.
            view?.Dispose();
            LogHelper.Quote.LogWarn($"[host-control] plugin browser creation unavailable, errorType={exception.GetType().Name}");
            return (null, HostControlErrorCode.NativeOperationFailed);
        }
    }

    internal static async Task<HostControlErrorCode?> WaitForPreparationAsync(
        GalvaRiaBrowserView view,
        CancellationToken requestCancellation)
    {
        Dispatcher.UIThread.VerifyAccess();
        try
        {
            var preparation = view.SessionPreparation;
            // Success needs both the awaited result and the view's current state to be Ready. A
            // null preparation or any other result falls through to disposal.
            if (preparation is not null &&
                await preparation.WaitAsync(TimeSpan.FromSeconds(8), requestCancellation).ConfigureAwait(true) ==
                    GalvaRiaBrowserSessionState.Ready &&
                view.SessionState == GalvaRiaBrowserSessionState.Ready)
            {
                // A cancellation arriving after readiness still disposes the view and reports
                // Cancelled through the filtered catch.
                requestCancellation.ThrowIfCancellationRequested();
                return null;
            }
        }
        catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
        {
            // Only cancellation of this request maps to Cancelled. Any other cancellation reaches
            // the general catch and reports NativeOperationFailed.
            view.Dispose();
            return HostControlErrorCode.Cancelled;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[host-control] plugin browser preparation unavailable, errorType={exception.GetType().Name}");
        }

        // After any non-null result the view is already disposed, so callers must not use it.
        view.Dispose();
        return HostControlErrorCode.NativeOperationFailed;
    }
}
