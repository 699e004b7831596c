namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 关闭面板单页命令。
    /// </summary>
    /// <param name="Node">目标 Panel（含多页时只关闭其中一页）。</param>
    /// <param name="TabIndex">要关闭的页签下标（0-based）。</param>
    public sealed record ClosePanelTabCommand(DiyLayoutNode Node, int TabIndex);
}
