/*
 * Shows a confirmation dialog over the visible main window before a watch-list add, remove or
 * reorder. Its availability is whether that main window is visible. Each public entry formats its
 * items into lines, chooses a title, header and tone, and passes them to ConfirmCoreAsync. That
 * method runs the dialog on the UI thread, while a 500 ms poll closes the dialog as soon as the
 * session stops being current. Availability changes are detected by a DshAvailabilityWatcher whose
 * probe reads the window state on the UI thread.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GalvaRia.Interface.WatchList;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshWatchlistConfirmation : IDshWatchlistConfirmation
{
    private static readonly TimeSpan SessionPoll = TimeSpan.FromMilliseconds(500);
    private readonly DshAvailabilityWatcher _availability;

    public DshWatchlistConfirmation()
    {
        _availability = new DshAvailabilityWatcher(ReadAvailability);
    }

    public IDisposable ObserveAvailability(Action changed) => _availability.Observe(changed);

    public bool IsAvailable => ReadAvailability();

    public bool CanConfirmReorder => true;

    private static bool ReadAvailability()
    {
        // The watcher calls this from a thread-pool timer, and Avalonia window state must be read
        // on the UI thread, so the read is marshalled there synchronously.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(Read);

        return Read();

        static bool Read() =>
            Avalonia.Application.Current?.ApplicationLifetime is
                IClassicDesktopStyleApplicationLifetime { MainWindow.IsVisible: true };
    }

    /// <summary>
    /// Removal uses the error tone and addition the neutral one; the header embeds the item count,
    /// so three candidates put 3 in the question.
    /// </summary>
    public async Task<DshWatchlistConfirmResult> ConfirmAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        Func<bool> isSessionCurrent,
        CancellationToken token,
        bool removing = false) =>
        await ConfirmCoreAsync(
            items.Select(FormatLine).ToArray(),
            removing ? "移出自选" : "加入自选",
            removing
                ? $"确认将以下 {items.Count} 只证券移出自选？"
                : $"确认将以下 {items.Count} 只证券加入自选？",
            removing ? GalvaRiaOverlayTone.Error : GalvaRiaOverlayTone.Neutral,
            isSessionCurrent,
            token);

    public async Task<DshWatchlistConfirmResult> ConfirmReorderAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        WatchListPlacement placement,
        DshWatchlistCandidate? anchor,
        Func<bool> isSessionCurrent,
        CancellationToken token)
    {
        // Before and After need an anchor; without one, or for any other placement, this throws
        // before any dialog is shown.
        string location = placement switch
        {
            WatchListPlacement.First => "自选列表首位",
            WatchListPlacement.Last => "自选列表末尾",
            WatchListPlacement.Before when anchor is not null => FormatLine(anchor) + "之前",
            WatchListPlacement.After when anchor is not null => FormatLine(anchor) + "之后",
            _ => throw new ArgumentException("无效的排序位置")
        };
        return await ConfirmCoreAsync(
            items.Select(FormatLine).ToArray(),
            "调整自选顺序",
            "确认按以下顺序将证券移动到" + location + "？",
            GalvaRiaOverlayTone.Neutral,
            isSessionCurrent,
            token);
    }

    internal static Task<DshWatchlistConfirmResult> ConfirmLinesAsync(
        IReadOnlyList<string> lines,
        string title,
        string header,
        GalvaRiaOverlayTone tone,
        Func<bool> isSessionCurrent,
        CancellationToken token) =>
        ConfirmCoreAsync(lines, title, header, tone, isSessionCurrent, token);

    private static async Task<DshWatchlistConfirmResult> ConfirmCoreAsync(
        IReadOnlyList<string> items,
        string title,
        string header,
        GalvaRiaOverlayTone tone,
        Func<bool> isSessionCurrent,
        CancellationToken token)
    {
        // An empty list, a stale session or an already-cancelled token returns Cancelled without
        // touching the UI thread.
        if (items.Count == 0 || !isSessionCurrent() || token.IsCancellationRequested)
            return DshWatchlistConfirmResult.Cancelled;

        // This source is cancelled by the caller's token, by the session poll, or in the finally
        // block, and its token closes the dialog.
        using var dismiss = CancellationTokenSource.CreateLinkedTokenSource(token);
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = Avalonia.Application.Current?.ApplicationLifetime is
                    IClassicDesktopStyleApplicationLifetime
                    { MainWindow: { IsVisible: true } owner }
                ? owner
                : null;
            // With no visible main window to own the dialog, the result is Unavailable rather than
            // Cancelled.
            if (window is null)
                return DshWatchlistConfirmResult.Unavailable;

            var watching = WatchSessionAsync(isSessionCurrent, dismiss);
            try
            {
                var result = await GalvaRiaDialogService
                    .ShowConfirmListAsync(
                        window,
                        title,
                        header,
                        items,
                        tone,
                        dismiss.Token)
                    .ConfigureAwait(true);
                // Any outcome other than a confirm in a still-current, undismissed session,
                // including the user declining, maps to Unavailable.
                return result == GalvaRiaDialogResult.Confirmed &&
                       !dismiss.IsCancellationRequested &&
                       isSessionCurrent()
                    ? DshWatchlistConfirmResult.Confirmed
                    : DshWatchlistConfirmResult.Unavailable;
            }
            finally
            {
                // Cancelling stops the poll loop, and awaiting it here lets the loop finish before
                // the linked source is disposed on return.
                dismiss.Cancel();
                await watching.ConfigureAwait(true);
            }
        });
    }

    private static async Task WatchSessionAsync(
        Func<bool> isSessionCurrent,
        CancellationTokenSource dismiss)
    {
        using var timer = new PeriodicTimer(SessionPoll);
        try
        {
            // Resuming on the UI thread keeps isSessionCurrent running on the dialog's thread;
            // cancelling dismiss ends the wait with OperationCanceledException, which ends the
            // loop.
            while (await timer.WaitForNextTickAsync(dismiss.Token).ConfigureAwait(true))
            {
                if (!isSessionCurrent())
                    dismiss.Cancel();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// For example, name "Alpha" and code "600000" give "Alpha（600000）" with full-width
    /// parentheses.
    /// </summary>
    internal static string FormatLine(DshWatchlistCandidate item) => item.Name + "（" + item.Code + "）";
}
