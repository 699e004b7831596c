/*
 * Builds the intraday trend chart's right-click menu. It remembers the current trend coordinate
 * type so the matching radio item starts checked. Each Build creates a fresh menu whose items
 * raise this object's events. Choosing a coordinate type stores it here before raising
 * TrendCoordChanged, so the next Build reflects the choice.
 */
using GalvaRia.Business;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets.Chart.Controls.Menus;

/// <summary>
/// 分时图右键菜单构造器。
/// </summary>
public sealed class TrendContextMenu
{
    private const string CbasPageName = "分时图";
    private const string CbasMenuRoot = "右键菜单";

    /// <summary>
    /// 获取或设置当前证券是否已在自选中。
    /// </summary>
    public bool IsInWatchList { get; set; }

    /// <summary>
    /// 获取或设置当前分时坐标类型。
    /// </summary>
    public TrendCoordType CurrentTrendCoordType { get; set; }

    /// <summary>
    /// 添加自选/删除自选菜单项请求事件。
    /// </summary>
    public event Action<bool>? AddRemoveOptionalRequested;

    /// <summary>
    /// 便签菜单项请求事件。
    /// </summary>
    public event Action? NoteRequested;

    /// <summary>
    /// 现价预警菜单项请求事件。
    /// </summary>
    public event Action? CloudWarnRequested;

    /// <summary>
    /// 画线预警菜单项请求事件。
    /// </summary>
    public event Action? DrawingCloudWarnRequested;

    /// <summary>
    /// 分时坐标切换菜单项变更事件。
    /// </summary>
    public event Action<TrendCoordType>? TrendCoordChanged;

    /// <summary>
    /// 图表设置菜单项请求事件。
    /// </summary>
    public event Action? ChartSettingsRequested;

    /// <summary>
    /// 叠加品种菜单项请求事件。
    /// </summary>
    public event Action? OverlapRequested;

    /// <summary>
    /// 菜单关闭事件。
    /// </summary>
    public event Action? MenuClosed;

    /// <summary>
    /// 构造公共标准右键菜单。
    /// </summary>
    /// <returns>构造完成的 Avalonia 右键菜单。</returns>
    public FxContextMenu Build()
    {
        // A new builder is created on every call, so each returned menu is independent of earlier
        // ones.
        FxContextMenuBuilder builder = new(FxContextMenuVariant.Default);
        // The builder's close is forwarded to this object's MenuClosed event, so subscribers
        // attach once and not once per menu.
        builder.MenuClosed += () => MenuClosed?.Invoke();

        // The add/remove label is fixed at build time, while the flag passed to the handler is
        // !IsInWatchList read at click time.
        builder.AddItem(IsInWatchList ? "删除自选" : "添加自选", () => AddRemoveOptionalRequested?.Invoke(!IsInWatchList));
        builder.AddItem("便签", () => NoteRequested?.Invoke());
        // The submenu's items are added by AddTrendCoordItems, which reads CurrentTrendCoordType
        // to choose the checked item.
        builder.AddSubmenu("分时坐标切换", AddTrendCoordItems);
        builder.AddSeparator();
        builder.AddItem("图表设置", () => ChartSettingsRequested?.Invoke());
        builder.AddSeparator();
        builder.AddItem("叠加品种", () => OverlapRequested?.Invoke());
        builder.AddSeparator();
        builder.AddItem("预警", () => CloudWarnRequested?.Invoke());
        builder.AddItem("画线预警", () => DrawingCloudWarnRequested?.Invoke());

        FxContextMenu menu = builder.Build();
        return CbasMenuActionTracker.Attach(menu, CbasPageName, CbasMenuRoot);
    }

    /// <summary>
    /// 添加分时坐标切换菜单项。
    /// </summary>
    /// <param name="submenu">分时坐标切换二级菜单构造器。</param>
    private void AddTrendCoordItems(FxContextMenuBuilder submenu)
    {
        AddTrendCoordItem(submenu, "普通坐标", TrendCoordType.Ordinary);
        AddTrendCoordItem(submenu, "涨跌停坐标", TrendCoordType.LimitUp);
        AddTrendCoordItem(submenu, "满占坐标", TrendCoordType.Full);
    }

    /// <summary>
    /// 添加单个分时坐标切换菜单项。
    /// </summary>
    /// <param name="submenu">分时坐标切换二级菜单构造器。</param>
    /// <param name="text">菜单显示文本。</param>
    /// <param name="coordType">菜单项对应的分时坐标类型。</param>
    private void AddTrendCoordItem(FxContextMenuBuilder submenu, string text, TrendCoordType coordType)
    {
        // The three items share the group name "TrendCoordType". Only the one equal to
        // CurrentTrendCoordType at build time starts checked.
        submenu.AddRadioItem(text, "TrendCoordType", CurrentTrendCoordType == coordType, () =>
        {
            // The stored type is updated before the event, so a handler reading
            // CurrentTrendCoordType sees the new value.
            CurrentTrendCoordType = coordType;
            TrendCoordChanged?.Invoke(coordType);
        });
    }
}
