namespace GalvaRia.Workspace.MiniAssist
{
    /// <summary>
    /// 状态栏定位锚点，窗口用它放到点击按钮下方。
    /// </summary>
    public readonly record struct MiniAssistMenuBarAnchor(
        double X,
        double Width,
        double CenterFraction,
        int ScreenIndex = -1);
}
