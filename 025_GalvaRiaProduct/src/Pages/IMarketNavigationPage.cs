namespace GalvaRia.Product.Pages;

/// <summary>
/// A market page whose inner tabs can be reported and reached as a path of tab titles.
/// </summary>
internal interface IMarketNavigationPage
{
    /// <summary>The titles of the tabs shown now, outermost first.</summary>
    IReadOnlyList<string> NavigationPath { get; }

    /// <summary>Shows the tabs named by the path; false when a title is unknown.</summary>
    bool Navigate(IReadOnlyList<string> path);
}
