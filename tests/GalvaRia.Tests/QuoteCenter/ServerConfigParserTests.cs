/*
 * Parses quote server lists in the V2 and V3 text forms and checks which records survive, their
 * service tags, their literal address lists and ports above 32767.
 */
using System.Net;
using App.QuoteAdapters;
using Xunit;

namespace GalvaRia.Tests.QuoteCenter;

public class ServerConfigParserTests
{
    [Fact]
    public void V3ServersKeepQuoteRecordsAndSeedOnlyLiteralEndpoints()
    {
        // Records are comma-separated as host:port:tags:secondaries, with tags split by ';' and
        // secondaries written as host-port and split by '#'; here the udns-tagged, supercalc-only
        // and portless records are dropped.
        var servers = ServerConfigParser.ParseV3Servers(
            "127.0.0.1:8601:16;32:127.0.0.2-8602#bad-1#127.0.0.3-x#127.0.0.4-8604," +
            "quote.local:8603:16," +
            "127.0.0.5:8605:udns;16," +
            "127.0.0.6:8606:supercalc," +
            "127.0.0.7:8607:supercalc;16," +
            "127.0.0.9");

        Assert.Equal(new[] { "127.0.0.1", "quote.local", "127.0.0.7" }, servers.Select(s => s.HostOrIp));
        Assert.Equal(new[] { "16", "32" }, servers[0].ServiceTags);
        // The literal primary comes first; a bad secondary is skipped without dropping the rest.
        Assert.Equal(
            new[] { new IPEndPoint(IPAddress.Parse("127.0.0.1"), 8601), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8602), new IPEndPoint(IPAddress.Parse("127.0.0.4"), 8604) },
            servers[0].AddressList);
        // A host name is left for DNS to fill in.
        Assert.Empty(servers[1].AddressList);
    }

    [Fact]
    public void PortsAbove32767AreKept()
    {
        // Each of the three parsers keeps a port past the signed 16-bit range.
        Assert.Equal(40000, Assert.Single(ServerConfigParser.ParseV2Servers("quote.local:40000:16")).Port);
        Assert.Equal(
            new[] { new IPEndPoint(IPAddress.Parse("127.0.0.1"), 40001), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 40002) },
            Assert.Single(ServerConfigParser.ParseV3Servers("127.0.0.1:40001:16:127.0.0.2-40002")).AddressList);
        Assert.Equal(40003, Assert.Single(GalvaRia.QuoteCore.Protocols.ProtocolServerGroupDecoder.ParseV2("quote.local:40003:16")).Port);
    }
}
