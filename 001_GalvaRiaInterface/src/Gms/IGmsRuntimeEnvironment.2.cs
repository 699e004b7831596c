using System.Collections.Generic;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// Exposes platform specific file and native runtime details.
/// </summary>
public interface IGmsRuntimeEnvironment
{
    /// <summary>
    /// Gets the GMS config file path.
    /// </summary>
    string ConfigFilePath { get; }

    /// <summary>
    /// Gets the direct log output directory path.
    /// </summary>
    string LogDirectoryPath { get; }

    /// <summary>
    /// Gets native library search paths in runtime priority order.
    /// </summary>
    IReadOnlyList<string> GetNativeLibraryCandidates();

    /// <summary>
    /// Gets the account based UDID file path.
    /// </summary>
    string GetUdidFilePath(string account);
}
