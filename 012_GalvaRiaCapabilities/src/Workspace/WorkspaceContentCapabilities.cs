/*
 * Request and result shapes for workspace content capabilities. Requests are mutable classes with
 * settable properties so they can be filled in member by member, while results are positional
 * records that are immutable once created.
 */
namespace GalvaRia.Capabilities.Workspace;

using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

public sealed class AddWidgetCapabilityRequest
{
    public string WidgetKey { get; set; } = string.Empty;
    public string? PageKey { get; set; }
}

public sealed record AddWidgetCapabilityResult(string WidgetKey, string PageKey, string Message);

public sealed class SetCurrentSecurityCapabilityRequest
{
    /// <summary>
    /// A security can be given by keyword or by code and market. All of these properties are
    /// nullable, and nothing here requires any one of them.
    /// </summary>
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    public string? PageKey { get; set; }
}

public sealed record SetCurrentSecurityCapabilityResult(string ResolvedCode, string ResolvedMarket, string Message);

public sealed class InsertChartCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    /// <summary>
    /// Position and Period have non-null defaults, so they are set even when the request leaves
    /// them out.
    /// </summary>
    public string Position { get; set; } = "right";
    public string Period { get; set; } = "1d";
    public string? PageKey { get; set; }
}
