using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 统一品种搜索控制器。供主页面和面板组复用。
/// </summary>
public interface ISecuritySearchController : IDisposable
{
    /// <summary>
    /// 当前是否有 popup 交互正在进行中（含最近刚关闭的窗口）。
    /// 供 Page / UiPage 在 Flyout 误关闭检测中使用，防止 popup 交互被误判。
    /// </summary>
    bool IsPopupInteractionActive { get; }

    /// <summary>
    /// 设置收藏列表上下文元素（用于初始化收藏列表）。
    /// </summary>
    void SetFavoriteContext(Control? favoriteContext);

    /// <summary>
    /// 设置选择结果处理回调。
    /// </summary>
    void SetSelectionHandler(Func<SecuritySearchSelection, bool> selectionHandler);

    /// <summary>
    /// 处理搜索框聚焦。
    /// </summary>
    void HandleFocused(Control placementTarget, string searchText);

    /// <summary>
    /// 处理搜索框失焦。
    /// </summary>
    void HandleLostFocus();

    /// <summary>
    /// 处理搜索框文本变化。
    /// </summary>
    void HandleTextChanged(Control placementTarget, string searchText);

    /// <summary>
    /// 处理键盘事件。返回 true 表示已消费（阻止默认处理）。
    /// </summary>
    bool HandleKeyDown(Control placementTarget, string searchText, KeyEventArgs e);

    /// <summary>
    /// 隐藏 popup。
    /// </summary>
    void Hide();
}
