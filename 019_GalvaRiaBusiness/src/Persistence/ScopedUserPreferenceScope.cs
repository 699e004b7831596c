/*
 * Turns a scope id into a stable key: a GUID becomes its lowercase hyphenated form, blank input
 * becomes the trimmed default, and anything else is only trimmed.
 */
namespace GalvaRia.Business.Persistence;

/// <summary>正規化使用者偏好功能的作用域識別碼。</summary>
public static class ScopedUserPreferenceScope
{
    /// <summary>將空白或無效作用域轉成穩定預設值。</summary>
    public static string Normalize(string scopeId, string defaultScopeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultScopeId);

        string normalized = (scopeId ?? string.Empty).Trim();
        return Guid.TryParse(normalized, out Guid parsed)
            ? parsed.ToString("D")
            : string.IsNullOrWhiteSpace(normalized) ? defaultScopeId.Trim() : normalized;
    }
}
