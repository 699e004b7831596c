/*
 * Defines grid context-menu support in two forms: an abstract menu item that records the selection
 * when the menu opens and runs an async action on pointer press, and a builder class that
 * assembles a whole context menu from flags and raises events. The grid calls
 * OnSecurityGridMenuOpening on each item before the menu shows. That call stores the selection,
 * block and header flag, then sets IsVisible from the area rule and the subclass's
 * ShouldShowMenuItem. A later press reads that stored state through CanExecuteAction and
 * ExecuteActionAsync. SecurityGridContextMenu is configured through its properties; Build then
 * turns the enabled MenuTypes into separated groups of items that raise events, and attaches
 * action reporting under a fixed root path.
 */
using Avalonia.Input;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.UI;
using GalvaRia.Business;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// 行情网格右键菜单项基类，每个菜单项仍然继承 FxMenuItem。
/// </summary>
public abstract class BaseSecurityGridMenuItem : FxMenuItem, IPaintGridMenuItem
{
    // 当前选中的合约集合
    protected List<Security> SelectedSecurities { get; private set; } = new();

    // 当前所在的表块
    protected Block? CurrentBlock { get; private set; }

    // 当前是否在表头区域
    protected bool IsInHeaderArea { get; private set; }

    // 是否仅在表头区域显示
    protected virtual bool ShowOnlyInHeaderArea => false;

    /// <summary>
    /// 菜单头部文本的字典key。
    /// </summary>
    public virtual string HeaderTextKey { get; set; } = string.Empty;

    /// <summary>子类可根据自身逻辑判断是否显示菜单项。</summary>
    protected abstract bool ShouldShowMenuItem();

    /// <summary>子类需实现菜单被点击后的具体动作。</summary>
    protected abstract Task ExecuteActionAsync();

    /// <summary>实现 IPaintGridMenuItem 的菜单构建入口。</summary>
    /// <param name="selectedSecurities">当前选中的合约列表。</param>
    /// <param name="block">当前所在的表块。</param>
    /// <param name="isInHeaderArea">鼠标是否在表头区域。</param>
    public virtual void OnSecurityGridMenuOpening(List<Security> selectedSecurities, Block? block, bool isInHeaderArea)
    {
        // A null selection becomes an empty list, so Count and LINQ checks in subclasses and in
        // CanExecuteAction never see null.
        SelectedSecurities = selectedSecurities ?? new List<Security>();
        CurrentBlock = block;
        IsInHeaderArea = isInHeaderArea;

        // Items that set ShowOnlyInHeaderArea appear only over the header, and all other items
        // only over data rows. For example, a default item opened with isInHeaderArea true gets
        // areaOk false and stays hidden whatever ShouldShowMenuItem would say.
        var areaOk = ShowOnlyInHeaderArea ? isInHeaderArea : !isInHeaderArea;
        // The && short-circuits, so ShouldShowMenuItem is not called at all when the area rule
        // already fails.
        IsVisible = areaOk && ShouldShowMenuItem();
    }

    protected BaseSecurityGridMenuItem(string headerTextKey, string inputGestureText = "")
    {
        HeaderTextKey = headerTextKey;
        // The action runs on PointerPressed rather than on a click event, and the handler is
        // subscribed once for each instance.
        PointerPressed += OnMenuItemClick;
    }

    /// <summary>
    /// This is async void because it is an event handler; nothing awaits it, so every exception has
    /// to be caught inside.
    /// </summary>
    private async void OnMenuItemClick(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            if (!CanExecuteAction())
            {
                return;
            }

            await ExecuteActionAsync();
        }
        catch (Exception ex)
        {
            // Exceptions from the check or from the subclass action are logged under the concrete
            // type name and swallowed, so a failing action leaves the menu usable.
            APMException.AddQuoteExceptionAndLocal(ex, $"{this.GetType().Name}.OnMenuItemClick");
        }
    }

    // 仅用于子类做最小复用，默认无条件执行
    protected virtual bool CanExecuteAction()
    {
        // By default the action needs at least one selected security, so a press on an empty
        // selection does nothing.
        return SelectedSecurities.Count > 0;
    }
}


/// <summary>
/// Builds the grid's right-click menu from the properties below. Each item only raises an event, so
/// callers must subscribe and set the flags before calling Build.
/// </summary>
public sealed class SecurityGridContextMenu
{
    /// <summary>
    /// These strings serve both as visible labels and as segments of the reported action paths.
    /// </summary>
    private const string DefaultCbasPageName = "行情列表";
    private const string CbasMenuRoot = "右键菜单";
    private const string ReplaceMenuText = "替换为";
    private const string ReplaceMainContractText = "主力合约";
    private const string ReplaceWeightedContractText = "加权合约";
    private const string ReplaceMainContinuousContractText = "主连合约";
    private const string ReplaceContinuousContractText = "连续合约";
    private const string CbasMarkMenuGroup = "标记";
    private const string CbasNumberMarkGroup = "数字标记";
    private const string CbasColorMarkGroup = "颜色标记";

    /// <summary>
    /// Only the types listed here can produce items, and the Can* flags and selection count filter
    /// them further.
    /// </summary>
    public List<PaintGridMenuType> MenuTypes { get; set; } = new();
    public List<Security> SelectedSecurities { get; set; } = new();
    public bool IsInWatchList { get; set; }
    public bool CanShowSetTop { get; set; } = true;
    public bool CanShowSetBottom { get; set; } = true;
    public bool CanSetTop { get; set; } = true;
    public bool CanSetBottom { get; set; } = true;
    public bool CanShowReplaceSecurities { get; set; }
    public bool CanReplaceToMainContract { get; set; }
    public bool CanReplaceToWeightedContract { get; set; }
    public bool CanReplaceToMainContinuousContract { get; set; }
    public bool CanReplaceToContinuousContract { get; set; }
    public WatchListType WatchListType { get; set; }
    public bool IsFromArbitrage { get; set; }
    /// <summary>
    /// -1 means no current mark; both indexes are handed unchanged to the mark submenu builder.
    /// </summary>
    public int CurrentNumberMarkIndex { get; set; } = -1;
    public int CurrentColorMarkIndex { get; set; } = -1;
    public string? StickyMarkTitle { get; set; }
    public string CbasPageName { get; set; } = DefaultCbasPageName;

    public event Action? FutOrderRequested;
    public event Action? CloudWarnRequested;
    public event Action? JoinFavouriteRequested;
    public event Action? RemoveFavouriteRequested;
    public event Action? SetTopRequested;
    public event Action? SetBottomRequested;
    public event Action? ReplaceToMainContractRequested;
    public event Action? ReplaceToWeightedContractRequested;
    public event Action? ReplaceToMainContinuousContractRequested;
    public event Action? ReplaceToContinuousContractRequested;
    public event Action? DeleteDiyArbitrageRequested;
    public event Action? ModifyDiyArbitrageRequested;
    public event Action? TradeDiyArbitrageRequested;
    public event Action? StickyRequested;
    public event Action? ClearStickyMarkRequested;
    public event Action<int>? NumberMarkRequested;
    public event Action<int>? ColorMarkRequested;
    public event Action? ClearMarkRequested;
    public event Action? MenuClosed;

    public FxContextMenu Build()
    {
        // The order, arbitrage trade, replace, top, bottom and warning items are left out when
        // more than one security is selected.
        var isMulSelected = SelectedSecurities.Count > 1;
        var builder = new FxContextMenuBuilder(FxContextMenuVariant.Default);
        // Forwards the builder's close event, so subscribers get MenuClosed however the menu was
        // dismissed.
        builder.MenuClosed += () => MenuClosed?.Invoke();

        // A separator is inserted only before a new group once something is already in the menu,
        // never before the first item. For example, with only JoinFavourite and Mark enabled, the
        // menu is 加入自选, a separator, then the mark submenu.
        var anyAdded = false;  // 是否已添加任何菜单项（用于在新组前插入 Separator）

        if (MenuTypes.Contains(PaintGridMenuType.FutOrder) && !isMulSelected)
        {
            builder.AddItem("下单", () => FutOrderRequested?.Invoke(), true);
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.TradeDiyArbitrage) && !isMulSelected)
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("套利下单", () => TradeDiyArbitrageRequested?.Invoke(), true);
            anyAdded = true;
        }

        // JoinFavourite and RemoveFavourite exclude each other through IsInWatchList, so at most
        // one of them appears.
        if (MenuTypes.Contains(PaintGridMenuType.JoinFavourite) && !IsInWatchList)
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("加入自选", () => JoinFavouriteRequested?.Invoke(), true);
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.RemoveFavourite) && IsInWatchList)
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("删除自选", () => RemoveFavouriteRequested?.Invoke(), true);
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.ReplaceSecurities) &&
            CanShowReplaceSecurities &&
            !isMulSelected)
        {
            if (anyAdded) builder.AddSeparator();
            // All four replacement entries are always added; only their third argument varies with
            // the matching Can* flag.
            builder.AddSubmenu(ReplaceMenuText, submenu =>
            {
                submenu.AddItem(
                    ReplaceMainContractText,
                    () => ReplaceToMainContractRequested?.Invoke(),
                    CanReplaceToMainContract);
                submenu.AddItem(
                    ReplaceWeightedContractText,
                    () => ReplaceToWeightedContractRequested?.Invoke(),
                    CanReplaceToWeightedContract);
                submenu.AddItem(
                    ReplaceMainContinuousContractText,
                    () => ReplaceToMainContinuousContractRequested?.Invoke(),
                    CanReplaceToMainContinuousContract);
                submenu.AddItem(
                    ReplaceContinuousContractText,
                    () => ReplaceToContinuousContractRequested?.Invoke(),
                    CanReplaceToContinuousContract);
            });
            anyAdded = true;
        }

        // CanShowSetTop decides whether the item exists at all, while CanSetTop is passed as its
        // third argument.
        if (MenuTypes.Contains(PaintGridMenuType.SetTop) && CanShowSetTop && !isMulSelected)
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("置顶", () => SetTopRequested?.Invoke(), CanSetTop);
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.SetBottom) && CanShowSetBottom && !isMulSelected)
        {
            // No separator is added here, so 置底 joins the group that precedes it, which is 置顶
            // whenever that item was added.
            builder.AddItem("置底", () => SetBottomRequested?.Invoke(), CanSetBottom);
            anyAdded = true;
        }

        // Delete appears for any number of selected securities.
        if (MenuTypes.Contains(PaintGridMenuType.DeleteDiyArbitrage))
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("删除套利", () => DeleteDiyArbitrageRequested?.Invoke(), true);
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.ModifyDiyArbitrage))
        {
            // Modify needs exactly one selection and adds no separator, so it sits in the same
            // group as the delete item.
            if (SelectedSecurities.Count == 1)
            {
                builder.AddItem("修改套利", () => ModifyDiyArbitrageRequested?.Invoke(), true);
                anyAdded = true;
            }
        }

        if (MenuTypes.Contains(PaintGridMenuType.Mark))
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddCustomItem(CreateMarkSubMenuItem());
            anyAdded = true;
        }

        if (MenuTypes.Contains(PaintGridMenuType.CloudWarning) && !isMulSelected)
        {
            if (anyAdded) builder.AddSeparator();
            builder.AddItem("预警", () => CloudWarnRequested?.Invoke(), true);
            anyAdded = true;
        }

        // CBAS: 右键菜单 主项/子项（父项 ActionPath = ["右键菜单"]）
        return CbasMenuActionTracker.Attach(builder.Build(), CbasPageName, CbasMenuRoot);
    }

    /// <summary>
    /// Every callback reports its action path before raising its event, so reporting happens even
    /// when nothing subscribes. The text-mark callback is passed only when zero or one security is
    /// selected; with several selected, null is passed in its place.
    /// </summary>
    private FxMenuItem CreateMarkSubMenuItem()
    {
        return CompositeControl.QuoteMark.QuoteMarkMenuBuilder.Build(
            CurrentNumberMarkIndex,
            CurrentColorMarkIndex,
            StickyMarkTitle,
            index =>
            {
                // The builder gives zero-based indexes and the report uses one-based ones: index 0
                // is reported as "1".
                ReportMarkAction(CbasNumberMarkGroup, (index + 1).ToString());
                NumberMarkRequested?.Invoke(index);
            },
            index =>
            {
                ReportMarkAction(CbasColorMarkGroup, (index + 1).ToString());
                ColorMarkRequested?.Invoke(index);
            },
            SelectedSecurities.Count <= 1
                ? () =>
                {
                    ReportMarkAction("文字标记");
                    StickyRequested?.Invoke();
                }
                : null,
            () =>
            {
                ReportMarkAction("删除文字标记");
                ClearStickyMarkRequested?.Invoke();
            },
            () =>
            {
                ReportMarkAction("取消标记");
                ClearMarkRequested?.Invoke();
            },
            () => MenuClosed?.Invoke());
    }

    /// <summary>
    /// Prefixes the fixed root and mark group. For example, ReportMarkAction("取消标记") reports [右键菜单,
    /// 标记, 取消标记], and number mark index 2 reports [右键菜单, 标记, 数字标记, 3].
    /// </summary>
    private void ReportMarkAction(params string[] actionPath)
    {
        // The array is two slots longer than the input, to hold the root and group prefix.
        var path = new string[actionPath.Length + 2];
        path[0] = CbasMenuRoot;
        path[1] = CbasMarkMenuGroup;
        for (var i = 0; i < actionPath.Length; i++)
        {
            path[i + 2] = actionPath[i];
        }

        Cbas.ReportAction(CbasPageName, path);
    }
}
