/*
 * Supplies the desktop host's file locations for the GMS component: the config file path, a "gms"
 * subfolder of the app log directory, a per-account udid file path, and an ordered list of
 * candidate native library locations for the current operating system.
 */
using System.Runtime.InteropServices;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Gms;

namespace GalvaRia.Desktop;

internal sealed class DesktopGmsRuntimeEnvironment : IGmsRuntimeEnvironment
{
    public string ConfigFilePath => AppPaths.GetGmsConfigPath();

    public string LogDirectoryPath => Path.Combine(AppPaths.LogDir, "gms");

    public IReadOnlyList<string> GetNativeLibraryCandidates()
    {
        string baseDirectory = AppContext.BaseDirectory;
        // Each list goes from the app base directory, then runtime-identifier subfolders, and ends
        // with a bare file name that has no directory part.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new[]
            {
                Path.Combine(baseDirectory, "hdp.dll"),
                Path.Combine(baseDirectory, "win-x64", "hdp.dll"),
                Path.Combine(baseDirectory, "libs", "win-x64", "hdp.dll"),
                "hdp.dll"
            };
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new[]
            {
                Path.Combine(baseDirectory, "libhdp.dylib"),
                Path.Combine(baseDirectory, "hdp.dylib"),
                Path.Combine(baseDirectory, "osx", "libhdp.dylib"),
                Path.Combine(baseDirectory, "libs", "osx", "libhdp.dylib"),
                "libhdp.dylib",
                "hdp.dylib"
            };
        }
        // Any platform that is neither Windows nor macOS gets the Linux .so list.
        return new[]
        {
            Path.Combine(baseDirectory, "libhdp.so"),
            Path.Combine(baseDirectory, "linux-x64", "libhdp.so"),
            Path.Combine(baseDirectory, "libs", "linux-x64", "libhdp.so"),
            "libhdp.so"
        };
    }

    /// <summary>
    /// A null, empty or whitespace-only account maps to "anonymous". Other accounts are trimmed, so
    /// " alice " and "alice" resolve to the same udid file.
    /// </summary>
    public string GetUdidFilePath(string account) => AppPaths.GetGmsUdidPath(string.IsNullOrWhiteSpace(account) ? "anonymous" : account.Trim());
}
