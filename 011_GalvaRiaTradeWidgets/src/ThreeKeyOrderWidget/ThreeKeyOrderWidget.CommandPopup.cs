/*
 * Builds parts of the three-key order widget: the popup for choosing the order command, the
 * buy/sell/close button area with its login fallback, the attached-stop editor and the entry to
 * condition orders. Popup rows are built from CmdItems and kept in _commandPopupItems, keyed by
 * command, so later code can restyle them. A tap on a supported row sets _orderCommand, updates
 * the command text, closes the popup and reports the change. BuildActionButtons keeps each
 * button's text controls in fields and lists that other methods read, and sends each tap to
 * RunOrderActionAsync. The attached-stop editor is created only when first needed, and it is shown
 * only when the contract supports it and the attached-stop switch is on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

// 三键盘交易界面
public partial class ThreeKeyOrderWidget
{
    // ============+=============================================
    //   构建指令弹出菜单
    // ============+=============================================
    #region 构建指令弹出菜单
    private NonActivatingPopupHost BuildCommandPopup(Border placementTarget)
    {
        var menuStack = new FxStackPanel { Orientation = Orientation.Vertical };
        menuStack.SetMarginMetrics(
            GalvaRia.UI.ComponentMetricKeys.MarginNone,
            GalvaRia.UI.ComponentMetricKeys.MarginSm,
            GalvaRia.UI.ComponentMetricKeys.MarginNone,
            GalvaRia.UI.ComponentMetricKeys.MarginSm);
        // The dictionary is cleared before the rows are built, so it holds only the controls of
        // this popup and not those of an earlier build.
        _commandPopupItems.Clear();
        foreach (var (cmd, label, desc) in CmdItems)
        {
            // The handlers below read these copies, so each row keeps its own command, label and
            // description.
            var capturedCmd = cmd;
            var capturedLabel = label;
            var capturedDesc = desc;
            var labelText = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = $"{label} ({desc})",
            };
            labelText.SetForegroundKey("Brush.TextPrimary");
            labelText.SetFontSizeKey(GalvaRia.UI.FontKeys.Smaller);
            // The check mark starts visible only for the command selected when the popup is built;
            // after a tap, UpdateCommandSelectionVisuals refreshes it.
            var checkIcon = new GalvaRiaIcon(
                GalvaRia.UI.IconKeys.CommonChecked,
                "Brush.IconPrimary",
                "Brush.IconPrimary")
            {
                Width = TitleEntryIconSize,
                Height = TitleEntryIconSize,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsVisible = capturedCmd == _orderCommand,
            };
            // Three columns: the label takes the remaining width, a fixed GapSm spacer follows,
            // and the icon column sizes to the icon.
            var row = new FxGrid();
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.GapSm))));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(checkIcon, 2);
            row.Children.Add(labelText);
            row.Children.Add(checkIcon);
            // 弹出菜单项样式
            var itemBorder = new FxBorder
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                MinWidth = 120,
                Child = row,
            };
            itemBorder.SetPaddingMetrics(
                GalvaRia.UI.ComponentMetricKeys.PaddingLg,
                GalvaRia.UI.ComponentMetricKeys.PaddingMd,
                GalvaRia.UI.ComponentMetricKeys.PaddingMd,
                GalvaRia.UI.ComponentMetricKeys.PaddingMd);
            itemBorder.SetBackgroundKey("Brush.Transparent");
            var capturedItemBorder = itemBorder;
            itemBorder.PointerEntered += (_, _) =>
            {
                // Rows for commands the current code does not support get no hover highlight, so
                // they stay transparent; PointerExited resets to transparent in every case.
                if (!IsOrderCommandSupported(_currentCode, capturedCmd))
                {
                    return;
                }
                capturedItemBorder.Background = GalvaRia.UI.Themes.Brushes["Brush.SurfaceHover"];
            };
            itemBorder.PointerExited += (_, _) => { capturedItemBorder.Background = GalvaRia.UI.Themes.Brushes["Brush.Transparent"]; };
            itemBorder.Tapped += (_, _) =>
            {
                // A tap on an unsupported command does nothing, and the popup stays open.
                if (!IsOrderCommandSupported(_currentCode, capturedCmd))
                {
                    return;
                }
                // _orderCommand is set first so that UpdateCommandSelectionVisuals sees the new
                // selection at the end; _cmdValText must already be built when a tap happens.
                _orderCommand = capturedCmd;
                _cmdValText!.Text = GetCommandDisplayText(capturedLabel, capturedDesc);
                SetCommandPopupOpen(false);
                TradeCbas.ReportOrderCommandChanged(capturedLabel);
                UpdateCommandSelectionVisuals();
            };
            // If CmdItems held the same command twice, this entry would replace the earlier one
            // while both rows stayed in the menu.
            _commandPopupItems[capturedCmd] = new CommandPopupItem(itemBorder, labelText, checkIcon, capturedLabel, capturedDesc);
            menuStack.Children.Add(capturedItemBorder);
        }
        // 弹出菜单容器
        var popup = new FxBorder
        {
            Child = menuStack,
            ClipToBounds = true,
        };
        // The content border is kept in a field so other members of the widget can reach it.
        _cmdPopupContent = popup;
        popup.SetBackgroundKey("Brush.SurfaceTertiary");
        popup.SetBorderBrushKey("Brush.Border04");
        popup.BorderThickness = new Avalonia.Thickness(1);
        popup.SetCornerRadiusMetric(GalvaRia.UI.ComponentMetricKeys.RadiusLg);
        // 弹出菜单宿主（非激活，选完指令不抢键盘焦点）
        var host = new NonActivatingPopupHost
        {
            PlacementTarget = placementTarget,
            Child = popup,
            MatchPlacementTargetWidth = true,
            VerticalOffset = Metric(GalvaRia.UI.ComponentMetricKeys.MarginSm),
        };
        // However the popup closes, the arrow icon and the command field go back to their closed
        // look.
        host.Closed += (_, _) =>
        {
            UpdateCommandArrowIcon(false);
            ApplyCommandFieldVisual(false);
        };
        return host;
    }
    #endregion

    // ============+=============================================
    //   买/卖 操作按钮区
    // ============+=============================================
    #region 买/卖 操作按钮区
    private Control BuildActionArea()
    {
        // The action buttons start hidden and the login button starts visible; both sit in the
        // same grid cell, so one covers the other when both are visible.
        _actionButtonsContainer = new FxBorder
        {
            IsVisible = false,
            ClipToBounds = true,
            Child = BuildActionButtons(),
        };
        _loginButtonContainer = new FxBorder
        {
            IsVisible = true,
            Child = BuildLoginButton(),
        };
        // Contract info starts hidden and is cut off with an ellipsis when it is too long for its
        // width.
        _contractInfoText = new FxTextBlock
        {
            IsVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _contractInfoText.SetForegroundKey("Brush.TextTertiary");
        _contractInfoText.SetFontSizeKey(GalvaRia.UI.FontKeys.Smallest);
        var container = new FxStackPanel { Orientation = Orientation.Vertical };
        container.Children.Add(new FxGrid
        {
            Children = { _actionButtonsContainer, _loginButtonContainer }
        });
        container.Children.Add(_contractInfoText);
        return container;
    }

    // ============+=============================================
    //   附加止损与条件单入口
    // ============+=============================================
    #region 附加止损编辑器与条件单入口
    // 按需创建附加止损编辑器（默认隐藏）。
    private AttachedStopOffsetPanel EnsureAttachedStopEditor()
    {
        // ??= creates the editor only once. The first delegate returns the margin for the stop
        // offset: the lot is Lots when it is above zero and 0 otherwise, and the result is clamped
        // to zero or more. The second delegate returns the lot size, or 1 when there is no valid
        // Lots.
        return _attachedStopEditor ??= new AttachedStopOffsetPanel(
            () =>
            {
                double lot = _currentContractInfo != null && _currentContractInfo.Lots > 0
                    ? _currentContractInfo.Lots
                    : 0;
                bool hasPrice = TryResolveMarginReferencePrice(_currentCode, out double price);
                double sl = ResolveStopOffsetMargin(
                    _currentMarginInfo.MarginLong,
                    _currentMarginInfo.MarginShort,
                    hasPrice, price, lot);
                return (decimal)Math.Max(0d, sl);
            },
            () => _currentContractInfo != null && _currentContractInfo.Lots > 0 ? _currentContractInfo.Lots : 1)
        {
            IsVisible = false,
        };
    }

    // 先刷新标题区入口按钮，再按 SupportsAttachedStop() 同步附加止损编辑器的可见性与价格精度；
    // 不支持时关闭附加止损开关。
    private void UpdateConditionEntryVisibility()
    {
        // 刷新标题区入口按钮
        RefreshTitleEntryButtons();
        // Support is checked before the null test, so the title buttons are refreshed even when
        // the editor has not been created yet.
        bool supported = SupportsAttachedStop();
        if (_attachedStopEditor == null)
        {
            return;
        }
        // When the current contract is unsupported, the switch is turned off, so the editor does
        // not come back already enabled.
        if (!supported && _attachedStopEnabled)
        {
            _attachedStopEnabled = false;
        }
        _attachedStopEditor.IsVisible = supported && _attachedStopEnabled;
        // The precision is refreshed on every call, from the current minimum tick and its number
        // of decimal places.
        _attachedStopEditor.UpdatePricePrecision((double)ResolveCurrentMinTick(), ResolveAttachedStopDecimalPlaces());
    }

    // 最小变动价的小数位数（最多 8 位）。
    private int ResolveAttachedStopDecimalPlaces()
    {
        decimal tick = ResolveCurrentMinTick();
        int dec = 0;
        // The tick is multiplied by 10 until it has no fractional part. For example, 0.25 becomes
        // 2.5 (1) and then 25 (2), so the result is 2; a whole tick returns 0, and finer ticks
        // stop at 8.
        for (; dec < 8 && tick != decimal.Truncate(tick); tick *= 10, dec++)
        {
        }
        return dec;
    }

    // 在宿主窗口上以非模态方式打开条件单窗口。
    private async Task OpenConditionOrderWindowAsync()
    {
        try
        {
            // Nothing opens without an account or a valid code.
            if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
            {
                return;
            }

            TradeCbas.ReportAction("交易下单", "条件单", "打开");
            // ConfigureAwait(true) makes the code after the await run in the original context
            // before the window is created. If the signing check fails, the method returns.
            if (!await EnsureConditionSignedAsync(Interface.Trade.ConditionSignScene.ConditionApp, "条件单").ConfigureAwait(true))
            {
                return;
            }

            // The window needs a Window as its owner; any other top level is logged and the method
            // returns.
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError(
                    "[ThreeKeyOrderWidget] 未取到宿主窗口，无法打开条件单弹窗");
                return;
            }
            var conditionWindow = new GalvaRia.CompositeControl.Trade.ConditionOrders.ConditionOrderEditWindow(
                    CurrentAccount, _currentCode);
            conditionWindow.ShowDetachedModeless(owner);
        }
        catch (Exception ex)
        {
            // Any exception during the checks or while opening the window is logged and shown to
            // the user as an error toast.
            GalvaRia.Logging.LogHelper.Trade.LogError(
                "[ThreeKeyOrderWidget] 打开条件单弹窗失败：" + ex);
            TradeOperationHelper.ShowErrorToast("条件单", "打开失败，请稍后重试");
        }
    }

    private Control BuildLoginButton()
    {
        // 登录按钮
        var loginButton = new FxBorder();
        loginButton.SetBackgroundKey("Brush.SurfaceBrand");
        loginButton.SetCornerRadiusMetric(ButtonLargeRadiusMetricKey);
        BindHeightMetric(loginButton, ButtonLargeHeightMetricKey);
        loginButton.Cursor = new Cursor(StandardCursorType.Hand);
        var loginText = new FxTextBlock
        {
            Text = "登录交易",
            IsBold = true,
            BoldFontWeightKey = GalvaRia.UI.FontWeightKeys.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        loginText.SetForegroundKey("Brush.TextOnColor");
        loginButton.Child = loginText;
        // A tap reports the action first and then calls Switcher.LoginSelectedAccountOrAdd.
        loginButton.Tapped += (_, _) =>
        {
            TradeCbas.ReportAction("交易下单", "交易登录", "打开");
            Switcher.LoginSelectedAccountOrAdd();
        };
        return loginButton;
    }

    private Control BuildActionButtons()
    {
        _actionBtnsGrid = new FxGrid();

        // Both lists are cleared so that a rebuild does not add a second set of controls.
        _actionLabelTextControls.Clear();
        _orderButtonVisualStates.Clear();

        var buyButton = MakeOrderButton("买多", "Brush.DataRise", "Brush.DataRise10");
        var buyCol = buyButton.Column;
        var buyBtn = buyButton.Button;
        var buyLabel = buyButton.LabelText;
        var buyPrice = buyButton.PriceText;
        var buySub = buyButton.SubText;

        var sellButton = MakeOrderButton("卖空", "Brush.DataFall", "Brush.DataFall10");
        var sellCol = sellButton.Column;
        var sellBtn = sellButton.Button;
        var sellLabel = sellButton.LabelText;
        var sellPrice = sellButton.PriceText;
        var sellSub = sellButton.SubText;

        var closeButton = MakeOrderButton("平仓", "Brush.Cobalt1", "Brush.Cobalt10");
        var closeCol = closeButton.Column;
        var closeBtn = closeButton.Button;
        var closeLabel = closeButton.LabelText;
        var closePrice = closeButton.PriceText;
        var closeSub = closeButton.SubText;

        var closeShortButton = MakeOrderButton("平空", "Brush.Cobalt1", "Brush.Cobalt10");
        var closeShortCol = closeShortButton.Column;
        var closeShortBtn = closeShortButton.Button;
        var closeShortLabel = closeShortButton.LabelText;
        var closeShortPrice = closeShortButton.PriceText;
        var closeShortSubLabel = closeShortButton.SubText;

        // The order here is buy, sell, close, close short, and code that uses this list relies on
        // it.
        _orderButtonVisualStates.AddRange(
        [
            buyButton,
            sellButton,
            closeButton,
            closeShortButton,
        ]);

        // The buy price text is kept as _askPriceText, sell as _bidPriceText and close as
        // _lastPriceText.
        _askPriceText = buyPrice;
        _bidPriceText = sellPrice;
        _lastPriceText = closePrice;
        _closeShortPriceText = closeShortPrice;
        _buyActionLabelText = buyLabel;
        _sellActionLabelText = sellLabel;
        _closeActionLabelText = closeLabel;
        _closeShortActionLabelText = closeShortLabel;
        _buySubText = buySub;
        _sellSubText = sellSub;
        _closeSubText = closeSub;
        _closeShortSubText = closeShortSubLabel;

        _buyCol = buyCol;
        _sellCol = sellCol;
        _closeCol = closeCol;
        _closeShortCol = closeShortCol;
        _actionLabelTextControls.AddRange(
        [
            buyLabel,
            sellLabel,
            closeLabel,
            closeShortLabel,
        ]);

        // Close buttons use Offset.Close. The close button reads _closeButtonSide when tapped, so
        // changes made after the build still apply. Close short always buys.
        buyBtn.Tapped += async (_, _) => await RunOrderActionAsync(OrderSide.Buy, Offset.Open);
        sellBtn.Tapped += async (_, _) => await RunOrderActionAsync(OrderSide.Sell, Offset.Open);
        closeBtn.Tapped += async (_, _) => await RunOrderActionAsync(_closeButtonSide, Offset.Close);
        closeShortBtn.Tapped += async (_, _) => await RunOrderActionAsync(OrderSide.Buy, Offset.Close);

        // 买/卖/平多/平空 按钮下方副文字：鼠标悬浮手型光标、点击回填下单张数。
        _buySubText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        // Each sub text is passed with its own prefix so that FillQtyFromSubText can read the
        // quantity from it.
        _buySubText.Tapped += (_, _) => FillQtyFromSubText(_buySubText.Text, "买多可开");

        _sellSubText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        _sellSubText.Tapped += (_, _) => FillQtyFromSubText(_sellSubText.Text, "卖空可开");

        _closeSubText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        _closeSubText.Tapped += (_, _) => FillQtyFromSubText(_closeSubText.Text, "平多可平");

        _closeShortSubText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        _closeShortSubText.Tapped += (_, _) => FillQtyFromSubText(_closeShortSubText.Text, "平空可平");

        // 默认先隐藏平空列。
        closeShortCol.IsVisible = false;

        // All four columns are added, including the hidden close-short column.
        _actionBtnsGrid.Children.Add(buyCol);
        _actionBtnsGrid.Children.Add(sellCol);
        _actionBtnsGrid.Children.Add(closeCol);
        _actionBtnsGrid.Children.Add(closeShortCol);

        // 初始刷新一次按钮标签
        UpdateOrderButtonLabels();

        // The returned grid is also kept in _actionBtnsGrid.
        return _actionBtnsGrid;
    }
    #endregion

    #endregion
}
