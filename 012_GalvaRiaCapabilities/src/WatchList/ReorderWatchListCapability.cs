/*
 * Defines the result record and request for moving a watch list entry. The request names the
 * security, the list type, an optional target position and the operation to perform.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;

namespace GalvaRia.Capabilities.WatchList;

public sealed record ReorderWatchListCapabilityResult(
    string Status,
    string Security,
    string Code,
    string Market,
    int TotalCount);

public sealed class ReorderWatchListCapabilityRequest
{
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    public string? WatchListType { get; set; }

    public int? TargetIndex { get; set; }

    /// <summary>
    /// Required rejects the empty-string default under data-annotation validation, so an operation
    /// must be supplied explicitly.
    /// </summary>
    [Required]
    public string Operation { get; set; } = string.Empty;
}
