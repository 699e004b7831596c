/*
 * Shows one broker account's stop-profit/stop-loss orders in a sortable grid, with a status filter
 * in the header, action buttons in the footer and a right-click menu. RefreshAsync asks the op
 * service to query the selected category, or all three categories, for the current account. It
 * records each category that loaded, then ApplyFilter rebuilds the visible rows from the service's
 * local collection. StopOrdersChanged events re-run ApplyFilter and SessionReady events re-run
 * RefreshAsync, both on the UI thread. Selection changes drive button enablement and push the
 * selected contract into the shared trade context. Start, pause, cancel and modify act on the
 * selected row through the service, and batch actions run once per stop id and end with a summary
 * toast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.StopOrderWidget
{
    /// <summary>
    /// 止盈止损 Widget
    /// 列表支持按状态（全部/未触发/已触发/已失效）筛选，
    /// 行操作：启动 / 暂停 / 终止 / 修改。
    /// </summary>
    public class StopOrderWidget : TradeWidgetBase
    {
        /// <summary>
        /// Key handed to CreateTradeDataGrid so the grid's column layout is stored and restored
        /// under this name.
        /// </summary>
        private const string ColumnStateKey = "StopOrderList";
        /// <summary>
        /// Minimum content width given to the left-anchored horizontal scroll host around the grid.
        /// </summary>
        private const double StopWidgetMinWidth = 960d;
        /// <summary>
        /// Shared height for the header filter button and every footer action button.
        /// </summary>
        private const double ActionControlHeight = 24d;
        private const double StatusFilterMinWidth = 76d;
        /// <summary>
        /// Evaluated once when the type is initialised, from the small radius theme metric.
        /// </summary>
        private static readonly CornerRadius TabCornerRadius = new CornerRadius(
            ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        /// <summary>
        /// Defines both the entries and their order in the status filter popup; the null entry
        /// stands for "all".
        /// </summary>
        private static readonly ConditionListCategory?[] StatusFilterOptions =
        {
            null,
            ConditionListCategory.Pending,
            ConditionListCategory.Triggered,
            ConditionListCategory.Invalid
        };

        // “全部”筛选时依次查询的分类
        private static readonly ConditionListCategory[] QueryCategories =
        {
            ConditionListCategory.Pending,
            ConditionListCategory.Triggered,
            ConditionListCategory.Invalid
        };

        /// <summary>
        /// Cache for the op service; UnsubscribeFromDataEvents reads this field directly, so
        /// unsubscribing never triggers a new lookup.
        /// </summary>
        private IStopOrderOpService? _opService;
        /// <summary>
        /// While the lookup returns null, ??= retries it on every access, so a service registered
        /// later is still picked up; after the first hit the instance is cached.
        /// </summary>
        private IStopOrderOpService? OpService => _opService ??= ServiceLocator.TryGetService<IStopOrderOpService>();

        // 表格数据源
        private readonly ObservableCollection<StopOrderInfo> _rows = new();
        // 已查询并加载的分类集合（用于筛选按钮显示数量；未加载的分类不显示数量）
        private readonly HashSet<ConditionListCategory> _loadedCategories = new();
        /// <summary>
        /// Currently chosen filter; null means "all", and the widget starts on Pending.
        /// </summary>
        private ConditionListCategory? _currentCategory = ConditionListCategory.Pending;

        // 可切换显隐的列引用：预计权益增幅列隐藏，触发时间/执行结果列显示。
        private DataGridColumn? _estimatedBalanceColumn;
        private DataGridColumn? _triggerTimeColumn;
        private DataGridColumn? _executeResultColumn;

        /// <summary>
        /// Null until BuildContent runs; members that dereference it with ! assume the content has
        /// been built.
        /// </summary>
        private FxDataGrid? _grid;
        private FxButton? _statusFilterButton;
        /// <summary>
        /// Holds the row context menu that is currently open, so a new right-click can close the
        /// previous one first.
        /// </summary>
        private FxContextMenu? _contextMenu;

        // 用于维护按钮可用性的按钮句柄
        private readonly List<(FxButton Button, Func<StopOrderInfo, bool> CanApply)> _singleSelectionButtons = new();

        /// <summary>
        /// All trade state comes from the base class; the UI itself is created later in
        /// BuildContent and BuildHeaderFilterControl.
        /// </summary>
        public StopOrderWidget(ITrade trade) : base(trade)
        {
        }

        /// <summary>
        /// The context group bar is hidden for this widget; only the status filter control appears
        /// in the header.
        /// </summary>
        protected override bool ShowTradeContextGroupBar => false;

        #region UI 构建

        /// <summary>
        /// Builds the grid with a refresh callback, adds the columns, and wires selection changes
        /// and right-clicks. It then lays out the grid over a footer bar in a two-row Grid.
        /// </summary>
        protected override Control BuildContent()
        {
            _grid = CreateTradeDataGrid(_rows, ColumnStateKey, () =>
            {
                // Runs the refresh through RunSafelyAsync so any exception is logged and shown as
                // a toast instead of being lost on a discarded task.
                _ = RunSafelyAsync(RefreshAsync);
            });
            _grid.Margin = new Thickness(0);
            // Removes the grid's own context menu; the widget opens its own menu from
            // OnGridPointerPressed instead.
            _grid.ContextMenu = null;
            _grid.CanUserSortColumns = true;
            // Keeps the first column (setting time) in view while the grid scrolls horizontally.
            TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid, 1);
            AddColumns();

            // Each selection change re-evaluates the footer buttons and propagates the selected
            // contract to the trade context.
            _grid.SelectionChanged += (_, _) =>
            {
                UpdateActionButtonStates();
                SyncSelectionToTradeContext();
            };

            // Registered with the Tunnel strategy so the widget sees the right-click before cells
            // inside the grid can handle it.
            _grid.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
                OnGridPointerPressed,
                Avalonia.Interactivity.RoutingStrategies.Tunnel);

            var root = new Grid();
            // Row 0 takes the remaining height for the grid; row 1 sizes to the footer buttons.
            root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var gridHost = TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, StopWidgetMinWidth);
            Grid.SetRow(gridHost, 0);
            root.Children.Add(gridHost);

            var footerBar = BuildFooterBar();
            Grid.SetRow(footerBar, 1);
            root.Children.Add(footerBar);

            // Nothing is selected yet, so this call disables every footer button.
            UpdateActionButtonStates();

            return root;
        }

        /// <summary>
        /// Creates the header dropdown button whose text is the current category label, plus a
        /// count once that category has loaded.
        /// </summary>
        protected override Control BuildHeaderFilterControl()
        {
            // 状态筛选下拉：进入 Widget 时缺省“未触发”。
            _statusFilterButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.TextPrimary,
                Size = GalvaRiaControlSize.Small,
                Content = GetStatusFilterText(_currentCategory),
                TrailingIconKey = FigmaIconKeys.CommonArrowDown12,
                IconFillColorKey = "Brush.IconPrimary",
                MinWidth = StatusFilterMinWidth,
                Height = ActionControlHeight,
                MinHeight = 0,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = TabCornerRadius
            };
            _statusFilterButton.SetFontSizeKey(FontKeys.Smallest);
            _statusFilterButton.SetForegroundKey("Brush.TextPrimary");
            // Every click builds a fresh popup, so the checked item and the counts reflect the
            // state at that moment.
            _statusFilterButton.Click += (_, _) => ShowStatusFilterPopup();
            return _statusFilterButton;
        }

        /// <summary>
        /// Adds one selectable item per StatusFilterOptions entry and marks the current category as
        /// checked. Picking an item calls SwitchCategory.
        /// </summary>
        private void ShowStatusFilterPopup()
        {
            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };

            foreach (ConditionListCategory? option in StatusFilterOptions)
            {
                // The lambda below closes over this local, so each menu item switches to its own
                // category.
                ConditionListCategory? captured = option;
                menu.Items.Add(TradeWidgetUiFactory.CreateTradeSelectableMenuItem(
                    GetStatusFilterText(captured),
                    _currentCategory == captured,
                    () => SwitchCategory(captured),
                    FxContextMenuVariant.Transparent));
            }

            // When the popup closes, the button's background and arrow return to the closed look.
            menu.Closed += (_, _) => SetStatusFilterOpenState(false);
            // Called only from the filter button's click handler, so the button field is set by
            // this point.
            TradeWidgetUiFactory.OpenTradeContextMenu(_statusFilterButton!, menu);
            SetStatusFilterOpenState(true);
        }

        /// <summary>
        /// Open state shows the brand background and an up arrow; closed state shows a transparent
        /// background and a down arrow.
        /// </summary>
        private void SetStatusFilterOpenState(bool isOpen)
        {
            if (_statusFilterButton == null) { return; }
            _statusFilterButton.SetBackgroundKey(isOpen
                ? "Brush.SurfaceButtonBrand10"
                : "Brush.Transparent");
            _statusFilterButton.TrailingIconKey = isOpen
                ? FigmaIconKeys.CommonArrowUp12
                : FigmaIconKeys.CommonArrowDown12;
        }

        /// <summary>
        /// Choosing the category already shown does nothing. Otherwise it starts a background query
        /// and immediately re-filters the local collection, so rows change at once and update again
        /// when the query ends.
        /// </summary>
        private void SwitchCategory(ConditionListCategory? category)
        {
            if (_currentCategory == category) { return; }
            _currentCategory = category;
            UpdateColumnVisibility();
            // 切换筛选时重新查询该类别，同时先按本地集合重算显示行。
            _ = RunSafelyAsync(RefreshAsync);
            ApplyFilter();
        }

        /// <summary>
        /// Maps the category to its label and throws for values outside the three categories and
        /// null. For example, Pending that has loaded with 3 orders reads "未触发 (3)".
        /// </summary>
        private string GetStatusFilterText(ConditionListCategory? category)
        {
            string label = category switch
            {
                ConditionListCategory.Pending => "未触发",
                ConditionListCategory.Triggered => "已触发",
                ConditionListCategory.Invalid => "已失效",
                null => "全部",
                _ => throw new ArgumentOutOfRangeException(nameof(category), category, "不支持的止盈止损状态筛选。")
            };

            // For "all", the count is shown only when every category in QueryCategories has loaded
            // successfully; otherwise the plain label is used.
            bool loadedCurrent = category.HasValue
                ? _loadedCategories.Contains(category.Value)
                : QueryCategories.All(_loadedCategories.Contains);
            return loadedCurrent ? $"{label} ({CountCategory(category)})" : label;
        }

        /// <summary>
        /// 本地集合按状态分类计数；“全部”时取当前账户全部条目数。
        /// </summary>
        private int CountCategory(ConditionListCategory? category)
        {
            // Without an account or a service the count is 0; this method is reached only after
            // the loaded check in GetStatusFilterText.
            if (CurrentAccount == null || OpService == null) { return 0; }
            // A specific category uses the service's own counter; null counts every order the
            // service returns for the account.
            return category is ConditionListCategory value
                ? OpService.CountByCategory(CurrentAccount, value)
                : OpService.GetStopOrders(CurrentAccount, null).Count;
        }

        /// <summary>
        /// Used after queries, filtering and account switches so the header label and counts stay
        /// current.
        /// </summary>
        private void UpdateStatusFilterText()
        {
            if (_statusFilterButton != null)
            {
                _statusFilterButton.Content = GetStatusFilterText(_currentCategory);
            }
        }

        /// <summary>
        /// Builds the footer with four buttons, each registered through CreateSelectionButton so
        /// that UpdateActionButtonStates can enable it.
        /// </summary>
        private Control BuildFooterBar()
        {
            var rowOneButtons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            rowOneButtons.SetSpacingMetric(ComponentMetricKeys.GapSm);
            // Start goes through StartSelectedAsync, which may ask for confirmation when the
            // trigger price is already reached.
            rowOneButtons.Children.Add(CreateSelectionButton("启动", StartSelectedAsync, CanStart));
            rowOneButtons.Children.Add(CreateSelectionButton("暂停", () => ExecuteOnSelectionAsync(PauseAsync), CanPause));
            // Terminate and modify share one rule: the selected order must be Running or Paused.
            rowOneButtons.Children.Add(CreateSelectionButton("终止", CancelSelectedAsync, CanEditPendingOrder));
            rowOneButtons.Children.Add(CreateSelectionButton("修改", () => ModifySelectedAsync(), CanEditPendingOrder));

            // With LastChildFill false, the button panel keeps its natural width, docked to the
            // left.
            var actionRow = new DockPanel
            {
                LastChildFill = false
            };
            DockPanel.SetDock(rowOneButtons, Dock.Left);
            actionRow.Children.Add(rowOneButtons);

            var border = new FxBorder
            {
                Child = actionRow
            };
            border.SetPaddingMetrics(ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm);
            return border;
        }

        /// <summary>
        /// Creates a footer button and records it with its enable rule; a null rule becomes
        /// always-true, but a selected row is still required.
        /// </summary>
        private FxButton CreateSelectionButton(
            string text,
            Func<Task> action,
            Func<StopOrderInfo, bool>? canApply = null)
        {
            var btn = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small,
                Content = text,
                Height = ActionControlHeight,
                MinHeight = 0,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The async click handler routes through RunSafelyAsync so failures become a log entry
            // and a toast.
            btn.Click += async (_, _) => await RunSafelyAsync(action);

            TradeWidgetUiFactory.ApplyTradeListFooterActionStyle(btn);
            // Appending here fixes the order in which UpdateActionButtonStates walks the buttons,
            // which matches the creation order.
            _singleSelectionButtons.Add((btn, canApply ?? (_ => true)));
            return btn;
        }

        /// <summary>
        /// Enables each footer button only when a row is selected and its rule accepts that row.
        /// For example, a Paused order enables 启动, 终止 and 修改 but disables 暂停.
        /// </summary>
        private void UpdateActionButtonStates()
        {
            StopOrderInfo? selected = GetSelectedOrder();

            foreach ((FxButton btn, Func<StopOrderInfo, bool> cond) in _singleSelectionButtons)
            {
                btn.IsEnabled = selected != null && cond(selected);
            }
        }

        /// <summary>
        /// Pause applies only to Running orders and start only to Paused ones, so at most one of
        /// the two is ever enabled.
        /// </summary>
        private static bool CanPause(StopOrderInfo order) => order?.Status == ConditionStatus.Running;
        private static bool CanStart(StopOrderInfo order) => order?.Status == ConditionStatus.Paused;
        /// <summary>
        /// Running or Paused covers the non-final states; any other status disables terminate and
        /// modify.
        /// </summary>
        private static bool CanEditPendingOrder(StopOrderInfo order)
            => order != null && order.Status is ConditionStatus.Running or ConditionStatus.Paused;

        /// <summary>
        /// 右键菜单：启动/暂停、终止、修改
        /// ── 当前合约损盈单 ▸ 启动 / 暂停 / 终止
        /// ── 全部损盈单 ▸ 启动 / 暂停 / 终止
        /// ── 刷新。
        /// </summary>
        private void OnGridPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only the right button opens the menu; left clicks fall through to normal grid
            // handling.
            if (!e.GetCurrentPoint(_grid!).Properties.IsRightButtonPressed) { return; }
            // Selects the row under the pointer first, so that the menu built next describes the
            // clicked row.
            TradeWidgetBase.SelectRowUnderPointer(_grid!, e);
            ShowContextMenu();
            // Marking the event handled stops the grid from processing the right-click further.
            e.Handled = true;
        }

        /// <summary>
        /// Closes any open row menu, builds a new one for the current selection, and opens it
        /// anchored to the grid.
        /// </summary>
        private void ShowContextMenu()
        {
            _contextMenu?.Close();
            FxContextMenu menu = BuildContextMenu();
            _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid!, menu);
            menu.Closed += (_, _) =>
            {
                // Clears the field only if it still points at this menu, so a late Closed event
                // from an older menu cannot drop the reference to a newer one.
                if (ReferenceEquals(_contextMenu, menu))
                {
                    _contextMenu = null;
                }
            };
        }

        /// <summary>
        /// Produces one of three shapes: refresh only when nothing is selected, refresh only for an
        /// order that is neither Paused nor Running, or the full set of single and batch actions.
        /// </summary>
        private FxContextMenu BuildContextMenu()
        {
            StopOrderInfo? selected = GetSelectedOrder();
            bool hasSelection = selected is not null;

            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };

            // With no selected row, only refresh makes sense, because every other action needs an
            // order.
            if (!hasSelection)
            {
                menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                    "刷新", RefreshAsync, true, variant: FxContextMenuVariant.Transparent));
                return menu;
            }

            // 既不可启动也不可暂停（终态）时只保留刷新。
            if (!CanStart(selected!) && !CanPause(selected!))
            {
                // Reached when the selected order is neither Paused nor Running, so no start,
                // pause, terminate or modify is offered.
                menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                    "刷新", RefreshAsync, true, variant: FxContextMenuVariant.Transparent));
                return menu;
            }

            // 首项：启动（Paused 可用）/ 暂停（Waiting 可用）
            menu.Items.Add(CanStart(selected!)
                ? TradeWidgetUiFactory.CreateTradeMenuItem(
                    "启动", StartSelectedAsync, CanStart(selected!),
                    variant: FxContextMenuVariant.Transparent)
                : TradeWidgetUiFactory.CreateTradeMenuItem(
                    "暂停", () => ExecuteOnSelectionAsync(PauseAsync), CanPause(selected!),
                    variant: FxContextMenuVariant.Transparent));
            // From here on the order is Running or Paused, which is the CanEditPendingOrder rule,
            // so terminate and modify are enabled without a further check.
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "终止", CancelSelectedAsync, true, variant: FxContextMenuVariant.Transparent));
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "修改", () => ModifySelectedAsync(), true, variant: FxContextMenuVariant.Transparent));

            // Separates the single-order actions from the batch submenus.
            menu.Items.Add(new Separator());

            // 当前合约损盈单
            string currentSymbol = selected?.Symbol ?? string.Empty;
            // Batch actions for the selected order's contract. The id list is resolved only when a
            // submenu item is clicked, so it reflects the rows present at that moment.
            menu.Items.Add(CreateBatchSubMenu(
                "当前合约损盈单",
                hasSelection,
                () => MatchSymbol(currentSymbol),
                currentSymbol));

            // 全部损盈单
            menu.Items.Add(CreateBatchSubMenu(
                "全部损盈单",
                true,
                () => MatchAll(),
                null));

            // The trailing refresh entry is always enabled, as in the shorter menu shapes.
            menu.Items.Add(new Separator());
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "刷新", RefreshAsync, true, variant: FxContextMenuVariant.Transparent));
            return menu;
        }

        /// <summary>
        /// 批量操作子菜单：启动 / 暂停 / 终止三项，对解析出的每条损盈单逐条调用服务。
        /// </summary>
        private FxMenuItem CreateBatchSubMenu(string header,
            bool isEnabled,
            Func<IReadOnlyList<string>> resolveStopIds,
            string? scopeSymbol)
        {
            // The submenu carries the enabled flag; its three children are always enabled.
            var sub = new FxMenuItem
            {
                Header = header,
                IsEnabled = isEnabled,
                Variant = FxContextMenuVariant.Transparent
            };
            // CurrentAccount and the id list are both read when the item is clicked, not when the
            // menu is built.
            sub.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "启动", () => RunBatchAsync(CurrentAccount, resolveStopIds(), StartAsync, "启动"),
                true, variant: FxContextMenuVariant.Transparent));
            sub.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "暂停", () => RunBatchAsync(CurrentAccount, resolveStopIds(), PauseAsync, "暂停"),
                true, variant: FxContextMenuVariant.Transparent));
            // Terminate goes through CancelBatchAsync to get one confirmation for the whole batch;
            // a null scopeSymbol selects the wording for all orders.
            sub.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                "终止", () => CancelBatchAsync(resolveStopIds(), scopeSymbol),
                true, variant: FxContextMenuVariant.Transparent));
            return sub;
        }

        /// <summary>
        /// “当前合约”的匹配规则：合约代码相等（不区分大小写）。
        /// </summary>
        private IReadOnlyList<string> MatchSymbol(string symbol)
            => string.IsNullOrEmpty(symbol)
                ? Array.Empty<string>()
                : _rows.Where(o => string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    .Select(o => o.StopId).ToList();

        /// <summary>
        /// “全部”的匹配规则：列表中的全部损盈单。
        /// </summary>
        private IReadOnlyList<string> MatchAll()
            => _rows.Select(o => o.StopId).ToList();

        /// <summary>
        /// 批量操作：逐条调用服务，失败逐条记日志，
        /// 结果汇总为"成功 X 条，失败 Y 条"提示。
        /// </summary>
        private async Task RunBatchAsync(BrokerAccount account,
            IReadOnlyList<string> stopIds,
            Func<BrokerAccount, string, Task<ResultInfo>> action,
            string actionName)
        {
            // A missing account or service, or an empty id list, ends the batch silently with no
            // toast.
            if (account == null || OpService == null || stopIds == null || stopIds.Count == 0)
            {
                return;
            }

            // attempted gives each failure its 1-based position in the log; succeeded and failed
            // feed the summary.
            int succeeded = 0;
            int failed = 0;
            int attempted = 0;
            foreach (string stopId in stopIds)
            {
                attempted++;
                // Calls run one after another, each awaited before the next; an exception thrown
                // by the action leaves the loop before any summary is shown.
                ResultInfo result = await action(account, stopId);
                // A null result counts as a failure here, unlike single-order actions, which treat
                // a null result as silent.
                if (result == null || result.IsError)
                {
                    failed++;
                    LogHelper.Trade.LogError($"[StopOrderWidget] 批量{actionName}第 {attempted} 条失败：{result?.ErrorMsg}");
                }
                else
                {
                    succeeded++;
                }
            }

            // For example, 5 ids with 1 failure produce "终止部分失败：成功 4 条，失败 1 条" as an error toast,
            // while 5 successes produce a success toast.
            bool allSucceeded = failed == 0;
            string message = allSucceeded
                ? $"{actionName}完成：成功 {succeeded} 条"
                : $"{actionName}部分失败：成功 {succeeded} 条，失败 {failed} 条";
            if (allSucceeded)
            {
                TradeOperationHelper.ShowSuccessToast("止盈止损", message);
            }
            else
            {
                TradeOperationHelper.ShowErrorToast("止盈止损", message);
            }
        }

        #endregion

        #region 选中行

        /// <summary>
        /// Returns null when the grid has not been built or the selected item is not a
        /// StopOrderInfo.
        /// </summary>
        private StopOrderInfo? GetSelectedOrder()
            => _grid?.SelectedItem as StopOrderInfo;

        /// <summary>
        /// 把行上的交易所标识解析回 Exchange_F，无法解析时退回 Unknown。
        /// </summary>
        private static Exchange_F ParseExchange(string? exchangeId)
            => Enum.TryParse<Exchange_F>(exchangeId, ignoreCase: true, out Exchange_F exchange)
                ? exchange
                : Exchange_F.NONE;

        /// <summary>
        /// 选中变化时把合约/交易所同步到主上下文。
        /// 主上下文已是该合约时跳过，避免选中-传播-回刷形成环路。
        /// </summary>
        private void SyncSelectionToTradeContext()
        {
            // Only a selected order with a symbol, and an existing trade context, can update the
            // context.
            StopOrderInfo? order = GetSelectedOrder();
            if (order == null || string.IsNullOrEmpty(order.Symbol) || TradeContext == null)
            {
                return;
            }
            // Compares the context contract's string form with the row symbol, ignoring case; on a
            // match the assignment is skipped so no change event is raised.
            if (string.Equals(TradeContext.CurrentContract?.ToString(), order.Symbol, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The exchange comes from the row's exchange id; an id that cannot be parsed becomes
            // Exchange_F.NONE.
            TradeContext.CurrentContract = new Code_F(order.Symbol, ParseExchange(order.ExchangeId));
        }

        /// <summary>
        /// Runs one service action on the currently selected order. Success stays silent; an error
        /// result is logged and shown as a toast; a null result produces no message.
        /// </summary>
        private async Task ExecuteOnSelectionAsync(Func<BrokerAccount, string, Task<ResultInfo>> action)
        {
            StopOrderInfo? selected = GetSelectedOrder();
            if (selected == null || CurrentAccount == null) { return; }

            ResultInfo result = await action(CurrentAccount, selected.StopId);
            if (result != null && result.IsError)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 操作失败：" + result.ErrorMsg);
                TradeOperationHelper.ShowErrorToast("止盈止损", result.ErrorMsg);
            }
        }

        /// <summary>
        /// When the service is missing, the caller gets a completed task holding the -1 "service
        /// unavailable" result instead of a null task.
        /// </summary>
        private Task<ResultInfo> PauseAsync(BrokerAccount account, string stopId)
            => OpService?.PauseAsync(account, stopId, CancellationToken.None)
               ?? Task.FromResult(CreateUnavailableResult());

        private Task<ResultInfo> StartAsync(BrokerAccount account, string stopId)
            => OpService?.StartAsync(account, stopId, CancellationToken.None)
               ?? Task.FromResult(CreateUnavailableResult());

        /// <summary>
        /// Starts the selected paused order. When its trigger price is already met by the last
        /// quote, the user must first confirm an immediate trigger.
        /// </summary>
        private async Task StartSelectedAsync()
        {
            StopOrderInfo? selected = GetSelectedOrder();
            if (selected == null || CurrentAccount == null)
            {
                return;
            }

            // Asks for confirmation only when the trigger is already reached; without a host
            // window the start is abandoned after logging.
            if (IsCurrentStopTriggerReached(selected))
            {
                // 弹窗宿主取当前控件所在窗口。
                if (TopLevel.GetTopLevel(this) is not Window hostWindow)
                {
                    LogHelper.Trade.LogError("[StopOrderWidget] 未取到宿主窗口，无法显示价格触发提示");
                    return;
                }
                GalvaRiaDialogResult choice = await GalvaRiaDialogService.ShowImmediatePriceTriggerConfirmAsync(hostWindow);
                // Any dialog result other than Confirmed, such as closing the dialog, cancels the
                // start.
                if (choice != GalvaRiaDialogResult.Confirmed) { return; }
            }

            // ExecuteOnSelectionAsync reads the selection again after the dialog, so it acts on
            // whichever row is selected at that time.
            await ExecuteOnSelectionAsync(StartAsync);
        }

        /// <summary>
        /// Returns true only for a fixed (non-trailing) stop-profit or stop-loss order with a
        /// symbol, a quote service, a valid code and a quote. Any missing piece yields false and no
        /// dialog.
        /// </summary>
        private static bool IsCurrentStopTriggerReached(StopOrderInfo order)
        {
            if (order == null
                || Math.Abs(order.DynamicTrackUnit) > double.Epsilon
                || order.StopType is not (StopType.StopProfit or StopType.StopLoss)
                || string.IsNullOrEmpty(order.Symbol))
            {
                return false;
            }

            // The quote is looked up fresh on each call; nothing is cached in the widget.
            var quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
            var code = new Code_F(order.Symbol, ParseExchange(order.ExchangeId));
            if (quoteService == null
                || code.IsBad
                || !quoteService.GetQuoteInfo(code.InstrumentId, code.Exchange, out QuoteInfo? quote)
                || quote == null)
            {
                // The final check passes the stop type, trigger price, last price and a flag for a
                // sell-side order to StopOrderPositionRules.
                return false;
            }

            // 缺报价时返回 false → 不弹窗
            return StopOrderPositionRules.IsTriggerPriceReached(
                order.StopType, order.TriggerPrice, quote.LastPrice, order.Side == OrderSide.Sell);
        }

        /// <summary>
        /// Like PauseAsync and StartAsync, a missing service becomes the -1 unavailable result.
        /// </summary>
        private Task<ResultInfo> CancelAsync(BrokerAccount account, string stopId)
            => OpService?.CancelAsync(account, stopId, CancellationToken.None)
               ?? Task.FromResult(CreateUnavailableResult());

        /// <summary>
        /// Captures the selection and the account once, so the cancel after the dialog targets the
        /// order that was selected when the action began.
        /// </summary>
        private async Task CancelSelectedAsync()
        {
            StopOrderInfo? selected = GetSelectedOrder();
            BrokerAccount account = CurrentAccount;
            if (selected == null || account == null)
            {
                return;
            }

            // 破坏性操作二次确认
            string typeText = BaseTypeExtensions.GetEnumDescription(selected.StopType);
            // The prompt names the stop type through the enum's description text; declining or
            // having no host window aborts the cancel.
            if (!await ConfirmCancelStopOrderAsync($"确认终止此云{typeText}单？"))
            {
                return;
            }

            // Uses the captured order's id rather than re-reading the selection, since it may have
            // changed while the dialog was open.
            ResultInfo result = await CancelAsync(account, selected.StopId);
            if (result != null && result.IsError)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 操作失败：" + result.ErrorMsg);
                TradeOperationHelper.ShowErrorToast("止盈止损", result.ErrorMsg);
            }
        }

        /// <summary>
        /// 批量终止：统一二次确认后逐条调用取消。
        /// </summary>
        private async Task CancelBatchAsync(IReadOnlyList<string> stopIds, string? scopeSymbol)
        {
            // The account is read when the confirmed batch starts; an empty list ends the batch
            // without a prompt.
            BrokerAccount account = CurrentAccount;
            if (account == null || stopIds == null || stopIds.Count == 0)
            {
                return;
            }

            // A null scope means the "all orders" submenu; otherwise the contract symbol is named
            // in the prompt.
            string message = scopeSymbol is null
                ? "确认终止全部止盈止损单？"
                : $"确认终止{scopeSymbol}合约的止盈止损单？";
            if (!await ConfirmCancelStopOrderAsync(message))
            {
                return;
            }

            // All cancels run through RunBatchAsync and share its counting and summary toast.
            await RunBatchAsync(account, stopIds, CancelAsync, "终止");
        }

        /// <summary>
        /// 终止损盈单二次确认：统一弹窗组件二按钮确认；无宿主窗口时不执行终止。
        /// </summary>
        private async Task<bool> ConfirmCancelStopOrderAsync(string message)
        {
            // Without a host window, no dialog can be shown, so the method returns false and the
            // cancel does not happen.
            if (TopLevel.GetTopLevel(this) is not Window hostWindow)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 未取到宿主窗口，无法显示终止确认弹窗");
                return false;
            }

            GalvaRiaDialogResult decision = await GalvaRiaDialogService.ShowConfirmAsync(
                hostWindow,
                "终止止盈止损单",
                message,
                GalvaRiaOverlayTone.Warning);
            // Only an explicit Confirmed counts as agreement; every other outcome returns false.
            return decision == GalvaRiaDialogResult.Confirmed;
        }

        /// <summary>
        /// Opens the edit window for the selected order, built from a snapshot of the matching
        /// position. If no position matches, it offers to remove the order instead.
        /// </summary>
        private async Task ModifySelectedAsync()
        {
            StopOrderInfo? selected = GetSelectedOrder();
            if (selected == null || CurrentAccount == null)
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is not Window ownerWindow)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 未取到宿主窗口，无法打开修改弹窗");
                return;
            }

            // A stop order with no opposite-side position for its contract counts as orphaned.
            PositionInfo? position = FindPositionForStopOrder(selected);
            if (position == null)
            {
                await PromptRemoveOrphanStopOrderAsync(ownerWindow, selected);
                return;
            }

            // The exchange comes from the matched position, not from the row's exchange id.
            var code = new Code_F(selected.Symbol, position.Exchange);
            // Takes the larger of the order volume (at least 1) and the free position (position
            // minus frozen, at least 0). For example, volume 0 with position 5 and frozen 2 gives
            // max(1, 3) = 3.
            int holdVolume = Math.Max(Math.Max(1, selected.Volume), Math.Max(0, position.Position - position.Frozen));
            var edit = new StopOrderEditWindow(
                new StopOrderPositionSnapshot(
                    CurrentAccount,
                    code,
                    selected.Symbol,
                    selected.Side == OrderSide.Sell,
                    holdVolume,
                    position.HoldAvgPrice,
                    selected.Offset,
                    position.Position,
                    position.DropIncomeFloat,
                    position.OpenAvgPrice,
                    position.Margin),
                selected,
                null);
            // After the edit window submits, the list is queried again so the changed order shows
            // up.
            edit.SubmittedAsync += RefreshAsync;
            // Modeless, so this method returns as soon as the window opens.
            edit.ShowDetachedModeless(ownerWindow);
        }

        /// <summary>
        /// Finds the first position in the current account whose side opposes the order and whose
        /// normalised symbol matches, ignoring case; returns null when there is none.
        /// </summary>
        private PositionInfo? FindPositionForStopOrder(StopOrderInfo order)
        {
            if (order == null || string.IsNullOrEmpty(order.Symbol) || CurrentAccount == null)
            {
                return null;
            }

            // 损盈单方向与所保护持仓方向相反：空方向单对应多头持仓，反之对应空头持仓。
            PosSide posSide = order.Side == OrderSide.Sell ? PosSide.Long : PosSide.Short;
            // Both sides are normalised the same way, so a symbol that carries an exchange form
            // still matches a bare instrument id.
            string? orderSymbol = NormalizeSymbol(order.Symbol, ParseExchange(order.ExchangeId));
            // A missing trade object or position data center gives null, which the caller treats
            // as an orphan.
            List<PositionInfo>? positions = Trade?.PositionDataCenter?.Get(CurrentAccount);
            return positions?.FirstOrDefault(item =>
                item != null &&
                item.PosSide == posSide &&
                string.Equals(NormalizeSymbol(item.Symbol, item.Exchange), orderSymbol, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>匹配前把合约代码规范为 InstrumentId，无法解析时保留原值</summary>
        private static string NormalizeSymbol(string symbol, Exchange_F exchange)
        {
            // An empty symbol normalises to an empty string rather than being parsed.
            if (string.IsNullOrEmpty(symbol)) { return string.Empty; }
            var code = new Code_F(symbol, exchange);
            // Falls back to the raw symbol when the code is invalid or has no instrument id.
            return !code.IsBad && !string.IsNullOrEmpty(code.InstrumentId) ? code.InstrumentId : symbol;
        }

        /// <summary>
        /// 孤儿单：弹统一二按钮确认，确认后取消该损盈单并刷新
        /// </summary>
        private async Task PromptRemoveOrphanStopOrderAsync(Window owner, StopOrderInfo target)
        {
            // The "position no longer exists" toast appears before the removal dialog opens.
            TradeOperationHelper.ShowErrorToast("止盈止损", "该合约持仓已不存在");

            GalvaRiaDialogResult result = await GalvaRiaDialogService.ShowConfirmAsync(
                owner,
                "移除损盈单",
                "未查询到该账户的持仓，是否移除该条损盈单？",
                GalvaRiaOverlayTone.Warning);
            // The account is checked again after the dialog, since it may have been cleared while
            // the dialog was open.
            if (result != GalvaRiaDialogResult.Confirmed || CurrentAccount == null)
            {
                return;
            }

            // Cancels by the orphan's stop id; on an error the method logs, shows a toast and
            // stops without refreshing.
            ResultInfo cancelResult = await CancelAsync(CurrentAccount, target.StopId);
            if (cancelResult != null && cancelResult.IsError)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 移除孤儿损盈单失败：" + cancelResult.ErrorMsg);
                TradeOperationHelper.ShowErrorToast("止盈止损", cancelResult.ErrorMsg);
                return;
            }

            // The list is queried again only after a successful removal.
            await RefreshAsync();
        }

        #endregion

        #region 数据加载与刷新

        /// <summary>
        /// Result with error number -1, used whenever the op service cannot be resolved.
        /// </summary>
        private static ResultInfo CreateUnavailableResult()
            => new(-1, "止盈止损服务不可用");

        /// <summary>
        /// Catches every exception from the action, logs the full exception, and shows a generic
        /// retry toast; it never rethrows.
        /// </summary>
        private static async Task RunSafelyAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[StopOrderWidget] 操作失败：" + ex);
                TradeOperationHelper.ShowErrorToast("止盈止损", "操作失败，请稍后重试");
            }
        }

        /// <summary>
        /// Clears rows and loaded categories before querying, so the old account's orders and
        /// counts disappear at once and labels show no counts until the new queries succeed.
        /// </summary>
        protected override async Task OnAccountSwitchedAsync(BrokerAccount newAccount)
        {
            _rows.Clear();
            _loadedCategories.Clear();
            UpdateStatusFilterText();
            UpdateActionButtonStates();
            await RefreshAsync();
        }

        /// <summary>
        /// Uses the OpService property, so subscribing may be what resolves the service.
        /// </summary>
        protected override void SubscribeToDataEvents()
        {
            if (OpService != null)
            {
                OpService.StopOrdersChanged += OnStopOrdersChanged;
                OpService.SessionReady += OnSessionReady;
            }
        }

        /// <summary>
        /// Unsubscribes only if a service was cached; if none was ever resolved, no subscription
        /// was made either.
        /// </summary>
        protected override void UnsubscribeFromDataEvents()
        {
            if (_opService != null)
            {
                _opService.StopOrdersChanged -= OnStopOrdersChanged;
                _opService.SessionReady -= OnSessionReady;
            }
        }

        /// <summary>会话就绪：仅当事件账户 == 当前账户且控件可见时刷新。</summary>
        private void OnSessionReady(BrokerAccount account)
        {
            // Events for other accounts, or arriving while no account is set, are ignored.
            if (account == null || CurrentAccount == null || !account.Equals(CurrentAccount))
            {
                return;
            }

            // Work moves to the UI thread, and visibility is checked when the posted action runs,
            // so a hidden widget skips the query.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible)
                {
                    _ = RunSafelyAsync(RefreshAsync);
                }
            });
        }

        private void OnStopOrdersChanged(BrokerAccount account)
        {
            // Only the current account's changes matter; the posted ApplyFilter re-reads the
            // service's local collection without a new query.
            if (account == null || CurrentAccount == null || !account.Equals(CurrentAccount))
            {
                return;
            }

            // 当前账户数据变化：在 UI 线程按本地集合重算显示行。
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyFilter);
        }

        /// <summary>
        /// Queries one category, or all three in turn for "all", then filters once at the end.
        /// Without an account or service it only re-filters, which leaves the rows empty.
        /// </summary>
        public override async Task RefreshAsync()
        {
            var account = CurrentAccount;
            var service = OpService;
            if (account == null || service == null)
            {
                ApplyFilter();
                return;
            }

            // 按当前筛选分类查询；“全部”时依次查询全部分类。
            foreach (var category in _currentCategory is { } singleCategory
                ? new[] { singleCategory }
                : QueryCategories)
            {
                // Queries run one after another; each await can see an account switch that
                // happened in between.
                ResultInfo<IReadOnlyList<StopOrderInfo>> result =
                    await service.QueryAsync(account, category);

                // 账户已切换则丢弃迟到结果
                if (CurrentAccount == null || !account.Equals(CurrentAccount))
                {
                    // If the account changed or was cleared during a query, the method stops
                    // without marking categories or filtering; the switch path runs its own
                    // refresh.
                    return;
                }

                if (result != null && !result.IsError)
                {
                    // Only a successful query marks its category as loaded, which enables the
                    // count in the filter label.
                    _loadedCategories.Add(category);
                }
                else if (result?.IsError == true)
                {
                    LogHelper.Trade.LogError($"[StopOrderWidget] 查询止盈止损失败（{category}）：{result.ErrorMsg}");
                    // An error with number -101 is only logged; any other error number also shows
                    // a toast.
                    if (result.ErrorNo != -101)
                    {
                        TradeOperationHelper.ShowErrorToast("止盈止损查询失败", result.ErrorMsg);
                    }
                }
            }

            // Rows come from the service's local collection, not directly from the query results.
            ApplyFilter();
        }

        /// <summary>
        /// 按当前分类从 OpService 本地集合重算展示行，并更新筛选文字与按钮状态。
        /// </summary>
        private void ApplyFilter()
        {
            // Rebuilds the row collection from scratch for the current category; without an
            // account or service the grid ends up empty.
            _rows.Clear();
            if (CurrentAccount != null && OpService != null)
            {
                foreach (StopOrderInfo row in OpService.GetStopOrders(CurrentAccount, _currentCategory))
                {
                    _rows.Add(row);
                }
            }
            // Label counts and button states are recomputed on every rebuild, because the row set
            // and the selected item may both have changed.
            UpdateStatusFilterText();
            UpdateActionButtonStates();
        }

        /// <summary>
        /// Builds every column in display order. Sortable columns name a StopOrderInfo property as
        /// their sort path; columns with computed text disable sorting.
        /// </summary>
        private void AddColumns()
        {
            // The setting-time column shows the modify-time text but sorts on CreateTime.
            _grid!.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "设置时间",
                minWidth: 135,
                width: 88,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetModifyTimeText(o))),
                sortMemberPath: "CreateTime",
                canUserSort: true));

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "状态",
                minWidth: 72,
                width: 40,
                cellFactory: o =>
                {
                    // Cell factories return an empty text block for a null row instead of failing.
                    if (o == null)
                    {
                        return new FxTextBlock();
                    }

                    // The status colour comes from ResolveStatusBrushKey, where a failed order
                    // outranks its status.
                    return new FxTextBlock
                    {
                        Text = StopOrderDisplay.GetStatusText(o),
                        Foreground = Themes.Brushes[ResolveStatusBrushKey(o)]
                    };
                },
                sortMemberPath: "Status",
                canUserSort: true));

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "品种",
                minWidth: 96,
                width: 48,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(GetVarietyName(o))),
                sortMemberPath: "Symbol",
                canUserSort: true));

            // Contract cells are built from the symbol and the parsed exchange, with NONE when the
            // id cannot be parsed.
            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "合约",
                minWidth: 112,
                width: 64,
                cellFactory: o => CreateContractLinkCell(
                    o?.Symbol ?? string.Empty,
                    ParseExchange(o?.ExchangeId)),
                sortMemberPath: "Symbol",
                canUserSort: true));

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "类型",
                minWidth: 64,
                width: 48,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(o == null ? string.Empty : StopOrderDisplay.GetStopTypeText(o.StopType))),
                sortMemberPath: "StopType",
                canUserSort: true));

            // Price and volume columns pass centre alignment through the trailing positional
            // argument.
            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "触发价",
                width: 72,
                minWidth: 135,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetTriggerPriceText(o))),
                sortMemberPath: "TriggerPrice",
                canUserSort: true,
                null,
                null,
                null,
                TextAlignment.Center));

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "手数",
                width: 40,
                minWidth: 72,
                cellFactory: o => TradeColumnFactory.PrimaryText(o == null ? "--" : o.Volume.ToString()),
                sortMemberPath: "Volume",
                canUserSort: true,
                null,
                null,
                null,
                TextAlignment.Center));

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "下单方式",
                minWidth: 76,
                width: 64,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetOrderTypeText(o))),
                sortMemberPath: "OrderType",
                canUserSort: true));

            // Break-even gap text is computed, so the column cannot be sorted.
            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "保本价差",
                width: 56,
                minWidth: 76,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetBreakEvenGapText(o))),
                sortMemberPath: null,
                canUserSort: false,
                null,
                null,
                null,
                TextAlignment.Center));

            // The cell text is computed first, and its brush is then chosen from that text.
            _estimatedBalanceColumn = CreateTradeTemplateColumn<StopOrderInfo>(
                header: "预计权益增幅",
                width: 80,
                minWidth: 96,
                cellFactory: o =>
                {
                    string text = Dash(GetEstimatedBalanceText(o));
                    return new FxTextBlock
                    {
                        Text = text,
                        Foreground = Themes.Brushes[StopOrderDisplay.GetEstimatedBalanceBrushKey(text)]
                    };
                },
                sortMemberPath: null,
                canUserSort: false,
                null,
                null,
                null,
                TextAlignment.Center);
            // 预计权益增幅列默认隐藏，显隐由 UpdateColumnVisibility 控制
            _grid.Columns.Add(_estimatedBalanceColumn);

            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "说明",
                minWidth: 56,
                width: 40,
                cellFactory: o =>
                {
                    if (o == null)
                    {
                        return new FxTextBlock();
                    }

                    return new FxTextBlock
                    {
                        Text = Dash(StopOrderDisplay.GetPositionSideText(o)),
                        Foreground = Themes.Brushes[StopOrderDisplay.GetPositionSideBrushKey(o)]
                    };
                },
                canUserSort: false));

            // The expiry column sorts on the raw ExpireDate property rather than on the displayed
            // text.
            _grid.Columns.Add(CreateTradeTemplateColumn<StopOrderInfo>(
                header: "到期日",
                minWidth: 90,
                width: 72,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetExpireDateText(o))),
                sortMemberPath: "ExpireDate",
                canUserSort: true));

            // Kept in a field so UpdateColumnVisibility can toggle it.
            _triggerTimeColumn = CreateTradeTemplateColumn<StopOrderInfo>(
                header: "触发时间",
                minWidth: 135,
                width: 88,
                cellFactory: o => TradeColumnFactory.PrimaryText(Dash(StopOrderDisplay.GetTriggerTimeText(o))),
                sortMemberPath: "TriggerTime",
                canUserSort: true);
            _grid.Columns.Add(_triggerTimeColumn);
            // The wide minimum width leaves room for longer execution result text.
            _executeResultColumn = CreateTradeTemplateColumn<StopOrderInfo>(
                header: "执行结果",
                minWidth: 200,
                width: 88,
                cellFactory: o =>
                {
                    if (o == null)
                    {
                        return new FxTextBlock();
                    }
                    string text = Dash(StopOrderDisplay.GetExecuteResultText(o));
                    return new FxTextBlock
                    {
                        Text = text,
                        Foreground = Themes.Brushes[StopOrderDisplay.GetExecuteResultBrushKey(o)]
                    };
                },
                canUserSort: false);
            _grid.Columns.Add(_executeResultColumn);

            // Visibility is applied once the columns exist; the same call runs again on every
            // category switch.
            UpdateColumnVisibility();
        }


        /// <summary>
        /// Null, empty or whitespace text becomes "--"; any other text is returned unchanged.
        /// </summary>
        private static string Dash(string? text)
            => string.IsNullOrWhiteSpace(text) ? "--" : text!;

        /// <summary>
        /// 列显隐：“预计权益增幅”列隐藏，“触发时间/执行结果”列显示。
        /// </summary>
        private void UpdateColumnVisibility()
        {
            // Sets a fixed layout whatever the category: estimated balance hidden, trigger time
            // and execution result shown. Null fields are skipped when columns have not been
            // built.
            if (_estimatedBalanceColumn != null)
            {
                _estimatedBalanceColumn.IsVisible = false;
            }

            if (_triggerTimeColumn != null)
            {
                _triggerTimeColumn.IsVisible = true;
            }

            if (_executeResultColumn != null)
            {
                _executeResultColumn.IsVisible = true;
            }
        }

        /// <summary>
        /// The variety name is resolved from the symbol alone, with the exchange set to NONE.
        /// </summary>
        private static string GetVarietyName(StopOrderInfo? order)
        {
            if (order == null || string.IsNullOrEmpty(order.Symbol))
            {
                return string.Empty;
            }

            return TradeOperationHelper.GetVarietyName(order.Symbol, Exchange_F.NONE);
        }

        /// <summary>
        /// Looks up the last price for each rendered cell and falls back to 0 when the service or
        /// quote is missing. The contract multiplier comes from ResolveTradeCoefficient.
        /// </summary>
        private string GetEstimatedBalanceText(StopOrderInfo? order)
        {
            if (order == null || string.IsNullOrEmpty(order.Symbol))
            {
                return string.Empty;
            }

            var service = ServiceLocator.TryGetService<ITradeQuoteService>();
            var code = new Code_F(order.Symbol, Exchange_F.NONE);
            double lastPrice = service != null && service.GetQuoteInfo(order.Symbol, code.Exchange, out QuoteInfo? quote)
                ? quote?.LastPrice ?? 0
                : 0;
            return StopOrderDisplay.GetEstimatedBalanceText(
                order,
                lastPrice,
                ResolveTradeCoefficient(code));
        }

        /// <summary>
        /// 预计权益增幅用的合约乘数，取不到合约表时退回 0
        /// </summary>
        private static double ResolveTradeCoefficient(Code_F code)
        {
            // An invalid code has no multiplier, so the result is 0.
            if (code.IsBad)
            {
                return 0;
            }

            // Scans the quote contract list while holding QuerySupport.LockObjDic; the lock covers
            // only this lookup.
            lock (GalvaRia.ServiceBase.SecurityData.QuerySupport.LockObjDic)
            {
                ContractInfo? info = GalvaRia.ServiceBase.SecurityData.QuerySupport.ContractInfosFromQuotes
                    ?.FirstOrDefault(c => c.Symbol == code.InstrumentId && c.Exchange == code.Exchange);
                // Matches on instrument id and exchange exactly; no match yields 0.
                return info == null ? 0 : info.Lots;
            }
        }

        /// <summary>
        /// A failed order takes the rise colour whatever its status; otherwise canceled, error and
        /// triggered get their own keys, and every other status uses primary text.
        /// </summary>
        private static string ResolveStatusBrushKey(StopOrderInfo order)
        {
            if (order.OrderFailed)
            {
                return "Brush.DataRise";
            }

            return order.Status switch
            {
                ConditionStatus.Canceled => "Brush.DataFall",
                ConditionStatus.Error => "Brush.DataRise",
                ConditionStatus.Triggered => "Brush.TextSecondary",
                _ => "Brush.TextPrimary"
            };
        }

        #endregion

        /// <summary>
        /// Left empty; data arrives through RefreshAsync and the op service events instead.
        /// </summary>
        public override void StartDataFeed()
        {
        }

        /// <summary>
        /// Left empty, matching StartDataFeed; unsubscribing is done in UnsubscribeFromDataEvents.
        /// </summary>
        public override void StopDataFeed()
        {
        }
    }
}
