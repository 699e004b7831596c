/*
 * Init-only inputs for an update install: Version, ArtifactPath and Checksum must be set in the
 * initializer, while the flags and optional strings default to false and null.
 */
namespace GalvaRia.Interface.Update
{
    public sealed class UpdateInstallRequest
    {
        public required string Version { get; init; }
        public required string ArtifactPath { get; init; }
        public required string Checksum { get; init; }
        public bool IsPreparedApplication { get; init; }
        public bool RelaunchAfterInstall { get; init; }
        public string? OperationId { get; init; }
        public string? RecoveryUrl { get; init; }
    }
}
