/*
 * Describes one update install, where version and artifact path are required and relaunch and
 * recovery URL are optional.
 */
namespace GalvaRia.Interface.Update;

public sealed class UpdateInstallRequest
{
    public required string Version { get; init; }

    public required string ArtifactPath { get; init; }

    public bool RelaunchAfterInstall { get; init; }

    public string? RecoveryUrl { get; init; }
}
