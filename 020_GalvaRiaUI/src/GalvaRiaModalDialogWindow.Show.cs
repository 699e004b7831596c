using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace GalvaRia.UI;

public partial class GalvaRiaModalDialogWindow
{
    public Task ShowModalDialogAsync(Window? owner)
    {
        return ShowModalDialogAsync<object>(owner);
    }

    /// <summary>
    /// Shows the dialog modally over <paramref name="owner"/> (or the visible main window): the
    /// backdrop layers dim every window below it, the dialog stays centred on its owner while the
    /// owner moves, and after it closes the backdrops close and the anchors are activated again.
    /// Without any visible owner the dialog is shown modeless and the task ends when it closes.
    /// </summary>
    public async Task<TResult?> ShowModalDialogAsync<TResult>(Window? owner)
    {
        owner = owner is { IsVisible: true } ? owner : GetMainWindow();
        if (owner is null)
        {
            var closed = new TaskCompletionSource<TResult?>();
            Closed += (_, _) => closed.TrySetResult(default);
            Show();
            return await closed.Task.ConfigureAwait(true);
        }

        _modalShowSequence = Interlocked.Increment(ref s_modalShowSequenceSeed);
        CreateBackdropLayers(owner);
        _isShowingWithBackdrop = true;
        s_showingModalDialogs.Add(this);
        var restoreAnchorChain = GetRestoreAnchorChain(this);

        try
        {
            ShowBackdropWindows();
            PositionDialogToAnchor(owner);
            TrackDialogAnchor(owner);
            Opened += OnMacAttachModalAsChildWindow;
            return await base.ShowDialog<TResult?>(owner).ConfigureAwait(true);
        }
        finally
        {
            Opened -= OnMacAttachModalAsChildWindow;
            _isShowingWithBackdrop = false;
            s_showingModalDialogs.Remove(this);
            CloseBackdropWindows();
            RestoreAnchorChainAfterModalClose(restoreAnchorChain);
        }
    }
}
