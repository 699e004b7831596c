/*
 * Begin and End are called as a pair around one interactive resize of the host.
 */
namespace GalvaRia.Interface.DiyPage;

/// <summary>面板内部需要知道宿主是否处于交互式尺寸调整，以降低中间帧的非可见成本时实现。</summary>
public interface IInteractiveResizeAware
{
    void BeginInteractiveResize();

    void EndInteractiveResize();
}
