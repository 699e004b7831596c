/*
 * Exercises the static JalnoMex host override through an HTTP sender delegate that the tests
 * register. The delegate writes a fixed JSON configuration into the response buffer instead of
 * sending a request. The configuration holds one exact and one wildcard master-to-mirror mapping.
 * GetOverrideURL rewrites a URL only after a host configuration has been acquired and only while
 * overriding is enabled. Because that state lives in the static class, the first two tests set it
 * back to Disabled in their finally blocks.
 */
using System.Runtime.InteropServices;
using System.Text;
using Jalsavan.DomainResolver;
using Xunit;

namespace GalvaRia.Tests.DomainResolver;

public class JalnoMexOverrideTests
{
    private const string Config = """
        {"status_code":0,"status_msg":"ok","data":{"traceid":"t","ttl":60,"md5":"m","domain_list":[
          {"master":"api.example.com","mirror":"api.mirror.net","type":"exact"},
          {"master":"example.org","mirror":"mirror.org","type":"wildcard"}]}}
        """;

    [Fact]
    public void AcquiredReplacementsRewriteOnlyWhileEnabledAndAFailedRefreshDropsThem()
    {
        var answer = Config;
        // Returning false while the answer is null simulates a failed request. Otherwise the whole
        // configuration is copied into the caller's buffer.
        bool Send(IntPtr url, int urlLength, IntPtr response, int responseLength)
        {
            if (answer is null) return false;
            var bytes = Encoding.UTF8.GetBytes(answer);
            Marshal.Copy(bytes, 0, response, bytes.Length);
            return true;
        }
        HttpGetInvoker invoker = Send;
        JalnoMex.RegisterOverrideHttpSenderFunction(invoker);
        try
        {
            Assert.NotEqual(AcquireHostConfigurationResult.Error, JalnoMex.AcquireHostConfiguration("app", "1.0", null));
            // A second acquire that receives the same content reports NothingChanged rather than
            // an update.
            Assert.Equal(AcquireHostConfigurationResult.NothingChanged, JalnoMex.AcquireHostConfiguration("app", "1.0", "u"));

            JalnoMex.SetHostOverrideEnabledState(HostOverrideEnabledState.Disabled);
            Assert.Equal("https://api.example.com/q", JalnoMex.GetOverrideURL("https://api.example.com/q"));

            JalnoMex.SetHostOverrideEnabledState(HostOverrideEnabledState.EnabledManual);
            Assert.Equal("https://api.mirror.net/q", JalnoMex.GetOverrideURL("https://api.example.com/q"));
            Assert.Equal("https://www.mirror.org/a", JalnoMex.GetOverrideURL("https://www.example.org/a"));
            // A wildcard entry never rewrites its own exact domain, and other domains stay.
            Assert.Equal("https://example.org/a", JalnoMex.GetOverrideURL("https://example.org/a"));
            Assert.Equal("https://other.example.net/", JalnoMex.GetOverrideURL("https://other.example.net/"));

            // From here the sender fails, so the refresh errors. The mappings acquired earlier
            // must then stop applying, even though overriding is still enabled.
            answer = null;
            Assert.Equal(AcquireHostConfigurationResult.Error, JalnoMex.AcquireHostConfiguration("app", "1.0", null));
            Assert.Equal("https://api.example.com/q", JalnoMex.GetOverrideURL("https://api.example.com/q"));
        }
        finally
        {
            JalnoMex.SetHostOverrideEnabledState(HostOverrideEnabledState.Disabled);
            // Keeps the registered delegate reachable until the end of the test, so the garbage
            // collector cannot reclaim it while it is still the registered sender.
            GC.KeepAlive(invoker);
        }
    }

    [Fact]
    public void AWildcardLeavesADomainThatOnlyEndsWithItsText()
    {
        HttpGetInvoker invoker = (url, urlLength, response, responseLength) =>
        {
            var bytes = Encoding.UTF8.GetBytes(Config);
            Marshal.Copy(bytes, 0, response, bytes.Length);
            return true;
        };
        JalnoMex.RegisterOverrideHttpSenderFunction(invoker);
        try
        {
            Assert.NotEqual(AcquireHostConfigurationResult.Error, JalnoMex.AcquireHostConfiguration("app", "1.0", null));
            JalnoMex.SetHostOverrideEnabledState(HostOverrideEnabledState.EnabledManual);
            // myexample.org ends with the wildcard's text but is not a subdomain of example.org,
            // so it must come back unchanged.
            Assert.Equal("https://myexample.org/a", JalnoMex.GetOverrideURL("https://myexample.org/a"));
        }
        finally
        {
            JalnoMex.SetHostOverrideEnabledState(HostOverrideEnabledState.Disabled);
            GC.KeepAlive(invoker);
        }
    }

    [Fact]
    public void TheConfigRequestGoesOverHttps()
    {
        string? requestUrl = null;
        HttpGetInvoker invoker = (url, urlLength, response, responseLength) =>
        {
            // Records the request URL, reading exactly the length that is passed alongside the
            // pointer.
            requestUrl = Marshal.PtrToStringAnsi(url, urlLength);
            var bytes = Encoding.UTF8.GetBytes(Config);
            Marshal.Copy(bytes, 0, response, bytes.Length);
            return true;
        };
        JalnoMex.RegisterOverrideHttpSenderFunction(invoker);
        try
        {
            Assert.NotEqual(AcquireHostConfigurationResult.Error, JalnoMex.AcquireHostConfiguration("app", "1.0", null));
            Assert.StartsWith("https://", requestUrl);
        }
        finally
        {
            GC.KeepAlive(invoker);
        }
    }
}
