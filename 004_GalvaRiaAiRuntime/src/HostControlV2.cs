using System.Text.Json;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Immutable records for window creation, window action and panel requests; omitted optional values
/// stay null.
/// </summary>
public sealed record HostControlWindowCreateRequest(string SurfaceId, string Role, string? Title = null, int? Width = null, int? Height = null, JsonElement? InitialData = null);
public sealed record HostControlWindowActionRequest(string SurfaceId, string WindowId, string Action, int? Width = null, int? Height = null, bool? Enabled = null, int? Dx = null, int? Dy = null);
public sealed record HostControlPanelRequest(string SurfaceId, string Action);
