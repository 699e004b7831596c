/*
 * Builds the per-row action controls of the position grid and the dialogs behind them. A
 * take-profit or stop-loss click works out a 5% band around a price taken from the position. It
 * then opens a small window where the user types a limit price, and a valid confirm sends a limit
 * close order for the chosen quantity. One-click close asks for confirmation, cancels working
 * orders, then hands over to ClearAccountAsync. The strategy, apply and close buttons share
 * CreateInlineActionMenuButton, whose flyout items read row.Data when clicked and pass it to the
 * lock, unlock, reverse-open and advanced-close tasks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalvaRia.Business.Order.Interface;
using GalvaRia.CtxBase;
using GalvaRia.CompositeControl;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.Interface.QuickPricing;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Market;
using GalvaRia.Interface.Ordering;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SubContext;
using GalvaRia.Interface.SubContext.SubCtxData;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Language.Keys;
using GalvaRia.Logging;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Interface.GlobalEvents;
using GalvaRia.Interface.MarketDataService;
using GalvaRia.Models;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.Model.Security;
using GalvaRia.Trade.ViewModels;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Services;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    ///组合持仓视图
    /// </summary>
    public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        #region 反向开仓

        /// <summary>
        /// 弹出价格确认窗口（只显示止盈或止损）
        /// </summary>
        private Task PromptAndSetLimitPriceAsync(
            PositionInfo pos, int qty,
            (decimal? Lower, decimal? Upper) priceLimits)
        {
            // Guards against sending twice. Enter and the confirm button both call DoConfirm, and
            // once this is set every later call returns at once, so one dialog sends at most one
            // order.
            var confirmed = false;

            // Title-bar close button. Its click and Escape only close the window; neither path
            // sends anything.
            var xBtnClose = new FxButton
            {
                Content = "✕",
                Padding = DefaultMinPadding,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            FxVectorIconButtonLayout.ApplyIcon(xBtnClose, FxChromeIcons.Close, FontSize);
            xBtnClose.PublishHoverName("按钮：关闭");

            // The close button becomes the trailing element of the title bar, and the title text
            // gets a fixed 130-pixel column.
            var titlePanel = Common.TradeWindowTitleBarFactory.CreateTitleBar(
                "持仓 → 止盈止损",
                xBtnClose,
                titleColumnWidth: 130);

            // Holds the read-only rows added by AddInfoRow. The ready tracker below also watches
            // it, so the window is placed only after this panel has a settled size.
            var infoPanel = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };

            // Adds a label/value row to infoPanel. The label has a fixed width of 56 in the
            // secondary brush so values line up, and the value uses the given brush or the primary
            // brush when none is passed.
            void AddInfoRow(string label, string value, IBrush? foreground = null)
            {
                var row = new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                row.Children.Add(new FxTextBlock
                {
                    Text = label,
                    Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"],
                    Width = 56,
                    VerticalAlignment = VerticalAlignment.Center
                });

                row.Children.Add(new FxTextBlock
                {
                    Text = value,
                    Foreground = foreground ?? GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"],
                    VerticalAlignment = VerticalAlignment.Center
                });

                infoPanel.Children.Add(row);
            }

            // Binds the shared validator to the limits captured by this dialog, so only the value
            // has to be supplied.
            string? GetPriceValidationMessage(decimal value)
            {
                return GetPriceLimitValidationMessage(value, priceLimits.Lower, priceLimits.Upper);
            }

            // The unrestricted text appears only for the exact pair Lower 0 and Upper
            // decimal.MaxValue. Any other pair is printed as a range with two decimals, for
            // example 95.00 ~ 105.00 for a band around 100.
            if (priceLimits.Upper == decimal.MaxValue && priceLimits.Lower == 0)
            {
                AddInfoRow("合法范围", "不限制");
            }
            else
            {
                // A missing bound prints as placeholder text instead of a number. The validator
                // treats a missing bound as still loading and rejects every price.
                var low = priceLimits.Lower.HasValue
                    ? priceLimits.Lower.Value.ToString("F2")
                    : "不限";
                var high = priceLimits.Upper.HasValue
                    ? priceLimits.Upper.Value.ToString("F2")
                    : "不限";
                AddInfoRow("合法范围", $"{low} ~ {high}");
            }

            // The field starts empty. Its Value is the one number both validated and sent, and its
            // width of 180 matches the quantity text above so the columns align.
            var priceField = new GalvaRia.CompositeControl.TradeControl.PriceInputField
            {
                Text = "",
                Width = 180,
                Height = TradeWindowUiFactory.TradeInputHeightPixels
            };

            // This hint is display only. DoConfirm sends priceField.Value exactly as entered and
            // adds no step itself.
            var tickHint = new TextBlock
            {
                Text = "按报价步长提交：买入 +0.01，卖出 -0.01",
                FontSize = FxControlDefaults.FontSize,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // The quantity row is read-only. qty comes from the caller and is sent unchanged.
            var row2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            row2.Children.Add(new TextBlock
            {
                Text = "数  量",
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center
            });
            row2.Children.Add(new TextBlock
            {
                Text = qty.ToString(),
                Width = 180,
                Padding = new Thickness(6),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The bottom margin separates the price input from the confirm button.
            var row3 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 0, 0, 6)
            };
            row3.Children.Add(new TextBlock
            {
                Text = "价  格",
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center
            });
            row3.Children.Add(priceField);
            row3.Children.Add(tickHint);

            var btnConfirm = new FxButton
            {
                Content = "确定",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };

            // Vertical order is range info, quantity, price row, then confirm button.
            var stack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6
            };
            stack.Children.Add(infoPanel);
            stack.Children.Add(row2);
            stack.Children.Add(row3);
            stack.Children.Add(btnConfirm);

            // The OS-level title is the menu key name, while the visible title bar shows the text
            // passed to CreateTitleBar.
            var win = new GalvaRiaWindow
            {
                Title = nameof(FxSubContextMenus.止盈止损),
                MinWidth = 420,
                MinHeight = 224,
            };

            // Checks the current price against the band, enables the button and shows a hand
            // cursor only when it passes, and returns the same result for DoConfirm. For example,
            // with a band of 95 to 105, a value of 106 gives a message, so the button is disabled
            // with an arrow cursor.
            bool UpdateConfirmState()
            {
                var validationMessage = GetPriceLimitValidationMessage(priceField.Value, priceLimits.Lower, priceLimits.Upper);
                btnConfirm.IsEnabled = validationMessage == null;
                btnConfirm.Cursor = new Cursor(
                    validationMessage == null ? StandardCursorType.Hand : StandardCursorType.Arrow);
                return validationMessage == null;
            }

            // The tracker's OnStablePanelSizeAsync is passed to the placement call below, so the
            // window is positioned from its final size, not a first layout pass.
            var xPanelReadyTracker = Common.TradeWindowPanelReadyTracker.Attach(xBtnClose, infoPanel);

            xBtnClose.Click += (_, _) => win.Close();

            // The returned task is discarded; DoConfirm catches and logs its own exceptions.
            btnConfirm.Click += (_, _) => _ = DoConfirm();

            // Re-validates on every edit so the button state follows the input.
            priceField.ValueChanged += _ => UpdateConfirmState();

            // The Enter key goes through DoConfirm and so through all of its guards. Both keys are
            // marked handled so they do not reach other handlers.
            win.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    _ = DoConfirm();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    win.Close();
                    e.Handled = true;
                }
            };

            // Composes the title bar and content into the window frame and binds it as the window
            // chrome.
            var (xWinTopBar, xWinContentWithChrome) = Common.TradeWindowTitleBarFactory.CreateWindowFrame(titlePanel, stack);
            win.BindWindowChrome(xWinTopBar, xWinContentWithChrome);

            // ValueChanged has not fired yet, so the button's initial state is set here before the
            // window appears.
            UpdateConfirmState();
            // No owner window is given; the dialog is placed near the pointer once the tracker
            // reports a stable size.
            UIServices.PlaceNearPointerAfterReady(
                win,
                xPanelReadyTracker.OnStablePanelSizeAsync,
                owner: null);

            // Returns as soon as the window is set up. The order is sent later from DoConfirm, so
            // awaiting this task does not wait for the user.
            return Task.CompletedTask;

            // Checks in order: already confirmed, price inside the band, price aligned to the
            // tick. Only when all pass does it mark the dialog confirmed, close the window and
            // send a limit close order at that price, converted from decimal to double.
            async Task DoConfirm()
            {
                try
                {
                    if (confirmed || !UpdateConfirmState() || !priceField.ValidateTickAlignment())
                        return;

                    // Set before the await so that a second Enter pressed while the send is
                    // pending is rejected.
                    confirmed = true;
                    var price = priceField.Value;
                    // The price was read into a local first, so closing the window before the send
                    // cannot affect the value sent.
                    win.Close();

                    await SendPositionCloseOrderWithToastAsync(
                        pos,
                        qty,
                        (double)price,
                        OrderType.Limit,
                        operationName: "指定价平仓"
                    );
                }
                catch (Exception ex)
                {
                    // Failures are only logged here; the dialog is already closed at this point.
                    LogHelper.Trade.LogError(
                        "PositionWidget.DoConfirm error: " + ex);
                }
            }
        }

        /// <summary>
        /// Returns null when the price is acceptable, otherwise a message. A missing bound gives
        /// the loading message. Both bounds are inclusive: with 95 and 105, the values 95 and 105
        /// pass, while 94.99 returns a range message formatted as 95.00 ~ 105.00.
        /// </summary>
        private static string? GetPriceLimitValidationMessage(
            decimal value,
            decimal? lowerLimit,
            decimal? upperLimit)
        {
            if (upperLimit == null || lowerLimit == null)
                return "合法范围数据加载中，请稍后重试。";

            if (value > upperLimit.Value || value < lowerLimit.Value)
            {
                return $"价格区间：{lowerLimit:F2} ~ {upperLimit:F2}。";
            }

            return null;
        }
        #endregion

        #region 一键清仓

        /// <summary>
        /// async void click handler, so every exception is caught and logged here because none can
        /// reach a caller.
        /// </summary>
        private async void OnOneClickCloseClick()
        {
            try
            {
                // The confirmation dialog needs a Window owner; if this control is not hosted in a
                // Window, the click does nothing.
                var win = TopLevel.GetTopLevel(this) as Window;
                if (win == null) return;

                // 弹出询问窗口，用户点"确定"才执行
                var confirmed = await Widgets.ThreeKeyOrderWidget.OrderConfirmDialog.ShowAccountClearAsync(win);

                // Runs only on confirmation. Working orders are cancelled first and positions are
                // closed only after that await completes.
                if (confirmed)
                {
                    // 取消账户中当前所有的委托单（开仓委托、平仓委托）
                    await this.CancelCloseOrdersAsync();

                    // 清空账户持仓
                    await ClearAccountAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(
                    "PositionWidget.OneClickCloseClick error: " + ex);
            }
        }

        #endregion

        /// <summary>
        /// 行悬浮操作菜单按钮（互斥样式：默认 Warning，悬浮/菜单展开时 Danger）
        /// </summary>
        private static Border CreateInlineActionMenuButton(
            string text, Func<Control?> anchorProvider, MenuFlyout flyout,
            double fontSize)
        {
            // Both border and text start in the Warning brush. The border has no click handler of
            // its own; BindHoistedMenuInvoker attaches the flyout opening to it.
            var btn = new Border // 外框
            {
                BorderThickness = FxControlDefaults.ActionButton.BorderThickness,
                Height = FxControlDefaults.ActionButton.Height,
                CornerRadius = FxControlDefaults.ActionButton.CornerRadius,
                Padding = FxControlDefaults.ActionButton.Padding,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderBrush = GalvaRia.UI.Themes.Brushes["Brush.Warning"],
                Child = new TextBlock
                {
                    Text = text,
                    Background = Brushes.Transparent,
                    Foreground = GalvaRia.UI.Themes.Brushes["Brush.Warning"],
                    FontSize = fontSize,
                    FontWeight = FontWeight.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                }
            };

            // The anchor and the menu styling are both supplied as callbacks, so the anchor is
            // read only when they are invoked rather than fixed here. A non-Control result becomes
            // null.
            FxEntityActionButton.BindHoistedMenuInvoker(
                btn,
                () => anchorProvider() is Control anchor ? anchor : null,
                () => GalvaRia.Trade.Widgets.Common.TradePopupMenuChrome.ApplyToMenuBase(flyout, isDialogTree: false));

            return btn;
        }

        #region 止盈止损
        /// <summary>
        /// 持仓窗口操作止盈止损弹出窗口
        /// </summary>
        private Control CreateTpSlButton(PositionGridRow row, double fontSize)
        {
            // This report runs each time the cell is built, not when a button is clicked.
            TradeCbas.ReportPositionOperation("止盈止损");
            // The third argument is true when the row has no position data. Both callbacks read
            // row.Data at click time, so they act on whatever data the row holds then.
            return CreateDualTextButton(
                "止盈",
                "止损",
                row.Data == null, 
                () => OpenTpSlWindow(row.Data, isProfit: true),
                isSecondDanger: false, 
                () => OpenTpSlWindow(row.Data, isProfit: false),
                fontSize);
        }

        /// <summary>
        /// 打开持仓止盈止损弹出窗
        /// </summary>
        public void OpenTpSlWindow(PositionInfo? pos, bool isProfit)
        {
            // A null position opens nothing.
            if (pos == null) return;

            // Uses the available quantity unless it is zero, in which case the whole position is
            // used. For example, Position 10 with 0 available gives 10, and 4 available gives 4.
            var qty = pos.AvaliablePosition == 0 ? pos.Position : pos.AvaliablePosition;
            // Take-profit is based on OpenPriceUseWhenTradePosition and stop-loss on Price.
            var price = isProfit ? pos.OpenPriceUseWhenTradePosition : pos.Price;
            // Band of plus or minus 5%, with both bounds always set. A price of 100 gives Lower
            // 95.00 and Upper 105.00.
            var priceLimits = (Lower: price * 0.95M, Upper: price * 1.05M);

            // Fire and forget; the dialog method returns before any user input.
            _ = PromptAndSetLimitPriceAsync(pos, qty, priceLimits);
        }
        #endregion
        #region 操作菜单按钮

        /// <summary>
        ///关闭所有按钮
        /// </summary>
        private Control CreateCloseAllButton(PositionGridRow row, double fontSize)
        {
            // The report runs when the cell is built. Each isEnabled value is computed once here:
            // lock, unlock and the two timed reverse items are enabled only when the row has data
            // that is not an option, because a null Data makes the == false test fail. Reverse
            // open and advanced close get no isEnabled argument. Every handler reads row.Data when
            // clicked.
            TradeCbas.ReportPositionOperation("策略", OrderType.Mkt);
            return CreateInlineActionMenuButton(
                "策略",
                () => _grid,
                new FxTextBlockContextMenu
                {
                    Variant = FxContextMenuVariant.Primary,
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Items = { 
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"锁定", 
                            () =>  _ = StrategyLockAsync(row.Data),
                            isEnabled: row?.Data?.IsOption==false,
                            variant: FxContextMenuVariant.Primary),
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"解锁",
                            ()=> _=StrategyUnLockAsync(row.Data),
                            isEnabled: row?.Data?.IsOption==false,
                            variant: FxContextMenuVariant.Primary),
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"反向开仓",
                            ()=> _=ReversePositionAsync(row.Data),
                            variant: FxContextMenuVariant.Primary),
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"立即反向开仓", 
                            ()=> _=ReversePositionImmediatelyAsync(row.Data),
                            isEnabled: row.Data!=null && row.Data.IsOption==false,
                            variant: FxContextMenuVariant.Primary),
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"前5分钟反向开仓",
                             ()=> _=ReversePositionBeforeBoundaryWithDelaysAsync(row.Data),
                            isEnabled: row.Data !=null && row.Data.IsOption==false,
                            variant: FxContextMenuVariant.Primary),
                        TradeWidgetUiFactory.CreateTradeMenuItem(
                            (object)"高级平仓",
                            ()=> _=OpenAdvancedCloseOrderWindowAsync(row.Data),
                            variant: FxContextMenuVariant.Primary) }
                },
                fontSize: fontSize);
        }

        /// <summary>
        /// Wires the same six handlers in the same order and with the same enable rules as
        /// CreateCloseAllButton, under the apply label with different item texts.
        /// </summary>
        private Control CreatePanel(PositionGridRow row,double fontSize)
        {
            TradeCbas.ReportPositionOperation("应用",OrderType.Mkt);
            return CreateInlineActionMenuButton(nameof(FxSubContextMenus.应用), () => _grid,
                new FxTextBlockContextMenu
                {
                    Variant = FxContextMenuVariant.Primary,
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Items =
                { TradeWidgetUiFactory.CreateTradeMenuItem((object)"锁定委托止盈止损价格", () =>  _ = StrategyLockAsync(row.Data),isEnabled: row?.Data?.IsOption==false,variant: FxContextMenuVariant.Primary),
                TradeWidgetUiFactory.CreateTradeMenuItem((object)"反向委托止盈止损及对冲费用价格", ()=> _=StrategyUnLockAsync(row.Data),isEnabled: row?.Data?.IsOption==false,variant: FxContextMenuVariant.Primary),
                TradeWidgetUiFactory.CreateTradeMenuItem((object)"反向锁仓", ()=> _=ReversePositionAsync(row.Data),variant: FxContextMenuVariant.Primary),
                TradeWidgetUiFactory.CreateTradeMenuItem((object)"转指标改止盈止损及费用", ()=> _=ReversePositionImmediatelyAsync(row.Data),isEnabled: row.Data!=null && row.Data.IsOption==false,variant: FxContextMenuVariant.Primary),
                TradeWidgetUiFactory.CreateTradeMenuItem((object)"出指标反向开仓及止盈止损",()=> _=ReversePositionBeforeBoundaryWithDelaysAsync(row.Data),isEnabled: row.Data !=null && row.Data.IsOption==false,variant: FxContextMenuVariant.Primary),
                TradeWidgetUiFactory.CreateTradeMenuItem((object)"添加周期止盈止损", ()=> _=OpenAdvancedCloseOrderWindowAsync(row.Data),variant: FxContextMenuVariant.Primary) }}, fontSize: fontSize);
        }

        /// <summary>
        ///应用所有按钮
        /// </summary>
        private Control CreateApplyAllButton(PositionGridRow row, double fontSize)
        {
            // Apply menu with the same six handlers, order and enable rules as
            // CreateCloseAllButton; only the label of the first item differs.
            TradeCbas.ReportPositionOperation("应用",OrderType.Mkt);
            return CreateInlineActionMenuButton(nameof(FxSubContextMenus.应用), () => _grid,
                new FxTextBlockContextMenu
                {
                    Variant = FxContextMenuVariant.Primary,
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Items =
                { 
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"锁仓", () =>  _ = StrategyLockAsync(row.Data),isEnabled: row?.Data?.IsOption==false,variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"解锁", ()=> _=StrategyUnLockAsync(row.Data),isEnabled: row?.Data?.IsOption==false,variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"反向开仓", ()=> _=ReversePositionAsync(row.Data),variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"立即反向开仓", ()=> _=ReversePositionImmediatelyAsync(row.Data),isEnabled: row.Data!=null && row.Data.IsOption==false,variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"前5分钟反向开仓",()=> _=ReversePositionBeforeBoundaryWithDelaysAsync(row.Data),isEnabled: row.Data !=null && row.Data.IsOption==false,variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)"高级平仓", ()=> _=OpenAdvancedCloseOrderWindowAsync(row.Data),variant: FxContextMenuVariant.Primary),
                }}, fontSize: fontSize);
        }

        /// <summary>
        /// 平仓及高级平仓按钮（合约与期权结构相同：整体放入一个菜单 Border）
        /// </summary>
        private Control CreateCloseButton(PositionGridRow row, double fontSize)
        {
            // Two items. Immediate close opens a shortcut page through _main, does nothing when
            // _main is null, and is enabled only for option rows. Ladder close opens from the
            // row's ReportOrder.
            TradeCbas.ReportPositionOperation(nameof(FxSubContextMenus.平仓), OrderType.Mkt);
            return CreateInlineActionMenuButton(nameof(FxSubContextMenus.平仓), () => _grid,
                new FxTextBlockContextMenu
                {
                    Variant = FxContextMenuVariant.Primary,
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    Items =
                { TradeWidgetUiFactory.CreateTradeMenuItem(
                        nameof(FxSubContextMenus.立即平仓),
                        () => _main?.OpenPageSelect(TradeWindowContextMenu.I.ShortcutDialogPageName),
                         isEnabled: row.Data?.IsOption==true,
                         variant: FxContextMenuVariant.Primary),
                    TradeWidgetUiFactory.CreateTradeMenuItem((object)nameof(FxSubContextMenus.多档平仓), () =>  TradeOrderOperationHelper.OpenLadderCloseOrderWindow(row.ReportOrder),variant: FxContextMenuVariant.Primary) }}, fontSize: fontSize);
        }
        #endregion

        /// <summary>
        /// Exercise runs only after the confirmation dialog returns true. With no hosting Window,
        /// confirmed stays false and nothing is sent. No operation is reported here;
        /// ExerciseOptionAsync reports it itself.
        /// </summary>
        private Control CreateExerciseButton(PositionGridRow row, double fontSize)
        {
            return TradeOrderOperationHelper.CreateInlineSolidActionButton(nameof(FxSubContextMenus.行权),
                async () =>
                {
                    var optionPosition = row?.Data;
                    if (optionPosition == null) return;

                    var window = TopLevel.GetTopLevel(this) as Window;
                    var confirmed = window != null && await Widgets.ThreeKeyOrderWidget.OrderConfirmDialog.ShowAccountClearAsync(window);
                    if (!confirmed) return;

                    await ExerciseOptionAsync(optionPosition);
                },
                fontSize);
        }
        /// <summary>
        /// 创建操作菜单 / 清仓按钮
        /// </summary>
        private Control CreateActionButton(PositionGridRow row, double fontSize)
        {
            // The menu lives in the _operationMenu field through the getter and setter, so every
            // row's action button reads and writes the same field.
            TradeCbas.ReportPositionOperation("操作", OrderType.Mkt);
            return TradeOrderOperationHelper.CreateActionDropButton(
                nameof(FxSubContextMenus.操作),
                () => _operationMenu,
                menu => _operationMenu = menu,
                fontSize);
        }

        /// <summary>
        /// 创建一键清仓按钮
        /// </summary>
        private Control CreateOneClickCloseButton(PositionGridRow row, double fontSize)
        {
            // Solid button whose click goes to OnOneClickCloseClick, with its confirmation, cancel
            // and clear sequence.
            TradeCbas.ReportPositionOperation(FxSubContextMenus.一键平仓);
            return TradeOrderOperationHelper.CreateInlineSolidActionButton(
                nameof(FxSubContextMenus.一键平仓), OnOneClickCloseClick, fontSize);
        }
    }
}
