using Avalonia.Controls;
namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Builds workspace preview content for a fixed canvas tab. The returned content is owned and
/// parented by the active render area.
/// </summary>
public delegate Control WorkspaceFixedTabContentFactory(string tabKey, Grid renderArea);
