namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Folders the adapters hand to their SDKs.
    /// </summary>
    public static class AdapterPaths
    {
        /// <summary>
        /// The "TradeSdk" folder under the host's log root (TradeAdapterRuntime.GetLogRootPath), or
        /// under the local application data folder when no root is set; it is created if missing.
        /// </summary>
        public static string GetSdkLogPath()
        {
            var root = TradeAdapterRuntime.GetLogRootPath?.Invoke();
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvaRia", "log");
            }
            var path = Path.Combine(root, "TradeSdk");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
