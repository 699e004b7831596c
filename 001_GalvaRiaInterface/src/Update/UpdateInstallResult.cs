/*
 * Outcome of an update install as init-only values: a Success flag plus nullable strings,
 * including timings held as text rather than numbers, so absent fields just stay null.
 */
namespace GalvaRia.Interface.Update
{
    public sealed class UpdateInstallResult
    {
        public bool Success { get; init; }
        public string? Version { get; init; }
        public string? OperationId { get; init; }
        public string? Status { get; init; }
        public string? Message { get; init; }
        public string? Time { get; init; }
        public string? FailedStep { get; init; }
        public string? StepElapsedMs { get; init; }
        public string? TotalElapsedMs { get; init; }
        public string? LogPath { get; init; }
        public string? RecoveryUrl { get; init; }
    }
}
