using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.WatchList;

/// <summary>Request body for the ReorderWatchList capability.</summary>
public sealed class ReorderWatchListCapabilityRequest
{
    /// <summary>"MoveUp" | "MoveDown" | "MoveTop" | "MoveBottom".</summary>
    [Required]
    public string Operation { get; set; } = string.Empty;

    /// <summary>
    /// Keyword used to look up the security to move; an alternative to
    /// <see cref="Code"/> or <see cref="TargetIndex"/>.
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// Korea market code paired with <see cref="Code"/>. Supply together with
    /// <c>Code</c> to disambiguate when the same
    /// ticker appears under multiple markets in the group.
    /// </summary>
    public string? Market { get; set; }

    /// <summary>6-digit security ticker.</summary>
    public string? Code { get; set; }

    /// <summary>1-indexed up-pushed position of the row.</summary>
    public int? TargetIndex { get; set; }
}

/// <summary>
/// Typed result returned by the ReorderWatchList capability's Handle method.
/// </summary>
/// <param name="Status"><c>"Reordered"</c> or <c>"AlreadyAtTargetPosition"</c>.</param>
/// <param name="Security">Same-request security label when the target was resolved.</param>
/// <param name="Code">Six-digit security ticker, e.g. <c>"005930"</c>.</param>
/// <param name="Market">Echoed market: <c>USP</c> (KOSPI) / <c>USD</c> (KOSDAQ) / <c>NXT</c> (Nextrade).</param>
/// <param name="TotalCount">Watch-list inventory cardinality after the move.</param>
public sealed record ReorderWatchListCapabilityResult(
    string Status,
    string? Security,
    string? Code,
    string Market,
    int TotalCount);
