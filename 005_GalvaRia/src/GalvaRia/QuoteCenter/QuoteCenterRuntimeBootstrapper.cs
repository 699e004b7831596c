/*
 * Public entry point that rejects a null auth runtime and then has the bridge register the
 * protocol host services.
 */
using App.QuoteAdapters;
using GalvaRia.QuoteCenter.Auth;

namespace GalvaRia.QuoteCenter;

public static class QuoteCenterRuntimeBootstrapper
{
    public static void ConfigureProtocolHostServices(IQuoteAuthRuntime quoteAuthRuntime)
    {
        ArgumentNullException.ThrowIfNull(quoteAuthRuntime);
        ProtocolHostBridge.ConfigureProtocolHost(quoteAuthRuntime);
    }
}
