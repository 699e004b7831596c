/*
 * Three text style choices, name, quote and badge, with nothing else.
 */
namespace GalvaRia.Workspace.MiniAssist.Native
{
    /// <summary>C++ CMenuBar 的文字样式。</summary>
    public enum MenuBarTextStyle
    {
        Name,
        Quote,
        Badge
    }
}
