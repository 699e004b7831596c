/*
 * Describes one stock in a limit pool: its Security and name, plus optional percent, streak,
 * reason, times, counts and concepts.
 */
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;




/// <summary>
/// Concepts is null when the caller leaves it out.
/// </summary>
internal sealed record PanoramaLimitStock(
    Security Security,
    string Name,
    double? Percent,
    string? Streak,
    string? Reason,
    string? Time,
    string? LastTime,
    int? ContinueCount,
    int? OpenCount,
    IReadOnlyList<string>? Concepts = null);
