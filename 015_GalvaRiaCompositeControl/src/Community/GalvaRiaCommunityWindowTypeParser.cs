namespace GalvaRia.CompositeControl.Community;

/// <summary>
/// Reads the window type a community page passes as text: an enum name in any case ("post",
/// "Details", "imagePreview") or its number ("0" to "2"). Anything else opens a post window.
/// </summary>
public static class GalvaRiaCommunityWindowTypeParser
{
    public static GalvaRiaCommunityWindowType Parse(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return GalvaRiaCommunityWindowType.Post;
        }

        if (int.TryParse(text, out var number))
        {
            return Enum.IsDefined(typeof(GalvaRiaCommunityWindowType), number)
                ? (GalvaRiaCommunityWindowType)number
                : GalvaRiaCommunityWindowType.Post;
        }

        return Enum.TryParse<GalvaRiaCommunityWindowType>(text, ignoreCase: true, out var parsed)
            ? parsed
            : GalvaRiaCommunityWindowType.Post;
    }
}
