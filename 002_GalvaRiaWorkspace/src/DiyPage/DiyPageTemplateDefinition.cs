namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// Every member is set once in the constructor. Root is stored as the reference passed in.
/// </summary>
public sealed class DiyPageTemplateDefinition
{
    public DiyPageTemplateDefinition(
        string name,
        DiyPageTemplateSource source,
        DiyLayoutNode root,
        string? thumbnailDataBase64 = null,
        bool isInternalSystemTemplate = false,
        bool preserveUngroupedContainers = false,
        bool isClosable = false,
        bool hideNewButtonWhenPresent = false)
    {
        Name = name;
        Source = source;
        Root = root;
        ThumbnailDataBase64 = thumbnailDataBase64;
        IsInternalSystemTemplate = isInternalSystemTemplate;
        PreserveUngroupedContainers = preserveUngroupedContainers;
        IsClosable = isClosable;
        HideNewButtonWhenPresent = hideNewButtonWhenPresent;
    }

    public string Name { get; }
    public DiyPageTemplateSource Source { get; }
    public DiyLayoutNode Root { get; }
    public string? ThumbnailDataBase64 { get; }
    public bool IsInternalSystemTemplate { get; }
    public bool PreserveUngroupedContainers { get; }
    /// <summary>A page made from this template may be closed by the user.</summary>
    public bool IsClosable { get; }
    /// <summary>The new-page button is hidden while a page made from this template is open.</summary>
    public bool HideNewButtonWhenPresent { get; }

    /// <summary>
    /// Depends only on Source; Root may still hold nodes.
    /// </summary>
    public bool IsBlank => Source == DiyPageTemplateSource.Blank;
}
