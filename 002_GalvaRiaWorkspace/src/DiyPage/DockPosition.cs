/*
 * Six dock positions: None, Center, and the Top, Bottom, Left and Right edges.
 */
namespace GalvaRia.Workspace.DiyPage;
public enum DockPosition
{
    None,
    Center,
    Top,
    Bottom,
    Left,
    Right
}
