namespace GalvaRia.CompositeControl;

/// <summary>
/// Optional lifetime hook of a bridge object: called when the web view starts a new navigation,
/// before any script of the next document is injected, so state of the old document can be
/// released.
/// </summary>
internal interface CalreVioWebDocumentLifetime
{
    void OnNavigationStarted();
}
