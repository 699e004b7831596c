/*
 * Builds the K-line chart's right-click menu and keeps the chart's current candle type, axis
 * position, adjustment type, coordinate type and flip state, so each new menu opens with the
 * matching items checked. Every call to Build creates a fresh menu. A radio choice stores the
 * picked value in this object before it raises its event, so the next Build shows it. The flip
 * check item is kept after building, so setting CoordinateFlipped from outside also updates its
 * check mark. Plain items only raise events, and the subscribers act on them.
 */
using GalvaRia.Business;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;

namespace GalvaRia.Widgets.Chart.Controls.Menus;

/// <summary>
/// K线图右键菜单构造器。
/// </summary>
/// <remarks>
/// 用于构造公共图表壳层可复用的右键菜单，并把菜单回调转发给图表视图。
/// </remarks>
public sealed class CandleContextMenu
{
    /// <summary>
    /// The page name and menu root are passed to CbasMenuActionTracker.Attach when a menu is built.
    /// </summary>
    private const string CbasPageName = "K线图";
    private const string CbasMenuRoot = "右键菜单";

    /// <summary>
    /// Read by the radio builders at Build time to choose which item starts checked. It starts at
    /// the enum's default value until the owner assigns it.
    /// </summary>
    private GalvaRia.Interface.Chart.CandleDisplayType _currentCandleType;
    /// <summary>
    /// Left is the only state field with an explicit start value. The others begin at their type's
    /// default.
    /// </summary>
    private Interface.Chart.AxisPosition _currentAxisPosition = GalvaRia.Interface.Chart.AxisPosition.Left;
    private AdjustmentType _currentAdjustmentType;
    private GalvaRia.Interface.Chart.YAxisCoordinateType _currentCoordinateType;
    private bool _coordinateFlipped;
    /// <summary>
    /// Holds the flip item from the most recent Build only, so UpdateCoordinateFlipMenuItem changes
    /// just that menu. It stays null until Build has run once.
    /// </summary>
    private FxMenuItem? _coordinateFlipMenuItem;

    /// <summary>
    /// 获取或设置当前证券是否已在自选中。
    /// </summary>
    public bool IsInWatchList { get; set; }

    /// <summary>
    /// 获取或设置是否显示右侧复权菜单项。
    /// </summary>
    public bool IsRightAdjustmentVisible { get; set; }

    /// <summary>
    /// 添加自选菜单项请求事件。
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
    /// 图表设置菜单项请求事件。
    /// </summary>
    public event Action? ChartSettingsRequested;

    /// <summary>
    /// K线类型菜单项变更事件。
    /// </summary>
    public event Action<GalvaRia.Interface.Chart.CandleDisplayType>? CandleTypeChanged;

    /// <summary>
    /// 纵坐标轴菜单项变更事件。
    /// </summary>
    public event Action<GalvaRia.Interface.Chart.AxisPosition>? VerticalAxisRequested;

    /// <summary>
    /// 右侧复权菜单项变更事件。
    /// </summary>
    public event Action<AdjustmentType>? RightAdjustmentChanged;

    /// <summary>
    /// 坐标类型菜单项变更事件。
    /// </summary>
    public event Action<GalvaRia.Interface.Chart.YAxisCoordinateType>? CoordinateTypeChanged;

    /// <summary>
    /// 坐标翻转菜单项请求事件。
    /// </summary>
    public event Action? CoordinateFlipRequested;

    /// <summary>
    /// K线定位菜单项请求事件。
    /// </summary>
    public event Action? CandleLocateRequested;

    /// <summary>
    /// 叠加品种菜单项请求事件。
    /// </summary>
    public event Action? OverlapRequested;

    /// <summary>
    /// 菜单关闭事件。
    /// </summary>
    public event Action? MenuClosed;

    /// <summary>
    /// 获取或设置当前 K 线类型。
    /// </summary>
    public GalvaRia.Interface.Chart.CandleDisplayType CurrentCandleType
    {
        get => _currentCandleType;
        set => _currentCandleType = value;
    }

    /// <summary>
    /// 获取或设置当前纵坐标轴位置。
    /// </summary>
    public GalvaRia.Interface.Chart.AxisPosition CurrentAxisPosition
    {
        get => _currentAxisPosition;
        set => _currentAxisPosition = value;
    }

    /// <summary>
    /// 获取或设置当前右侧复权类型。
    /// </summary>
    public AdjustmentType CurrentAdjustmentType
    {
        get => _currentAdjustmentType;
        set => _currentAdjustmentType = value;
    }

    /// <summary>
    /// 获取或设置当前坐标类型。
    /// </summary>
    public GalvaRia.Interface.Chart.YAxisCoordinateType CurrentCoordinateType
    {
        get => _currentCoordinateType;
        set => _currentCoordinateType = value;
    }

    /// <summary>
    /// 获取或设置坐标翻转状态。
    /// </summary>
    public bool CoordinateFlipped
    {
        get => _coordinateFlipped;
        set
        {
            // Returning on an unchanged value skips the menu item update. For example, setting
            // true while already true does nothing.
            if (_coordinateFlipped == value)
            {
                return;
            }

            _coordinateFlipped = value;
            // The field is written before the menu item is updated, because the update copies
            // _coordinateFlipped into IsChecked.
            UpdateCoordinateFlipMenuItem();
        }
    }

    /// <summary>
    /// 构造公共标准右键菜单。
    /// </summary>
    /// <returns>构造完成的 Avalonia 右键菜单。</returns>
    public FxContextMenu Build()
    {
        FxContextMenuBuilder builder = new(FxContextMenuVariant.Default);
        // Each Build makes a new builder, so this forwards that builder's close to the one
        // MenuClosed event that subscribers attach to this object.
        builder.MenuClosed += () => MenuClosed?.Invoke();

        // The label is chosen when the menu is built. The argument is !IsInWatchList read at click
        // time: true asks to add, false asks to remove.
        builder.AddItem(IsInWatchList ? "删除自选" : "添加自选", () => AddRemoveOptionalRequested?.Invoke(!IsInWatchList));
        builder.AddItem("便签", () => NoteRequested?.Invoke());
        builder.AddItem("图表设置", () => ChartSettingsRequested?.Invoke());
        builder.AddSeparator();

        builder.AddSubmenu("K线类型", AddCandleTypeItems);
        // The adjustment submenu is included only if IsRightAdjustmentVisible is true at the
        // moment Build runs. Changing it later has no effect until the next Build.
        if (IsRightAdjustmentVisible)
        {
            builder.AddSubmenu("复权", AddRightAdjustmentItems);
        }

        builder.AddSubmenu("坐标类型", AddCoordinateTypeItems);
        builder.AddSubmenu("纵坐标轴", AddVerticalAxisItems);
        builder.AddItem("叠加品种", () => OverlapRequested?.Invoke());
        // The check item starts from the stored flip state, and the created item is captured
        // through the out parameter so later changes to CoordinateFlipped can reach it.
        builder.AddCheckItem("坐标翻转", _coordinateFlipped, OnCoordinateFlipClicked, out FxMenuItem coordinateFlipMenuItem);
        _coordinateFlipMenuItem = coordinateFlipMenuItem;
        builder.AddItem("K线定位", () => CandleLocateRequested?.Invoke());
        builder.AddSeparator();

        builder.AddItem("预警", () => CloudWarnRequested?.Invoke());
        builder.AddItem("画线预警", () => DrawingCloudWarnRequested?.Invoke());

        FxContextMenu menu = builder.Build();
        // The menu returned to the caller is the one Attach gives back, tagged with this page's
        // name and menu root.
        return CbasMenuActionTracker.Attach(menu, CbasPageName, CbasMenuRoot);
    }

    /// <summary>
    /// 响应 K 线右键菜单中的坐标翻转点击。
    /// </summary>
    private void OnCoordinateFlipClicked()
    {
        // The toggle goes through the property so the check mark stays in step, and it runs before
        // the event. The event carries no value, so handlers must read CoordinateFlipped to learn
        // the new state.
        CoordinateFlipped = !_coordinateFlipped;
        CoordinateFlipRequested?.Invoke();
    }

    /// <summary>
    /// 添加 K线类型菜单项。
    /// </summary>
    /// <param name="submenu">K线类型二级菜单构造器。</param>
    private void AddCandleTypeItems(FxContextMenuBuilder submenu)
    {
        AddCandleTypeItem(submenu, "普通K线图", GalvaRia.Interface.Chart.CandleDisplayType.Candle);
        AddCandleTypeItem(submenu, "实心K线图", GalvaRia.Interface.Chart.CandleDisplayType.Solid);
        AddCandleTypeItem(submenu, "美国线图", GalvaRia.Interface.Chart.CandleDisplayType.American);
        AddCandleTypeItem(submenu, "平均K线图", GalvaRia.Interface.Chart.CandleDisplayType.Average);
        AddCandleTypeItem(submenu, "宝塔线图", GalvaRia.Interface.Chart.CandleDisplayType.Tower);
        AddCandleTypeItem(submenu, "基线图", GalvaRia.Interface.Chart.CandleDisplayType.BaseLine);
        AddCandleTypeItem(submenu, "面积图", GalvaRia.Interface.Chart.CandleDisplayType.AreaMap);
        AddCandleTypeItem(submenu, "线形图", GalvaRia.Interface.Chart.CandleDisplayType.CloseLine);
    }

    /// <summary>
    /// 添加单个 K线类型菜单项。
    /// </summary>
    /// <param name="submenu">K线类型二级菜单构造器。</param>
    /// <param name="text">菜单显示文本。</param>
    /// <param name="type">菜单项对应的 K 线类型。</param>
    private void AddCandleTypeItem(FxContextMenuBuilder submenu, string text, GalvaRia.Interface.Chart.CandleDisplayType type)
    {
        // Every item in this submenu uses the same group name "KLineType", and only the item equal
        // to _currentCandleType starts checked.
        submenu.AddRadioItem(text, "KLineType", type == _currentCandleType, () =>
        {
            // The property is set before the event fires, so a handler reading CurrentCandleType
            // already sees the chosen type. The next Build also checks this item.
            CurrentCandleType = type;
            CandleTypeChanged?.Invoke(type);
        });
    }

    /// <summary>
    /// 添加右侧复权菜单项。
    /// </summary>
    /// <param name="submenu">右侧复权二级菜单构造器。</param>
    private void AddRightAdjustmentItems(FxContextMenuBuilder submenu)
    {
        AddRightAdjustmentItem(submenu, "不复权", AdjustmentType.None);
        AddRightAdjustmentItem(submenu, "前复权", AdjustmentType.Forward);
        AddRightAdjustmentItem(submenu, "后复权", AdjustmentType.Backward);
    }

    /// <summary>
    /// 添加单个右侧复权菜单项。
    /// </summary>
    /// <param name="submenu">右侧复权二级菜单构造器。</param>
    /// <param name="text">菜单显示文本。</param>
    /// <param name="type">菜单项对应的复权类型。</param>
    private void AddRightAdjustmentItem(FxContextMenuBuilder submenu, string text, AdjustmentType type)
    {
        // The check state compares against _currentAdjustmentType as it was when the menu was
        // built.
        submenu.AddRadioItem(text, "RightAdjustment", type == _currentAdjustmentType, () =>
        {
            CurrentAdjustmentType = type;
            RightAdjustmentChanged?.Invoke(type);
        });
    }

    /// <summary>
    /// 添加坐标类型菜单项。
    /// </summary>
    /// <param name="submenu">坐标类型二级菜单构造器。</param>
    private void AddCoordinateTypeItems(FxContextMenuBuilder submenu)
    {
        AddCoordinateTypeItem(submenu, "普通坐标", GalvaRia.Interface.Chart.YAxisCoordinateType.Ordinary);
        AddCoordinateTypeItem(submenu, "百分比坐标", GalvaRia.Interface.Chart.YAxisCoordinateType.Percent);
        AddCoordinateTypeItem(submenu, "对数坐标", GalvaRia.Interface.Chart.YAxisCoordinateType.Logarithmic);
    }

    /// <summary>
    /// 添加单个坐标类型菜单项。
    /// </summary>
    /// <param name="submenu">坐标类型二级菜单构造器。</param>
    /// <param name="text">菜单显示文本。</param>
    /// <param name="coordinateType">菜单项对应的坐标类型。</param>
    private void AddCoordinateTypeItem(FxContextMenuBuilder submenu, string text, GalvaRia.Interface.Chart.YAxisCoordinateType coordinateType)
    {
        // This group is named "CandleCoordinateType", which keeps it apart from the trend chart's
        // "TrendCoordType" group.
        submenu.AddRadioItem(text, "CandleCoordinateType", coordinateType == _currentCoordinateType, () =>
        {
            CurrentCoordinateType = coordinateType;
            CoordinateTypeChanged?.Invoke(coordinateType);
        });
    }

    /// <summary>
    /// 添加纵坐标轴菜单项。
    /// </summary>
    /// <param name="submenu">纵坐标轴二级菜单构造器。</param>
    private void AddVerticalAxisItems(FxContextMenuBuilder submenu)
    {
        AddVerticalAxisItem(submenu, "双侧", GalvaRia.Interface.Chart.AxisPosition.DoubleSide);
        AddVerticalAxisItem(submenu, "左侧", GalvaRia.Interface.Chart.AxisPosition.Left);
        AddVerticalAxisItem(submenu, "右侧", GalvaRia.Interface.Chart.AxisPosition.Right);
        AddVerticalAxisItem(submenu, "不显示", GalvaRia.Interface.Chart.AxisPosition.Hide);
    }

    /// <summary>
    /// 添加单个纵坐标轴菜单项。
    /// </summary>
    /// <param name="submenu">纵坐标轴二级菜单构造器。</param>
    /// <param name="text">菜单显示文本。</param>
    /// <param name="position">菜单项对应的纵坐标轴位置。</param>
    private void AddVerticalAxisItem(FxContextMenuBuilder submenu, string text, GalvaRia.Interface.Chart.AxisPosition position)
    {
        // Picking an item updates CurrentAxisPosition first and then raises VerticalAxisRequested
        // with the same position.
        submenu.AddRadioItem(text, "VerticalAxis", position == _currentAxisPosition, () =>
        {
            CurrentAxisPosition = position;
            VerticalAxisRequested?.Invoke(position);
        });
    }

    /// <summary>
    /// 更新坐标翻转菜单项的选中状态。
    /// </summary>
    private void UpdateCoordinateFlipMenuItem()
    {
        // The flip state can be set before any menu exists. In that case only the field changes,
        // and the next Build reads it.
        if (_coordinateFlipMenuItem is not null)
        {
            _coordinateFlipMenuItem.IsChecked = _coordinateFlipped;
        }
    }
}
