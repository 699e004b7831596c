/*
 * Runs BinaryPackClient against a loopback TcpListener: the client sends a framed pack, receives a
 * reply that follows a heartbeat, and drops the link when the server writes a head of zeros.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalvaRia.QuoteCore;
using Xunit;

namespace GalvaRia.Tests.QuoteCore;

public class BinaryPackClientTests
{
    /// <summary>
    /// Wraps a body in a BinaryPack, which adds the framing head.
    /// </summary>
    private static BinaryPack Pack(byte[] body)
    {
        var pack = new BinaryPack();
        pack.FillBody(body);
        return pack;
    }

    [Fact]
    public async Task ClientExchangesFramedPacksAndDropsTheLinkOnABadHead()
    {
        // Port 0 lets the system choose a free port, read back later from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var client = new BinaryPackClient();
            // Asynchronous continuations keep the test's code off the thread that raises the
            // client's events.
            var received = new TaskCompletionSource<BinaryPack>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.DataPackReceived += e => received.TrySetResult(e.ReceivedPack);
            client.Disconnected += _ => disconnected.TrySetResult();
            // Accepting starts before the client connects; the accepted socket is the server side
            // of the link.
            var accept = listener.AcceptTcpClientAsync();

            await client.ConnectServerAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using var server = await accept.WaitAsync(TimeSpan.FromSeconds(5));
            var stream = server.GetStream();
            Assert.True(client.IsConnected);

            var request = Pack(Encoding.ASCII.GetBytes("hello"));
            // Sending is not awaited; the bytes are checked as they arrive at the server.
            client.SendPackAsync(request);
            var sent = new byte[request.FullBytesLength];
            await stream.ReadExactlyAsync(sent).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(request.FullBytes, sent);

            // A four-byte body is a heartbeat and is not delivered; the next pack is.
            var reply = Pack(Encoding.ASCII.GetBytes("quote"));
            await stream.WriteAsync(Pack(new byte[4]).FullBytes);
            await stream.WriteAsync(reply.FullBytes);
            Assert.Equal(reply.FullBytes, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).FullBytes);

            // A head of all zeros is bad, so the client closes the link and raises Disconnected.
            await stream.WriteAsync(new byte[BinaryPack.GarvitiaHeadLength]);
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.False(client.IsConnected);
        }
        finally
        {
            listener.Stop();
        }
    }
}
