namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 将 Widget 插入到 Splitter 末尾子节点的命令。
    /// </summary>
    /// <param name="SplitNode">目标 Splitter。</param>
    /// <param name="WidgetKey">Widget 标识。</param>
    /// <param name="Title">面板标题。</param>
    public sealed record InsertWidgetToSplitterCommand(DiyLayoutNode SplitNode, string WidgetKey, string Title);
}
