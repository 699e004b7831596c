namespace GalvaRia.CompositeControl.Settings.Shell;

/// <summary>
/// Marks settings content that scrolls by itself, so the tabbed section does not wrap it in
/// another scroll viewer.
/// </summary>
internal interface ISettingsOwnScrollableContent
{
}
