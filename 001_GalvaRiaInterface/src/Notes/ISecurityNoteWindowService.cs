using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Notes;

/// <summary>
/// 数据模块请求记事窗口服务（模态 Dialog）的统一能力入口。
///
/// 数据模块（如行情表格行菜单、图表切换按钮）只持有此接口，
/// 不感知顶层窗口宿主与 NoteService 的组装细节。
/// </summary>
public interface ISecurityNoteWindowService
{
    /// <summary>
    /// owner is the parent window of the modal note dialog.
    /// </summary>
    void Show(Window owner, Security security);
}
