/*
 * Holds an update install outcome: a success flag and optional text fields for status, message,
 * failed step, elapsed milliseconds kept as strings, log path and recovery URL.
 */
namespace GalvaRia.Interface.Update;

public sealed class UpdateInstallResult
{
    public bool Success { get; init; }

    public string? Version { get; init; }

    public string? Status { get; init; }

    public string? Message { get; init; }

    public string? Time { get; init; }

    public string? FailedStep { get; init; }

    public string? StepElapsedMs { get; init; }

    public string? TotalElapsedMs { get; init; }

    public string? LogPath { get; init; }

    public string? RecoveryUrl { get; init; }
}
