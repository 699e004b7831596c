/*
 * Holds a local endpoint URL and token, and gives the token to a release callback when disposed.
 */
namespace GalvaRia.FenvoTix.Desktop.AI;

internal sealed class LocalMcpEndpointLease : IDisposable
{
    private Action<string>? _release;
    public LocalMcpEndpointLease(
        Uri url,
        string token,
        Action<string> release)
    {
        _release = release;
        Url = url;
        Token = token;
    }

    public Uri Url { get; }
    public string Token { get; }
    /// <summary>
    /// Exchange clears the callback atomically, so repeated or concurrent Dispose calls release
    /// only once.
    /// </summary>
    public void Dispose() => System.Threading.Interlocked
        .Exchange(ref _release, null)?.Invoke(Token);
}
