/*
 * Creates a listening Unix domain stream socket named dsh.sock inside a caller-supplied directory
 * and hands out accepted connections as framed connections. Bind checks the directory before any
 * socket exists: the path must be absolute, the directory must exist, it must not be a symbolic
 * link and its mode must be exactly owner read, write and execute. It also checks the length of
 * the socket path. Dispose can run while an accept is pending, so the disposed flag is checked
 * both before and after the accept completes.
 */
using System.Net.Sockets;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshUnixListener : IDisposable
{
    private readonly Socket _listener;
    private int _disposed;

    internal string Endpoint { get; }

    private DshUnixListener(Socket listener, string endpoint)
    {
        _listener = listener;
        Endpoint = endpoint;
    }

    internal static DshUnixListener Bind(string privateDirectory)
    {
        if (string.IsNullOrWhiteSpace(privateDirectory) ||
            !Path.IsPathFullyQualified(privateDirectory) ||
            privateDirectory.Contains('\0'))
        {
            throw new ArgumentException(
                "An absolute private socket directory is required.",
                nameof(privateDirectory));
        }

        DirectoryInfo directory = new(privateDirectory);
        if (!directory.Exists || directory.LinkTarget is not null)
        {
            throw new IOException(
                "Dsh socket directory must exist and must not be a symbolic link.");
        }

        UnixFileMode access = File.GetUnixFileMode(directory.FullName);
        const UnixFileMode ownerOnly = UnixFileMode.UserRead |
                                       UnixFileMode.UserWrite |
                                       UnixFileMode.UserExecute;
        // The mode must match exactly: 0700 passes, while 0750 (extra group bits) or 0500 (missing
        // write) both throw.
        if (access != ownerOnly)
        {
            throw new IOException(
                "Dsh socket directory must have owner-only read/write/execute permissions.");
        }

        string endpoint = Path.Combine(directory.FullName, "dsh.sock");
        // Allowing 103 bytes keeps the path plus its terminating NUL within the 104-byte sun_path
        // on macOS.
        if (System.Text.Encoding.UTF8.GetByteCount(endpoint) > 103)
        {
            throw new ArgumentException(
                "Dsh Unix socket path exceeds the macOS pathname limit.",
                nameof(privateDirectory));
        }

        Socket listener = new(
            AddressFamily.Unix,
            SocketType.Stream,
            ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(endpoint));
            // Asks the system to queue only one pending connection.
            listener.Listen(backlog: 1);
            return new DshUnixListener(listener, endpoint);
        }
        catch
        {
            // If bind or listen throws, for example because a file already exists at dsh.sock, the
            // socket is released before the exception propagates.
            listener.Dispose();
            throw;
        }
    }

    internal async ValueTask<DshFramedConnection> AcceptAsync(
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        Socket accepted = await _listener.AcceptAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A connection that completes just as Dispose runs is closed here rather than
            // returned.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // The stream owns the socket, so disposing the connection also closes the socket.
            return new DshFramedConnection(new NetworkStream(accepted, ownsSocket: true));
        }
        catch
        {
            accepted.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first call close the listener; closing it also ends a pending
        // accept with an exception.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _listener.Dispose();
        }
    }
}
