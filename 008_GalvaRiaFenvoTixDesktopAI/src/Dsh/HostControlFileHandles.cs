namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// One file the user granted through file.select. Only the handle id, the name and the size go
/// to the page; the opened stream stays in <see cref="HostControlFileHandles"/>.
/// </summary>
internal sealed record HostControlFileHandle(string Handle, string Name, long Size);

/// <summary>The file.select reply: every file of one selection.</summary>
internal sealed record HostControlSelectedFiles(IReadOnlyList<HostControlFileHandle> Files);

/// <summary>
/// Owns the streams of granted files. A stream is closed when its selection is discarded, its
/// account epoch is revoked or the registry is disposed.
/// </summary>
internal sealed class HostControlFileHandles : IDisposable
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (Stream Stream, long Epoch)> _open = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>Takes ownership of the stream and returns its new handle.</summary>
    internal HostControlFileHandle Add(Stream stream, string name, long epoch)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var handle = new HostControlFileHandle("file-" + Guid.NewGuid().ToString("N"), name, stream.Length);
            _open.Add(handle.Handle, (stream, epoch));
            return handle;
        }
    }

    internal void RevokeEpoch(long epoch)
    {
        List<Stream> closing;
        lock (_gate)
        {
            var revoked = _open.Where(pair => pair.Value.Epoch == epoch).Select(pair => pair.Key).ToArray();
            closing = revoked.Select(key => _open[key].Stream).ToList();
            foreach (var key in revoked) _open.Remove(key);
        }
        closing.ForEach(stream => stream.Dispose());
    }

    /// <summary>Closes the files of a selection that was not delivered; any other payload is ignored.</summary>
    internal void Discard(object? payload)
    {
        if (payload is not HostControlSelectedFiles selection) return;
        List<Stream> closing = [];
        lock (_gate)
        {
            foreach (var file in selection.Files)
            {
                if (_open.Remove(file.Handle, out var entry)) closing.Add(entry.Stream);
            }
        }
        closing.ForEach(stream => stream.Dispose());
    }

    public void Dispose()
    {
        List<Stream> closing;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            closing = _open.Values.Select(entry => entry.Stream).ToList();
            _open.Clear();
        }
        closing.ForEach(stream => stream.Dispose());
    }
}
