namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// What the community site does with a navigation: Allow lets the view follow it, Deny drops it,
/// and the others are run by the site in place of the view.
/// </summary>
internal enum CommunityNavigationAction
{
    Allow,
    Deny,
    SameWindow,
    Popup,
    External,
    Stock,
    Unsupported
}
