namespace GalvaRia.Workspace.DiyPage;

/// <summary>分割条里的一页（含其所属标签），右键「分离为浮动窗口」用</summary>
internal sealed record DiyPageSplitterEntry(
    DiyLayoutSurface.LayoutSplitterState State,
    DiyPageTabData Tab);
