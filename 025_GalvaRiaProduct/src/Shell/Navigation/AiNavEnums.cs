namespace GalvaRia.Product.Shell.Navigation;

/// <summary>The two hover menus of the navigation rail.</summary>
public enum AiNavMenuKind
{
    Market,
    More
}

/// <summary>The background meanings of a rail button.</summary>
public enum AiNavRailButtonBackground
{
    Transparent,
    Hover,
    Selected,
    SelectedHover,
    SubItemSelected
}
