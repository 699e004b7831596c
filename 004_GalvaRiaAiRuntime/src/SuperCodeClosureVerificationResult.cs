/*
 * Carries the outcome of a closure verification: reason code, manifest, verified closure, path and
 * hash-reuse flag.
 */
namespace GalvaRia.Ai.Runtime;

public sealed record SuperCodeClosureVerificationResult(
    bool Success,
    string ReasonCode,
    SuperCodeClosureManifest? Manifest)
{
    internal SuperCodeVerifiedClosure? VerifiedClosure { get; init; }

    public string? RelativePath { get; init; }

    public bool ContentHashReused { get; init; }
}
