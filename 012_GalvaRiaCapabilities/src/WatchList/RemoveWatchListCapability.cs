/*
 * Defines the result record and request for removing a watch list entry. The security is
 * identified by keyword, code or market, and the request has no list-type field.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;

namespace GalvaRia.Capabilities.WatchList;

public sealed record RemoveWatchListCapabilityResult(
    string Status,
    string Security,
    string Code,
    string Market,
    int TotalCount);

public sealed class RemoveWatchListCapabilityRequest
{
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }
}
