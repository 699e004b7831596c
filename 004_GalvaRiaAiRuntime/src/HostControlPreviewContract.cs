/*
 * Sorts bare file extensions into an allowed set and a blocked set, and turns a path into an
 * extension label for auditing.
 */
namespace GalvaRia.Ai.Runtime;

public static class HostControlPreviewContract
{
    public static bool IsAllowedExtension(string extension)
    {
        // Matching is exact and case-sensitive, so callers must pass the extension lowercased and
        // without its dot.
        return extension is "pdf" or "doc" or "xls" or "ppt" or "jpg" or "csv" or "txt" or "png" or "gif" or "docx" or "xlsx" or "pptx" or "json" or "jpeg" or "webp" or "md";
    }

    public static bool IsBlockedExtension(string extension)
    {
        return extension is "app" or "pkg" or "ps1" or "sh" or "js" or "py" or "html"
            or "htm" or "svg" or "exe" or "bat" or "cmd" or "vbs" or "jar" or "dmg" or "command"
            or "cjs" or "mjs" or "msi";
    }

    public static string AuditExtension(string path)
    {
        // For "a.final.DOCX" this gives "docx". A path with no extension gives "none", and an
        // extension in neither set gives "other".
        string extension = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return string.IsNullOrEmpty(extension) ? "none" : IsAllowedExtension(extension) || IsBlockedExtension(extension) ? extension : "other";
    }
}
