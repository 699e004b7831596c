using GalvaRia.Business;
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets.Chart.Controls.Menus;

/// <summary>
/// Tick 图右键菜单构造器。
/// </summary>
sealed class TickContextMenu
{
    private const string CbasPageName = "Tick图";
    private const string CbasMenuRoot = "右键菜单";

    /// <summary>
    /// 获取或设置当前证券是否已在自选中。
    /// </summary>
    public bool IsInWatchList { get; set; }

    /// <summary>
    /// 添加自选/删除自选菜单项请求事件。
    /// </summary>
    public event Action<bool>? AddRemoveOptionalRequested;

    /// <summary>
    /// 便签菜单项请求事件。
    /// </summary>
    public event Action? NoteRequested;

    /// <summary>
    /// 菜单关闭事件。
    /// </summary>
    public event Action? MenuClosed;

    /// <summary>
    /// 构造 Tick 图右键菜单。
    /// </summary>
    /// <returns>构造完成的 Tick 图右键菜单。</returns>
    public FxContextMenu Build()
    {
        FxContextMenuBuilder builder = new(FxContextMenuVariant.Default);
        builder.MenuClosed += () => MenuClosed?.Invoke();

        // The label is chosen at Build time; the lambda reads IsInWatchList at click and passes
        // the requested state, true to add.
        builder.AddItem(IsInWatchList ? "删除自选" : "添加自选", () => AddRemoveOptionalRequested?.Invoke(!IsInWatchList));
        builder.AddItem("便签", () => NoteRequested?.Invoke());

        FxContextMenu menu = builder.Build();
        return CbasMenuActionTracker.Attach(menu, CbasPageName, CbasMenuRoot);
    }
}
