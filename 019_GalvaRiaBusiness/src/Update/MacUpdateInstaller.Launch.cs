using GalvaRia.Logging;

namespace GalvaRia.Business.Update;

public sealed partial class MacUpdateInstaller
{
    /// <summary>
    /// Starts the updater helper app bundled at HelperRelativePath inside applicationPath through
    /// /usr/bin/open, handing it the script arguments. Returns a short launch description, or null
    /// when the helper is missing or the launcher does not succeed within HostReadyTimeout. How the
    /// helper confirms readiness is not part of these sources, so readyTimeout, the watched process
    /// and the log path are only recorded here.
    /// </summary>
    private static async Task<string?> TryLaunchInstallerAppAsync(
        string applicationPath,
        List<string> scriptArgs,
        string logPath,
        int processId,
        string processName,
        TimeSpan readyTimeout)
    {
        var helperPath = Path.Combine(applicationPath, HelperRelativePath);
        if (!Directory.Exists(helperPath))
        {
            LogHelper.Quote.LogWarn($"MacUpdateInstaller: installer helper missing. helper={helperPath}");
            return null;
        }

        var launcherArgs = new List<string> { "-n", helperPath, "--args" };
        launcherArgs.AddRange(scriptArgs);
        LogHelper.Quote.LogInfo($"MacUpdateInstaller: launching helper. helper={helperPath} pid={processId} process={processName} log={logPath} readyTimeout={readyTimeout}");
        return await RunLauncherCommandAsync("/usr/bin/open", launcherArgs).ConfigureAwait(false)
            ? $"helper={helperPath}"
            : null;
    }
}
