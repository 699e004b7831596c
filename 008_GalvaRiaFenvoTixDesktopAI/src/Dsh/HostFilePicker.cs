using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>A file the user picked for attachment.import.</summary>
internal sealed record HostPickedFile(string Name, string Path);

/// <summary>Lets the user pick the one file that a page imports as an attachment.</summary>
internal interface IHostFilePicker
{
    /// <summary>
    /// Kinds are "text" and "image". Null when the user cancels, no window is shown or the file
    /// has no local path.
    /// </summary>
    Task<HostPickedFile?> PickAsync(IReadOnlyList<string> kinds, CancellationToken token);
}

/// <summary>Opens the system file picker over the visible main window.</summary>
internal sealed class AvaloniaHostFilePicker : IHostFilePicker
{
    public async Task<HostPickedFile?> PickAsync(IReadOnlyList<string> kinds, CancellationToken token)
    {
        var files = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            token.ThrowIfCancellationRequested();
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime
                { MainWindow: { IsVisible: true } owner } || !owner.StorageProvider.CanOpen)
                return null;
            var types = new List<FilePickerFileType>();
            if (kinds.Contains("text")) types.Add(FilePickerFileTypes.TextPlain);
            if (kinds.Contains("image")) types.Add(FilePickerFileTypes.ImageAll);
            return await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择附件",
                AllowMultiple = false,
                FileTypeFilter = types,
            });
        }).WaitAsync(token).ConfigureAwait(false);
        if (files is null || files.Count == 0) return null;
        try
        {
            var file = files[0];
            return file.TryGetLocalPath() is { } path ? new HostPickedFile(file.Name, path) : null;
        }
        finally
        {
            foreach (var file in files) file.Dispose();
        }
    }
}
