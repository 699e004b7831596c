/*
 * Checks that DatahubTransport.GetAsync refuses URLs off its listed host, scheme and route set
 * with an ArgumentException, and that it does so before it ever calls the cookie delegate.
 */
using GalvaRia.Ai.Runtime;
using Xunit;

namespace GalvaRia.Tests.AiRuntime;

public class DatahubTransportTests
{
    [Fact]
    public async Task OffRouteUrlsAreRefusedBeforeTheCookieIsRead()
    {
        using var transport = new DatahubTransport();
        var listedPath = DatahubReadRoutes.Paths[0];
        // Counts calls to the cookie delegate, so the final assertion shows whether any refused
        // URL still reached it.
        var cookieReads = 0;
        Func<CancellationToken, Task<string>> cookie = _ =>
        {
            cookieReads++;
            return Task.FromResult("session=secret");
        };

        // The four URLs are an unlisted path on the right host, a listed path on another host, a
        // listed path over http, and a listed path with no scheme.
        foreach (var url in new[]
                 {
                     "https://datahub.10jqka.com.cn/api/not-a-route",
                     "https://example.com" + listedPath,
                     "http://datahub.10jqka.com.cn" + listedPath,
                     "datahub.10jqka.com.cn" + listedPath
                 })
            await Assert.ThrowsAsync<ArgumentException>(() => transport.GetAsync(url, cookie, CancellationToken.None));
        // Zero reads means every refusal happened before the cookie was read.
        Assert.Equal(0, cookieReads);
    }
}
