using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Host-owned confirmation of a write the plugin asks for; shows only the given lines.</summary>
internal interface IDshActionConfirmation
{
    bool IsAvailable { get; }
    Task<DshWatchlistConfirmResult> ConfirmActionAsync(string title, string header, IReadOnlyList<string> lines,
        GalvaRiaOverlayTone tone, Func<bool> isSessionCurrent, CancellationToken token);
}

/// <summary>Shows the confirmation as a list dialog over the visible main window.</summary>
internal sealed class DshActionConfirmation : IDshActionConfirmation
{
    private readonly DshWatchlistConfirmation _dialogs = new();

    public bool IsAvailable => _dialogs.IsAvailable;

    public Task<DshWatchlistConfirmResult> ConfirmActionAsync(string title, string header,
        IReadOnlyList<string> lines, GalvaRiaOverlayTone tone, Func<bool> isSessionCurrent, CancellationToken token) =>
        DshWatchlistConfirmation.ConfirmLinesAsync(lines, title, header, tone, isSessionCurrent, token);
}
