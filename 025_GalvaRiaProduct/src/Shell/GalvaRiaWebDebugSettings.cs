using System.IO;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>
/// The web debugging switch of the debug window: whether the protocol debug page opens the
/// WebView debugger when it loads. Kept in the WebView debug settings file and read once, then
/// cached.
/// </summary>
internal static class GalvaRiaWebDebugSettings
{
    private static readonly object SyncRoot = new();
    private static bool? _devToolsAutoOpenEnabled;

    private sealed class State
    {
        public bool AutoOpenDevTools { get; set; }
    }

    /// <summary>A missing or unreadable file counts as off.</summary>
    public static bool IsDevToolsAutoOpenEnabled
    {
        get
        {
            lock (SyncRoot)
            {
                _devToolsAutoOpenEnabled ??= JsonHelper.TryReadJsonFileData<State>(AppPaths.GetWebViewDebugSettingsPath(), out var state)
                    && state?.AutoOpenDevTools == true;
                return _devToolsAutoOpenEnabled.Value;
            }
        }
    }

    /// <summary>Saves the switch; on failure the cached value is kept and the reason returned.</summary>
    public static bool TrySetDevToolsAutoOpenEnabled(bool enabled, out string? errorMessage)
    {
        lock (SyncRoot)
        {
            try
            {
                JsonHelper.SaveJsonFile(new State { AutoOpenDevTools = enabled }, AppPaths.GetWebViewDebugSettingsPath());
                _devToolsAutoOpenEnabled = enabled;
                errorMessage = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                LogHelper.Quote.LogError("[GalvaRiaWebDebugSettings] Save failed: " + ex.GetType().Name);
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
