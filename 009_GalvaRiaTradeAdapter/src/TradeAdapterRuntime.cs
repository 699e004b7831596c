using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    /// <summary>
    /// Hooks the host sets before it creates an adapter (see TradeCaller.ConfigureTradeAdapterRuntime):
    /// where adapter logs go, where the log folder lies and how a client code maps to its trade code.
    /// Each hook may stay unset; the adapter then logs nothing, uses a default folder and keeps codes.
    /// </summary>
    public static class TradeAdapterRuntime
    {
        public static Action<string>? LogInfo { get; set; }
        public static Action<string>? LogWarn { get; set; }
        public static Action<string>? LogError { get; set; }
        public static Func<string>? GetLogRootPath { get; set; }
        public static Func<string, Exchange_F, CodeModel?>? GetCodeModel { get; set; }
    }
}
