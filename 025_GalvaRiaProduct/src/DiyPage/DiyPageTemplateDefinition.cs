/*
 * Holds an immutable page template: its name, its origin, the root layout node and an optional
 * Base64 thumbnail, with a shortcut that flags templates from the blank source.
 */
namespace GalvaRia.Product.DiyPage;

internal sealed class DiyPageTemplateDefinition
{
    public DiyPageTemplateDefinition(
        string name,
        DiyPageTemplateSource source,
        DiyLayoutNode root,
        string? thumbnailDataBase64 = null)
    {
        Name = name;
        Source = source;
        Root = root;
        ThumbnailDataBase64 = thumbnailDataBase64;
    }

    public string Name { get; }

    public DiyPageTemplateSource Source { get; }

    public DiyLayoutNode Root { get; }

    public string? ThumbnailDataBase64 { get; }

    /// <summary>
    /// True only for the Blank source value.
    /// </summary>
    public bool IsBlank => Source == DiyPageTemplateSource.Blank;
}
