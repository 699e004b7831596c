/*
 * Validates host-control window requests and defines the records that describe window control
 * payloads and window state. IsRequest recognizes the seven window message types, and Validate
 * checks a JSON payload against the rules for one type. Payloads with unknown properties,
 * out-of-range sizes or moves, or unsupported actions are rejected. Types bound to the main
 * surface (personal-center, workspace, panel, control) are handled first, then window.create, then
 * the types that target a window by windowId. For window.create, SafeData walks the optional
 * initialData tree recursively.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Ai.Runtime;

public sealed record HostControlWindowControlRequest(
    string SurfaceId,
    string Action,
    bool? Enabled = null,
    int? Dx = null,
    int? Dy = null);

public sealed record HostControlWindowInspectRequest(string SurfaceId, string WindowId);

public record HostControlWindowSnapshot(
    string WindowId,
    string Role,
    bool Visible,
    bool Focused,
    string State,
    double Width,
    double Height,
    bool Topmost = false);

/// <summary>
/// AccountEpoch is JsonIgnore'd, so serializing a created window yields the same JSON shape as a
/// plain snapshot.
/// </summary>
public sealed record HostControlWindowCreated(
    string WindowId,
    string Role,
    bool Visible,
    bool Focused,
    string State,
    double Width,
    double Height,
    [property: JsonIgnore] long AccountEpoch,
    bool Topmost = false) : HostControlWindowSnapshot(WindowId, Role, Visible, Focused, State, Width, Height, Topmost);

public static class HostControlWindowContract
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes, counted as UTF-8 bytes of the raw JSON text of initialData.
    /// </summary>
    public const int MaxInitialDataBytes = 64 * 1024;
    public const int MinDimension = 64;
    public const int MaxDimension = 4096;
    /// <summary>
    /// dx and dy for moveBy must each lie in -500..500 inclusive.
    /// </summary>
    public const int MaxMoveDelta = 500;

    public static bool IsRequest(string type) => type is "window.create" or "window.action" or "window.inspect" or "window.control" or "window.panel" or "window.workspace" or "window.personal-center";

    public static bool Validate(string type, JsonElement p, out HostControlErrorCode error)
    {
        // Only the initialData size check changes this to TooLarge. Successful validation also
        // leaves BadRequest here, so callers must rely on the return value.
        error = HostControlErrorCode.BadRequest;
        // Every type requires a JSON object whose surfaceId is a string passing
        // IsSurfaceIdentifier.
        if (p.ValueKind != JsonValueKind.Object || !HostControlProtocol.String(p, "surfaceId", out var surfaceId) || !HostControlProtocol.IsSurfaceIdentifier(surfaceId)) return false;
        // Only surfaceId "main" with action switchAccount or exit is accepted, and no other
        // property may appear.
        if (type == "window.personal-center") return surfaceId == "main" && HostControlProtocol.Only(p, "surfaceId", "action") && HostControlProtocol.String(p, "action", out var personalCenterAction) && personalCenterAction is "switchAccount" or "exit";
        if (type == "window.workspace")
        {
            if (surfaceId != "main" || !HostControlProtocol.String(p, "action", out var workspaceAction)) return false;
            return workspaceAction switch
            {
                "snapshot" => HostControlProtocol.Only(p, "surfaceId", "action"),
                "navigate" => HostControlProtocol.Only(p, "surfaceId", "action", "directoryId") && HostControlProtocol.String(p, "directoryId", out var id) && HostControlProtocol.IsSurfaceIdentifier(id),
                "open-market-tab" => HostControlProtocol.Only(p, "surfaceId", "action", "tab") && HostControlProtocol.String(p, "tab", out var tab) && tab is "plates" or "stocks",
                _ => false
            };
        }
        if (type is "window.panel" or "window.control")
        {
            // 壳内浮窗：surfaceId 固定为 main，由主窗口父窗远程控制。
            if (surfaceId != "main" || !HostControlProtocol.String(p, "action", out var panelAction)) return false;
            if (type == "window.panel")
                return HostControlProtocol.Only(p, "surfaceId", "action") &&
                       panelAction is "popout" or "restore" or "fullscreen" or "fullscreen-restore" or "collapse" or "close";
            // Only admits enabled, dx and dy together, and each action then forbids the ones it
            // does not use. For example, {"action":"moveBy","dx":10,"dy":-20} passes, but adding
            // "enabled" fails.
            if (!HostControlProtocol.Only(p, "surfaceId", "action", "enabled", "dx", "dy")) return false;
            return panelAction switch
            {
                // 主窗口是 WPF External shell：Maximized 会被系统裁到可见区并把关闭按钮推出屏幕，控制面只暴露可逆的“最大化”开关
                "maximize" or "topmost" => Enabled() && !p.TryGetProperty("dx", out _) && !p.TryGetProperty("dy", out _),
                "moveBy" => Move() && !p.TryGetProperty("enabled", out _),
                "minimize" or "restore" or "restoreDefaultSize" => !(p.TryGetProperty("enabled", out _) || p.TryGetProperty("dx", out _) || p.TryGetProperty("dy", out _)),
                _ => false
            };
        }
        if (type == "window.create")
        {
            if (!HostControlProtocol.Only(p, "surfaceId", "role", "title", "width", "height", "initialData") || !HostControlProtocol.String(p, "role", out var role) || !HostControlProtocol.IsSurfaceIdentifier(role) || !Dimensions()) return false;
            // Title is optional. If present, it must be a JSON string of at most 160 characters
            // with no control characters, so a JSON null title fails.
            if (p.TryGetProperty("title", out var title) && (title.ValueKind != JsonValueKind.String || title.GetString() is { } titleValue && (titleValue.Length > 160 || titleValue.Any(char.IsControl)))) return false;
            if (p.TryGetProperty("initialData", out var data))
            {
                if (data.ValueKind != JsonValueKind.Object) return false;
                // The count covers the raw text as received, so whitespace and formatting in the
                // payload count toward the limit.
                var bytes = Encoding.UTF8.GetByteCount(data.GetRawText());
                if (bytes > MaxInitialDataBytes) { error = HostControlErrorCode.TooLarge; return false; }
                if (!SafeData(data)) return false;
            }
            return true;
        }
        // Only window.inspect and window.action reach this point. Any other type string fails at
        // the following check.
        if (!HostControlProtocol.String(p, "windowId", out var windowId) || !HostControlProtocol.IsSurfaceIdentifier(windowId)) return false;
        if (type == "window.inspect") return HostControlProtocol.Only(p, "surfaceId", "windowId");
        if (type != "window.action" || !HostControlProtocol.Only(p, "surfaceId", "windowId", "action", "width", "height", "enabled", "dx", "dy") || !HostControlProtocol.String(p, "action", out var action)) return false;
        if (action is "maximize" or "topmost") return Enabled() && !p.TryGetProperty("width", out _) && !p.TryGetProperty("height", out _) && !p.TryGetProperty("dx", out _) && !p.TryGetProperty("dy", out _);
        if (action == "moveBy") return Move() && !p.TryGetProperty("width", out _) && !p.TryGetProperty("height", out _) && !p.TryGetProperty("enabled", out _);
        // Resize needs both width and height in range, and every other plain action must carry
        // neither. For example, resize with width 800 and height 50 fails because 50 is below
        // MinDimension.
        return !p.TryGetProperty("enabled", out _) && !p.TryGetProperty("dx", out _) && !p.TryGetProperty("dy", out _)
            && action is "show" or "hide" or "focus" or "close" or "minimize" or "restore" or "resize" or "activate-assistant" && Dimensions()
            && (action == "resize"
                ? p.TryGetProperty("width", out _) && p.TryGetProperty("height", out _)
                : !p.TryGetProperty("width", out _) && !p.TryGetProperty("height", out _));

        // A missing key passes this check, so it only bounds the values that are actually
        // supplied.
        bool Dimensions() => new[] { "width", "height" }.All(k => !p.TryGetProperty(k, out _) || HostControlProtocol.Integer(p, k, out var v) && v is >= MinDimension and <= MaxDimension);
        // The enabled value must be a literal JSON boolean. Strings such as "true" and numbers are
        // rejected.
        bool Enabled() => p.TryGetProperty("enabled", out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False;
        bool Move() => HostControlProtocol.Integer(p, "dx", out var dx) && HostControlProtocol.Integer(p, "dy", out var dy) && dx is >= -MaxMoveDelta and <= MaxMoveDelta && dy is >= -MaxMoveDelta and <= MaxMoveDelta;
    }

    /// <summary>
    /// Arrays have each element checked, and scalars always pass. An object fails if a property
    /// name repeats or lowercases to a blocked script-related name at any depth.
    /// </summary>
    private static bool SafeData(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array) return data.EnumerateArray().All(SafeData);
        if (data.ValueKind != JsonValueKind.Object) return true;
        // JsonElement keeps duplicate property names, so this ordinal set detects them. Case still
        // matters for duplicates ("a" and "A" are distinct), while the blocked-name check ignores
        // case through ToLowerInvariant.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in data.EnumerateObject())
        {
            if (!names.Add(property.Name) || property.Name.ToLowerInvariant() is "script" or "javascript" or "jssource" or "scriptsource" or "executejavascript" or "eval" || !SafeData(property.Value)) return false;
        }

        return true;
    }
}
