using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.WatchList;

/// <summary>One exact watch-list row replacement.</summary>
public sealed class ReplaceWatchListContractItemRequest
{
    /// <summary>
    /// [Required] rejects empty strings, so the empty default fails validation until set; code plus
    /// market identify the row, since one ticker can appear under several markets.
    /// </summary>
    [Required]
    public string SourceCode { get; set; } = string.Empty;

    [Required]
    public string SourceMarket { get; set; } = string.Empty;

    [Required]
    public string TargetCode { get; set; } = string.Empty;

    [Required]
    public string TargetMarket { get; set; } = string.Empty;
}

/// <summary>Request body for the ReplaceWatchListContracts capability.</summary>
public sealed class ReplaceWatchListContractsCapabilityRequest
{
    /// <summary>
    /// [Required] rejects only null for a list, so an empty Replacements array still passes
    /// validation.
    /// </summary>
    [Required]
    public IReadOnlyList<ReplaceWatchListContractItemRequest> Replacements { get; set; } =
        Array.Empty<ReplaceWatchListContractItemRequest>();
}

/// <summary>Typed result for one exact watch-list row replacement.</summary>
public sealed record ReplaceWatchListContractItemResult(
    string SourceSecurity,
    string SourceCode,
    string SourceMarket,
    string TargetSecurity,
    string TargetCode,
    string TargetMarket);

/// <summary>Typed result returned by the ReplaceWatchListContracts capability.</summary>
public sealed record ReplaceWatchListContractsCapabilityResult(
    IReadOnlyList<ReplaceWatchListContractItemResult> Replacements,
    int TotalCount);
