/*
 * Serves a Dsh host endpoint over a Unix domain socket inside a fresh per-instance directory under
 * /private/tmp that only the current user can open. Start binds the listener, narrows the socket
 * file to owner read and write, and launches a background accept loop. Each accepted connection
 * gets a new session from the factory, and the loop awaits that session before accepting again, so
 * connections are served one at a time. DisposeAsync stops the loop, then releases the optional
 * owned resource and deletes the directory.
 */
using GalvaRia.Logging;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

sealed class DshHostPipe : IAsyncDisposable
{
    /// <summary>
    /// Owner-only read, write and search (0700) for the socket directory.
    /// </summary>
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead |
        UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _directory;
    private readonly DshUnixListener _listener;
    private readonly Func<DshHostSession> _createSession;
    /// <summary>
    /// Optional; disposed by DisposeAsync only after the accept loop has stopped.
    /// </summary>
    private readonly IDisposable? _ownedResource;
    private Task _run = Task.CompletedTask;
    /// <summary>
    /// Set to 1 by the first DisposeAsync; later calls return at once.
    /// </summary>
    private int _disposed;
    internal string Endpoint => _listener.Endpoint;

    private DshHostPipe(string directory, DshUnixListener listener, Func<DshHostSession> createSession,
        IDisposable? ownedResource)
    {
        _directory = directory;
        _listener = listener;
        _createSession = createSession;
        _ownedResource = ownedResource;
    }

    internal static DshHostPipe Start(Func<DshHostSession> createSession,
        IDisposable? ownedResource = null)
    {
        ArgumentNullException.ThrowIfNull(createSession);
        string directory = Path.Combine("/private/tmp", "fd-" + Guid.NewGuid().ToString("N"));
        _ = Directory.CreateDirectory(directory, PrivateDirectory);
        DshUnixListener? listener = null;
        try
        {
            listener = DshUnixListener.Bind(directory);
            File.SetUnixFileMode(listener.Endpoint, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            var pipe = new DshHostPipe(directory, listener, createSession, ownedResource);
            // The loop starts only after the instance is fully built, and _run is set before Start
            // returns, so DisposeAsync awaits the real loop.
            pipe._run = Task.Run(pipe.AcceptLoopAsync);
            return pipe;
        }
        catch
        {
            // On any bind or permission failure nothing is left behind: the listener is closed and
            // the directory removed before the exception is rethrown.
            listener?.Dispose();
            TryDeleteDirectory(directory);
            throw;
        }
    }

    private async Task AcceptLoopAsync()
    {
        CancellationToken token = _lifetime.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                DshFramedConnection connection = await _listener.AcceptAsync(token).ConfigureAwait(false);
                await _createSession().RunAsync(connection, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
                // Reached when DisposeAsync closes the listener during a pending accept;
                // cancellation is requested first, so the filter holds and the loop ends without
                // logging.
                break;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged; the 500 ms pause keeps a repeating
                // failure from spinning, and a cancel during the pause ends the loop.
                LogHelper.Quote.LogWarn("[SuperCode] host pipe session ended: " + exception.GetType().Name);
                try { await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling before disposing the listener lets the loop's exception filters see
        // cancellation and exit quietly.
        _lifetime.Cancel();
        _listener.Dispose();
        try { await _run.ConfigureAwait(false); }
        catch (Exception exception)
        { LogHelper.Quote.LogWarn("[SuperCode] host pipe stop: " + exception.GetType().Name); }
        // The token source is disposed only after the loop has finished using its token.
        _lifetime.Dispose();
        // The finally block deletes the directory even if the owned resource's Dispose throws.
        try { _ownedResource?.Dispose(); }
        finally { TryDeleteDirectory(_directory); }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception exception)
        { LogHelper.Quote.LogWarn("[SuperCode] host pipe cleanup: " + exception.GetType().Name); }
    }

}
