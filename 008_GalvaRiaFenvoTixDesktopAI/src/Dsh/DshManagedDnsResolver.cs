using System.Net;
using GalvaRia.Http;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// The single managed DNS seam. Invoked only when the platform resolver already failed (the captive
/// miss), so healthy networks keep their resolver semantics and zero extra DNS flights. A managed
/// miss answers an empty array, which lets existing Happy Eyeballs retry URI order decide the final
/// TCP failure instead of fabricating a second outcome family.
/// </summary>
internal static class DshManagedDnsResolver
{
    internal static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken token)
    {
        // Off macOS, or with the integration disabled, an empty array reports a miss to the
        // caller.
        if (!OperatingSystem.IsMacOS() || !DohDnsIntegration.Enabled)
        {
            return [];
        }

        var addresses = new List<IPAddress>();
        // DNS types 1 and 28 are A and AAAA, so IPv4 addresses come first.
        foreach (var qtype in new ushort[] { 1, 28 })
        {
            try
            {
                var answer = await DohDnsIntegration.ResolveAsync(host, qtype, token).ConfigureAwait(false);
                // not_managed skips the AAAA query as well.
                if (answer.Status == "not_managed")
                {
                    break;
                }
                // Only ok answers from doh2 or cache are used; any other answer moves on to the
                // next type.
                if (answer.Status != "ok" || (answer.Source != "doh2" && answer.Source != "cache"))
                {
                    continue;
                }
                foreach (var raw in answer.Addresses)
                {
                    if (IPAddress.TryParse(raw, out var parsed))
                    {
                        addresses.Add(parsed);
                    }
                }
            }
            catch (DnsDohSdk.DohSdkException sdkFailure)
            {
                // An SDK failure is logged and the next type is still tried.
                LogHelper.Quote.LogWarn($"[HostControl.Http] stage=dns host={host} source=managed sdkCode={sdkFailure.Code}");
            }
        }

        return [.. addresses];
    }
}
