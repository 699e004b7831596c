/*
 * Immutable record bundling an epoch, account key, optional window, browser and overlay controls,
 * cancellation and liveness callback.
 */
using Avalonia.Controls;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Record equality compares the IsLive delegate and the controls by reference.
/// </summary>
internal sealed record HostControlExternalSiteRoot(
    long Epoch,
    string AccountKey,
    Window? Owner,
    Control? MainBrowser,
    Canvas? Overlay,
    CancellationToken OwnerCancellation,
    Func<bool> IsLive);
