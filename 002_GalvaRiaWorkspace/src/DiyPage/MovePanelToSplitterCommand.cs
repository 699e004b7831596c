namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 将 Panel 加入指定 Splitter 末尾的命令。
    /// </summary>
    /// <param name="SourceNode">要加入的 Panel 节点。</param>
    /// <param name="SplitNode">目标 Splitter。</param>
    public sealed record MovePanelToSplitterCommand(DiyLayoutNode SourceNode, DiyLayoutNode SplitNode);
}
