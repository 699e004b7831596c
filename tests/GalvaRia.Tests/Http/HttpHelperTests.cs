/*
 * Tests HttpHelper.GetAsync against a minimal HTTP server on a loopback TcpListener with an
 * ephemeral port. The server starts in the constructor and stops in Dispose, so xUnit gives each
 * test its own server. It answers each connection once, picking a canned response by request path.
 * The tests check the success and server-error results, and that maxResponseBytes admits a body of
 * exactly the limit but rejects one byte more, whether or not Content-Length is sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalvaRia.Http;
using Xunit;

namespace GalvaRia.Tests.Http;

public sealed class HttpHelperTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and Url reads that port back from
    /// LocalEndpoint after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public HttpHelperTests()
    {
        _listener.Start();
        // The accept loop runs unobserved. It ends when Stop in Dispose makes AcceptTcpClientAsync
        // throw, which the loop catches and returns.
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Stop();

    private string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}";

    /// <summary>One response a connection, chosen by path; "/stream" sends its body without a length.</summary>
    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient connection;
            try { connection = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            try
            {
                using var _ = connection;
                var stream = connection.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                // Reads one byte at a time until the blank line that ends the headers, or until
                // the client stops sending. A request body is never read.
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                // The path is the second space-separated token of the request line; for example,
                // "GET /ok HTTP/1.1" gives /ok.
                var path = head.ToString().Split(' ')[1];
                // The fallback arm, used for /stream, sends 11 bytes with no Content-Length.
                // Connection: close lets the client take the end of the socket as the end of the
                // body.
                var response = path switch
                {
                    "/ok" => "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 5\r\n\r\nhello",
                    "/busy" => "HTTP/1.1 503 Service Unavailable\r\nConnection: close\r\nContent-Length: 4\r\n\r\ndown",
                    "/ten" => "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 10\r\n\r\n0123456789",
                    "/eleven" => "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 11\r\n\r\n0123456789A",
                    _ => "HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n0123456789A",
                };
                // The using on connection closes the socket after this write, which is what ends
                // the unframed /stream body.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Fixes every argument except the URL and the limit: a 4000 timeout, redirects allowed,
    /// sensitive logging kept, and no DNS override.
    /// </summary>
    private static Task<HttpRequestResult> Get(string url, int? maxResponseBytes = null) =>
        HttpHelper.GetAsync(url, "application/x-www-form-urlencoded", 4000, null, null, CancellationToken.None,
            maxResponseBytes, allowAutoRedirect: true, suppressSensitiveLogging: false, applyDnsOverride: false);

    [Fact]
    public async Task GetReturnsTheBodyAndAServerErrorAsAResult()
    {
        var ok = await Get(Url("/ok"));
        Assert.True(ok.IsSuccess);
        Assert.Equal("hello", Encoding.ASCII.GetString(ok.Data));

        var busy = await Get(Url("/busy"));
        Assert.False(busy.IsSuccess);
        Assert.Equal(HttpRequestErrorKind.HttpStatus, busy.ErrorKind);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, busy.StatusCode);
        Assert.Equal("down", Encoding.ASCII.GetString(busy.Data));
    }

    [Fact]
    public async Task ByteLimitAdmitsExactlyTheLimitWithOrWithoutALength()
    {
        // /ten sends exactly 10 bytes, equal to the limit, so the response is accepted whole.
        var exact = await Get(Url("/ten"), maxResponseBytes: 10);
        Assert.True(exact.IsSuccess);
        Assert.Equal(10, exact.Data.Length);

        // /eleven declares 11 bytes in Content-Length. /stream sends the same 11 bytes without a
        // length, so the limit must be enforced while the body is being read.
        Assert.Equal(HttpRequestErrorKind.ResponseTooLarge, (await Get(Url("/eleven"), maxResponseBytes: 10)).ErrorKind);
        Assert.Equal(HttpRequestErrorKind.ResponseTooLarge, (await Get(Url("/stream"), maxResponseBytes: 10)).ErrorKind);
    }
}
