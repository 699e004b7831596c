/*
 * Holds the host control request type names and byte limits, and checks one request payload
 * against the rules for its type. Validate first requires an object payload whose surfaceId passes
 * HostControlProtocol.IsSurfaceIdentifier, then switches on the type. Window, shell and
 * external-site types go to their own contract classes, and the rest are checked inline. A false
 * result carries BadRequest unless a branch sets Denied, TooLarge or Unsupported. The class keeps
 * no state, so calls are independent.
 */
using System.Text.Json;
using GalvaRia.Util.Net;

namespace GalvaRia.Ai.Runtime;

public static class HostControlPlatformContract
{
    public const string OpenArticle = "article.open";
    public const string OpenMicrophoneSettings = "privacy.openMicrophoneSettings";
    public const string AppPreference = "app.preference";
    public const string ProjectForm = "project.form";
    public const string SavePreview = "preview.saveAs";
    public const string CaptureSharePreview = "share.capturePreview";
    public const string ShareQr = "share.qr";
    /// <summary>
    /// Byte limits used below: 1 MiB of UTF-8 clipboard text, 4 MiB per file.read length, and 50
    /// MiB as the highest file.read offset.
    /// </summary>
    public const int MaxTextBytes = 1_048_576;
    public const int MaxReadBytes = 4_194_304;
    public const int MaxFileBytes = 52_428_800;
    public const int MaxPreviewBytes = 67_108_864;
    /// <summary>
    /// Every listed type has its own case in Validate; any other type reaches the default case
    /// there and is rejected.
    /// </summary>
    public static IReadOnlyList<string> Requests { get; } = Array.AsReadOnly(new[] { OpenArticle, "external.open", "clipboard.read", "clipboard.write", "file.select", "file.read", "menu.show", "theme.select", "preview.openSystem", SavePreview, OpenMicrophoneSettings, "window.create", "window.action", "window.inspect", "window.panel", "window.control", "window.workspace", "window.personal-center", "external-site.request", "external-site.plugin", "shell.panel", AppPreference, ProjectForm, CaptureSharePreview, ShareQr });

    /// <summary>
    /// The comparison is ordinal, so "Article.Open" does not match "article.open".
    /// </summary>
    public static bool IsRequest(string type) => Requests.Contains(type, StringComparer.Ordinal);

    public static bool Validate(string type, JsonElement p, out HostControlErrorCode error)
    {
        // BadRequest is the fallback error for every false return that does not set its own code,
        // including false results from the external-site and shell contracts.
        error = HostControlErrorCode.BadRequest;
        // The surfaceId check runs before the switch, so delegated types must also carry a valid
        // surfaceId.
        if (p.ValueKind != JsonValueKind.Object || !HostControlProtocol.String(p, "surfaceId", out string? surface) || !HostControlProtocol.IsSurfaceIdentifier(surface!)) { return false; }
        // Known always allows surfaceId besides the listed names; Known() with no names leaves
        // surfaceId as the only permitted field.
        bool Known(string[]? fields = null) => HostControlProtocol.Only(p, new[] { "surfaceId" }.Concat(fields ?? Array.Empty<string>()).ToArray());
        bool Text(string key, out string? value) => HostControlProtocol.String(p, key, out value);
        bool Integer(string key, out long value) => HostControlProtocol.Integer(p, key, out value);
        switch (type)
        {
            case CaptureSharePreview:
                // Only the main surface may capture. x and y must lie in 0..8192, width and height
                // in 1..4096, and the area must be at most 4,000,000: 2000×2000 passes, while
                // 2001×2000 = 4,002,000 fails.
                if (!(surface == "main" && Known(new[] { "x", "y", "width", "height" }) && Integer("x", out long captureX) && captureX is >= 0 and <= 8192 && Integer("y", out long captureY) && captureY is >= 0 and <= 8192 && Integer("width", out long captureWidth) && captureWidth is >= 1 and <= 4096 && Integer("height", out long captureHeight) && captureHeight is >= 1 and <= 4096 && captureWidth * captureHeight <= 4_000_000)) { return false; }
                return true;
            case ShareQr:
                if (!(surface == "main" && Known(new[] { "action", "png" }) && Text("action", out string? qrAction) && qrAction is "copy" or "save" && Text("png", out string? qrPng))) { return false; }
                int qrLength = qrPng!.Length;
                // Only the string length of png is bounded, to 44..240,000 characters; its content
                // is not inspected here.
                if (qrLength < 44 || qrLength > 240_000) { return false; }
                return true;
            case "external-site.request": return HostControlExternalSiteContract.Validate(p);
            case "external-site.plugin": return HostControlExternalSiteContract.ValidatePlugin(p);
            case "window.create":
            case "window.action":
            case "window.inspect":
            case "window.control":
            case "window.panel":
            case "window.workspace":
            // These window types pass the out error through, so the window contract chooses the
            // error code rather than the BadRequest default.
            case "window.personal-center": return HostControlWindowContract.Validate(type, p, out error);
            case OpenMicrophoneSettings: return Known();
            case "shell.panel": return HostControlShellContract.Validate(p);
            case ProjectForm:
                if (surface != "main" || !Text("mode", out string? projectMode)) { return false; }
                // The create and pick modes may carry only mode. Rename modes need a name of at
                // most 512 characters with no control characters, and only rename-chat accepts an
                // empty or blank name.
                if (!((projectMode is "create" or "pick-directory" or "pick-files" && Known(new[] { "mode" })) || ((projectMode is "rename" or "rename-chat" or "rename-entry" or "rename-library" or "rename-artifact") && Known(new[] { "mode", "name" }) && Text("name", out string? name) && name!.Length <= 512 && !name.Any(char.IsControl) && (projectMode == "rename-chat" || !string.IsNullOrWhiteSpace(name))))) { return false; }
                return true;
            case AppPreference:
                if (surface != "main") { return false; }
                // Without a key, the payload may hold only surfaceId; once key is present, value
                // is required as well.
                if (!p.TryGetProperty("key", out _)) { return Known(); }
                // value must be a boolean or a string of 1..32 characters, and key must pass the
                // same identifier check as surfaceId.
                if (!(Known(new[] { "key", "value" }) && Text("key", out string? key) && HostControlProtocol.IsSurfaceIdentifier(key!) && p.TryGetProperty("value", out JsonElement value) && (value.ValueKind is JsonValueKind.True or JsonValueKind.False || (value.ValueKind == JsonValueKind.String && value.GetString()!.Length is > 0 and <= 32)))) { return false; }
                return true;
            case SavePreview:
                // sha256 must be exactly 64 lowercase hex characters, so an uppercase digest is
                // rejected. The goto then applies the shared path checks.
                if (surface != "main" || !Known(new[] { "path", "sha256" }) || !Text("sha256", out string? previewHash) || previewHash!.Length != 64 || !previewHash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) { return false; }
                goto case "preview.openSystem";
            case "preview.openSystem":
                // The field check runs only for preview.openSystem, because SavePreview has
                // already checked its own set, which also includes sha256. The path must be
                // 1..4096 characters with no control characters.
                if ((type == "preview.openSystem" && !Known(new[] { "path" })) || !Text("path", out string? path) || path!.Length is > 4096 or 0 || path.Any(char.IsControl)) { return false; }
                // A path that is not fully qualified is refused as Denied rather than BadRequest;
                // on Windows, "C:file" fails this test.
                if (!Path.IsPathFullyQualified(path)) { error = HostControlErrorCode.Denied; return false; }
                break;
            case OpenArticle:
                if (surface != "main" || !Known(new[] { "url", "title" }) || !Text("title", out string? title) || title!.Length > 512 || string.IsNullOrWhiteSpace(title) || title.Any(char.IsControl) || !Text("url", out string? articleUrl)) { return false; }
                // Length is tested before the URL is parsed, so a 3000-character URL gets TooLarge
                // even if it is malformed.
                if (articleUrl!.Length > 2048) { error = HostControlErrorCode.TooLarge; return false; }
                if (articleUrl.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || !Uri.TryCreate(articleUrl, UriKind.Absolute, out Uri? article)) { return false; }
                // A URL that parses but that PublicWebDestination.IsWebUrl rejects is Denied.
                if (!PublicWebDestination.IsWebUrl(article)) { error = HostControlErrorCode.Denied; return false; }
                break;
            case "external.open":
                if (!Known(new[] { "url" }) || !Text("url", out string? external)) { return false; }
                if (external!.Length > 2048) { error = HostControlErrorCode.TooLarge; return false; }
                if (external.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || !Uri.TryCreate(external, UriKind.Absolute, out Uri? webUrl)) { return false; }
                if (webUrl.Scheme != Uri.UriSchemeHttps || webUrl.Host.Length == 0 || webUrl.UserInfo.Length != 0) { error = HostControlErrorCode.Denied; return false; }
                break;
            case "clipboard.read":
            case "clipboard.write":
                if (!(type == "clipboard.read" ? Known(new[] { "format" }) : Known(new[] { "format", "text" })) || !Text("format", out string? format)) { return false; }
                // A missing format is BadRequest; a format that is present but not "text" is
                // Unsupported.
                if (format != "text") { error = HostControlErrorCode.Unsupported; return false; }
                if (type == "clipboard.read") { break; }
                if (!Text("text", out string? clipboardText)) { return false; }
                // The limit counts UTF-8 bytes, not characters: 400,000 three-byte characters give
                // 1,200,000 bytes and exceed it.
                if (System.Text.Encoding.UTF8.GetByteCount(clipboardText!) > MaxTextBytes) { error = HostControlErrorCode.TooLarge; return false; }
                break;
            case "file.select":
                if (!Known(new[] { "purpose", "accept", "multiple" }) || !Text("purpose", out string? purpose) || purpose is not ("attachment" or "import") || !p.TryGetProperty("multiple", out JsonElement multiple) || multiple.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || !p.TryGetProperty("accept", out JsonElement accept) || accept.ValueKind != JsonValueKind.Array) { return false; }
                if (accept.GetArrayLength() > 50) { error = HostControlErrorCode.TooLarge; return false; }
                // Each entry must be a dot followed by 1..15 ASCII letters or digits. The second
                // pass rejects case-insensitive repeats, so ".png" and ".PNG" together fail.
                return accept.EnumerateArray().All(a => a.ValueKind == JsonValueKind.String && a.GetString() is { Length: >= 2 and <= 16 } value && value[0] == '.' && value[1..].All(char.IsAsciiLetterOrDigit)) &&
                    accept.EnumerateArray().Select(a => a.GetString()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == accept.GetArrayLength();
            case "file.read":
                if (!Known(new[] { "handle", "offset", "length" }) || !Text("handle", out string? handle) || !HostControlProtocol.IsSurfaceIdentifier(handle!)) { return false; }
                // offset and length are optional. When present, offset must be 0..MaxFileBytes,
                // and length must be positive and no more than MaxReadBytes, with only an
                // oversized length reported as TooLarge.
                if (p.TryGetProperty("offset", out _) && (!Integer("offset", out long offset) || offset is < 0 or > MaxFileBytes)) { return false; }
                if (p.TryGetProperty("length", out _))
                {
                    if (!Integer("length", out long length) || length <= 0) { return false; }
                    if (length > MaxReadBytes) { error = HostControlErrorCode.TooLarge; return false; }
                }
                break;
            case "menu.show":
                // point may hold only x and y, and each must pass Coordinate.
                if (!Known(new[] { "items", "point" }) || !p.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array || !p.TryGetProperty("point", out JsonElement point) || point.ValueKind != JsonValueKind.Object || !HostControlProtocol.Only(point, new[] { "x", "y" }) || !Coordinate(point, "x") || !Coordinate(point, "y")) { return false; }
                if (items.GetArrayLength() > 50) { error = HostControlErrorCode.TooLarge; return false; }
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // ids.Add returns false on a repeated id, which rejects the whole menu. The
                    // control-character test on label runs before the length test, so a long label
                    // with a tab is BadRequest rather than TooLarge.
                    if (item.ValueKind != JsonValueKind.Object || !HostControlProtocol.Only(item, new[] { "id", "label", "disabled", "separator", "danger" }) || !HostControlProtocol.String(item, "id", out string? id) || !HostControlProtocol.IsSurfaceIdentifier(id!) || !ids.Add(id!) || !HostControlProtocol.String(item, "label", out string? label) || label!.Any(char.IsControl)) { return false; }
                    if (label!.Length > 80) { error = HostControlErrorCode.TooLarge; return false; }
                    // The disabled, separator and danger flags are optional, but each one present
                    // must be a JSON boolean.
                    if (new[] { "disabled", "separator", "danger" }.Any(key => item.TryGetProperty(key, out JsonElement flag) && flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))) { return false; }
                }
                break;
            case "theme.select":
                // expectedRevision must be an integer from 0 to 9,007,199,254,740,991 inclusive.
                if (!Known(new[] { "id", "expectedRevision" }) || !Text("id", out string? themeId) || !HostControlProtocol.IsSurfaceIdentifier(themeId!) || !Integer("expectedRevision", out long revision) || revision is < 0 or > 9_007_199_254_740_991) { return false; }
                break;
            default: return false;
        }
        // Cases that end in break reach this line and succeed; cases that return decide their own
        // result.
        return true;
    }

    /// <summary>
    /// Fractional values pass, such as 12.5, while NaN, infinities, negatives and values above
    /// 100000 fail.
    /// </summary>
    private static bool Coordinate(JsonElement p, string name) => p.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number) && double.IsFinite(number) && number is >= 0 and <= 100000;
}
