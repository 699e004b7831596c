/*
 * Holds one validation's overall status, per-claim checks, errors and gaps.
 */
namespace GalvaRia.Ai.Runtime;
public sealed record ResearchValidationResult(string status, IReadOnlyList<ResearchClaimCheck> claims, IReadOnlyList<string> errors, IReadOnlyList<string> gaps);
