namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Adapter-side log front: forwards to the hooks in TradeAdapterRuntime, so the adapter logs into
    /// the host's trade log. A failing log hook never breaks the adapter.
    /// </summary>
    public static class AdapterLogger
    {
        public static void Info(string msg) => Write(TradeAdapterRuntime.LogInfo, msg);

        public static void Warn(string msg) => Write(TradeAdapterRuntime.LogWarn, msg);

        public static void Error(string msg) => Write(TradeAdapterRuntime.LogError, msg);

        private static void Write(Action<string>? sink, string msg)
        {
            try
            {
                sink?.Invoke(msg);
            }
            catch
            {
            }
        }
    }
}
