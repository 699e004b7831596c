/*
 * Three menu bar text styles: Name, Quote and Badge; Name is the default value.
 */
namespace GalvaRia.Workspace.MiniAssist.Native;
public enum MenuBarTextStyle
{
    Name,
    Quote,
    Badge
}
