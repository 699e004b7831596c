/*
 * Plain request and result shapes for workspace capabilities. The request classes are mutable,
 * with settable properties, and the results are immutable records returned as capability payloads.
 * AddWidgetCapabilityRequest and AddWidgetCapabilityResult are the pair read and built by
 * AddWidgetCapability.
 */
namespace GalvaRia.Capabilities.Workspace;

public sealed class AddWidgetCapabilityRequest
{
    /// <summary>
    /// Defaults to empty rather than null, so a request with no key reaches AddWidgetCapability's
    /// blank check and fails as invalid_widget_key.
    /// </summary>
    public string WidgetKey { get; set; } = string.Empty;

    /// <summary>
    /// Null is passed unchanged to the widget port.
    /// </summary>
    public string? PageKey { get; set; }
}

/// <summary>
/// Being a record, two results with the same key, page and message compare equal.
/// </summary>
public sealed record AddWidgetCapabilityResult(
    string WidgetKey,
    string? PageKey,
    string Message);

public sealed class SetCurrentSecurityCapabilityRequest
{
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    public string? PageKey { get; set; }
}

public sealed record SetCurrentSecurityCapabilityResult(
    string ResolvedCode,
    string? ResolvedMarket,
    string Message);

public sealed class InsertChartCapabilityRequest
{
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    public string? PageKey { get; set; }

    /// <summary>
    /// These defaults apply only when the property is never assigned; an explicit null replaces
    /// them.
    /// </summary>
    public string? Position { get; set; } = "right";

    public string? Period { get; set; } = "1d";
}

public sealed record InsertChartCapabilityResult(
    string ResolvedCode,
    string? ResolvedMarket,
    string? Period,
    string? Position,
    string Message);

public sealed class SwitchPageCapabilityRequest
{
    public string PageKey { get; set; } = string.Empty;

    public string? PrimaryTab { get; set; }

    public string? SecondaryTab { get; set; }
}

public sealed record SwitchPageCapabilityResult(
    string? PageKey,
    string Message);

public sealed class WidgetGetStateCapabilityRequest
{
    public string? WidgetTypeKey { get; set; }

    public string? PageKey { get; set; }
}

public sealed class WidgetSetConfigCapabilityRequest
{
    /// <summary>
    /// Required-looking strings default to empty, so a missing value shows up as "" and not as
    /// null.
    /// </summary>
    public string WidgetTypeKey { get; set; } = string.Empty;

    public string ConfigKey { get; set; } = string.Empty;

    public string ConfigValue { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    public string? InstanceHint { get; set; }
}

public sealed record WidgetSetConfigCapabilityResult(
    string WidgetTypeKey,
    string ConfigKey,
    string ConfigValue,
    string Message);
