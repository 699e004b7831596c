namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// 拖拽幽灵在 Origin 命中区中的状态。
/// </summary>
public enum DiyDragGhostState
{
    /// <summary>
    /// Being first, Available is also the default of an unset ghost state.
    /// </summary>
    Available,
    Invalid,
}
