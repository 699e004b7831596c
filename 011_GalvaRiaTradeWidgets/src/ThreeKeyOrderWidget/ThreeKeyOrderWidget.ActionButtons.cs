/*
 * Builds and maintains the widget's order-entry action area. It has a login button for the
 * signed-out state, a row of order columns (buy open, sell open, close, and a close-short column
 * that is usually hidden), and an opener for the condition-order editor. BuildActionButtons
 * creates each column through MakeOrderButton and stores the column's text blocks in instance
 * fields. UpdateOrderButtonLabels later rewrites those fields to match the long and short
 * positions held in the current contract. SetOrderButtonLabels also sets the side used by the
 * close button, shows or hides the fourth column and re-runs ApplyLayout, which picks Wide, Normal
 * or Narrow from the panel width and an estimated button width. BuildActionButtons must run before
 * the label and layout methods, because they read the fields it fills.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using ModelOrderSide = GalvaRia.Model.OrderSide;
using ModelOffset = GalvaRia.Model.Offset;
using ModelPosSide = GalvaRia.Model.PosSide;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三按键高频下单区：上方价格盘，下方按键 买多 / 卖空 / 平仓（同时持有多空仓位时增加 平空）
/// </summary>
public partial class ThreeKeyOrderWidget
{
    /// <summary>
    /// Opens the condition-order editor for the current account and contract. It returns silently
    /// when there is no account or the code is missing or bad, and stops when the signing check
    /// returns false. ConfigureAwait(true) resumes on the UI thread, which the method needs because
    /// it then looks up the top level and creates a window.
    /// </summary>
    private async Task OpenConditionOrderWindowAsync()
    {
        try
        {
            if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
            {
                return;
            }

            // CBAS：用户在行情区打开条件单弹窗
            TradeCbas.ReportAction("交易下单", "条件单", "打开");

            // 1. 先触发签约
            if (!await EnsureConditionSignedAsync(ConditionSignScene.ConditionOrder, "条件单").ConfigureAwait(true))
            {
                return;
            }

            // 2. 取宿主窗口，弹出条件单弹窗（不传已有条件单，走新建路径，传当前合约 Code）
            var parent = TopLevel.GetTopLevel(this) as Window;
            // GetTopLevel returns null for a detached control, and a top level that is not a
            // Window also becomes null through the as cast; in both cases only a log entry is
            // written.
            if (parent == null)
            {
                LogHelper.Trade.LogError("[ThreeKeyOrderWidget] 未取到宿主窗口，无法打开条件单弹窗");
                return;
            }

            new GalvaRia.CompositeControl.Trade.ConditionOrders.ConditionOrderEditWindow(
                CurrentAccount,
                _currentCode!,
                null,
                false).ShowDetachedModeless(parent);
        }
        catch (Exception ex)
        {
            // Failures from signing, window construction or ShowDetachedModeless all end here: the
            // full exception goes to the trade log and the user sees only a generic retry toast,
            // so nothing propagates to the caller.
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 打开条件单弹窗失败：{ex}");
            TradeOperationHelper.ShowErrorToast("条件单", "打开失败，请稍后重试");
        }
    }

    // ────────────────────────── 登录按钮（未登录态） ──────────────────────────

    private Control BuildLoginButton()
    {
        // The login button is a styled border, not a Button control, so Tapped drives the action
        // and the hand cursor signals that it can be clicked. It uses the same large-button height
        // and radius metrics as the order buttons, so the signed-out state takes the same space.
        var loginText = new FxTextBlock
        {
            Text = "登录交易",
            IsBold = true,
            BoldFontWeightKey = FontWeightKeys.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        loginText.SetForegroundKey("Brush.TextOnColor");
        var btn = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = loginText,
        };
        btn.SetBackgroundKey("Brush.SurfaceBrand");
        btn.SetCornerRadiusMetric(ButtonLargeRadiusMetricKey);
        BindHeightMetric(btn, ButtonLargeHeightMetricKey);
        // Each tap reports a CBAS action and then asks Switcher to log in the selected account or
        // add one; nothing here prevents repeated taps from repeating both calls.
        btn.Tapped += (_, _) =>
        {
            TradeCbas.ReportAction("交易下单", "交易登录", "打开");
            Switcher.LoginSelectedAccountOrAdd();
        };
        return btn;
    }

    // ────────────────────────── 4 按钮区 ──────────────────────────

    private Control BuildActionButtons()
    {
        // Both lists are reset so a rebuild does not keep controls from an earlier build. The
        // lists are index-aligned in the order buy, sell, close, close-short, and
        // EstimateWidestOrderButtonColumnWidth relies on that order when it pairs each label with
        // the ask, bid, last and close-short price fields.
        _actionBtnsGrid = new FxGrid();
        _actionLabelTextControls.Clear();
        _orderButtonVisualStates.Clear();

        // The *PriceText locals taken from LabelText hold the action word, not a quote. The quote
        // fields come from PriceText: buy's becomes the ask display, sell's the bid, close's the
        // last price.
        var buy = MakeOrderButton("买多", "Brush.DataRise", "Brush.DataRise10");
        var buyCol = buy.Column;
        var buyBtn = buy.Button;
        var buyPriceText = buy.LabelText;
        var askPriceText = buy.PriceText;
        var buySubText = buy.SubText;

        var sell = MakeOrderButton("卖空", "Brush.DataFall", "Brush.DataFall10");
        var sellCol = sell.Column;
        var sellBtn = sell.Button;
        var sellPriceText = sell.LabelText;
        var bidPriceText = sell.PriceText;
        var sellSubText = sell.SubText;

        var close = MakeOrderButton("平仓", "Brush.Cobalt1", "Brush.Cobalt10");
        var closeCol = close.Column;
        var closeBtn = close.Button;
        var closePriceText = close.LabelText;
        var lastPriceText = close.PriceText;
        var closeSubText = close.SubText;

        var closeShort = MakeOrderButton("平空", "Brush.Cobalt1", "Brush.Cobalt10");
        var closeShortCol = closeShort.Column;
        var closeShortBtn = closeShort.Button;
        var closeShortPriceText = closeShort.LabelText;
        var closeShortPriceValueText = closeShort.PriceText;
        var closeShortSubText = closeShort.SubText;
        _orderButtonVisualStates.AddRange([buy, sell, close, closeShort]);

        // These fields are the targets of all later label, price and visibility updates, and each
        // rebuild overwrites them with the new controls.
        _askPriceText = askPriceText;
        _bidPriceText = bidPriceText;
        _lastPriceText = lastPriceText;
        _closeShortPriceText = closeShortPriceValueText;
        _buyActionLabelText = buyPriceText;
        _sellActionLabelText = sellPriceText;
        _closeActionLabelText = closePriceText;
        _closeShortActionLabelText = closeShortPriceText;
        _buySubText = buySubText;
        _sellSubText = sellSubText;
        _closeSubText = closeSubText;
        _closeShortSubText = closeShortSubText;
        _buyCol = buyCol;
        _sellCol = sellCol;
        _closeCol = closeCol;
        _closeShortCol = closeShortCol;
        _actionLabelTextControls.AddRange([buyPriceText, sellPriceText, closePriceText, closeShortPriceText]);

        // Buy and sell always open positions, with fixed sides.
        buyBtn.Tapped += async (_, _) =>
            await RunOrderActionAsync(ModelOrderSide.Buy, ModelOffset.Open);

        sellBtn.Tapped += async (_, _) =>
            await RunOrderActionAsync(ModelOrderSide.Sell, ModelOffset.Open);

        // _closeButtonSide is read at tap time, not at build time, so a later relabel changes the
        // close direction without rewiring the handler.
        closeBtn.Tapped += async (_, _) =>
            await RunOrderActionAsync(_closeButtonSide, ModelOffset.Close);

        // Close-short always sends a Buy order with Offset.Close, which closes a short position.
        closeShortBtn.Tapped += async (_, _) =>
            await RunOrderActionAsync(ModelOrderSide.Buy, ModelOffset.Close);

        // 可开/可平副文本：点击把副文本里的 "N手" 回填到数量框
        _buySubText.Cursor = new Cursor(StandardCursorType.Hand);
        // Each handler reads the sub-text at tap time, so it gets the latest figure written by
        // updates rather than the initial "≦--手" placeholder; the second argument tags which
        // button the tap came from.
        _buySubText.Tapped += (_, _) => FillQtyFromSubText(_buySubText.Text, "买多可开");
        _sellSubText.Cursor = new Cursor(StandardCursorType.Hand);
        _sellSubText.Tapped += (_, _) => FillQtyFromSubText(_sellSubText.Text, "卖空可开");
        _closeSubText.Cursor = new Cursor(StandardCursorType.Hand);
        _closeSubText.Tapped += (_, _) => FillQtyFromSubText(_closeSubText.Text, "平多可平");
        _closeShortSubText.Cursor = new Cursor(StandardCursorType.Hand);
        _closeShortSubText.Tapped += (_, _) => FillQtyFromSubText(_closeShortSubText.Text, "平空可平");

        // 平空按钮默认隐藏，仅在同时持有多空仓位时显示。
        closeShortCol.IsVisible = false;

        _actionBtnsGrid.Children.Add(buyCol);
        _actionBtnsGrid.Children.Add(sellCol);
        _actionBtnsGrid.Children.Add(closeCol);
        _actionBtnsGrid.Children.Add(closeShortCol);

        // Runs right after the columns exist so labels and close side match existing positions at
        // once; it may show the close-short column that was hidden just above.
        UpdateOrderButtonLabels();

        return _actionBtnsGrid;
    }

    /// <summary>
    /// 创建一个订单按钮列：上部按钮（标签 | 分隔线 | 价格）+ 下部可开/可平副文本卡片。
    /// </summary>
    private static OrderButtonVisualState MakeOrderButton(string label, string bgBrushKey, string subBgBrushKey)
    {
        // Despite its name, priceHost has no child. It is the thin divider between label and
        // price, with height ActionButtonDividerHeight, width bound to BorderSm and a Brush.White3
        // fill.
        var priceHost = new FxBorder { Height = ActionButtonDividerHeight, VerticalAlignment = VerticalAlignment.Center };

        var labelText = new FxTextBlock
        {
            Text = label,
            IsBold = true,
            BoldFontWeightKey = FontWeightKeys.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        labelText.SetForegroundKey("Brush.White1");
        labelText.SetFontSizeKey(FontKeys.Normal);
        var labelHost = new FxBorder { Child = labelText, VerticalAlignment = VerticalAlignment.Center };
        var priceText = new FxTextBlock
        {
            Text = "--",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        priceText.SetForegroundKey("Brush.White1");
        priceText.SetFontSizeKey(FontKeys.Normal);
        var priceHost2 = new FxBorder { Child = priceText, VerticalAlignment = VerticalAlignment.Center };

        var contentGrid = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Five columns hold label, an 8-unit gap, the divider, another 8-unit gap and the price.
        // The auto columns size to their content, so the button widens with longer text.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(labelHost, 0);
        Grid.SetColumn(priceHost, 2);
        Grid.SetColumn(priceHost2, 4);
        contentGrid.Children.Add(labelHost);
        contentGrid.Children.Add(priceHost);
        contentGrid.Children.Add(priceHost2);
        BindWidthMetric(priceHost, ComponentMetricKeys.BorderSm);
        priceHost.SetBackgroundKey("Brush.White3");
        var btn = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            MinWidth = 64,
            Child = contentGrid,
        };
        BindHeightMetric(btn, ButtonLargeHeightMetricKey);
        btn.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        btn.SetCornerRadiusMetric(ButtonLargeRadiusMetricKey);
        btn.SetBackgroundKey(bgBrushKey);
        // On hover the base brush is composed with Brush.White8 to lighten it, and on exit the
        // base brush is assigned back. Both handlers look up Themes.Brushes when the event fires,
        // so they use whatever brushes are current then.
        btn.PointerEntered += (_, _) => btn.Background = ThemeBrushComposer.Compose(
            Themes.Brushes[bgBrushKey],
            Themes.Brushes["Brush.White8"]);
        btn.PointerExited += (_, _) => btn.Background = Themes.Brushes[bgBrushKey];

        // priceLabel is the clickable quantity sub-text shown under the button in its own tinted
        // card; it is returned as SubText, and its border as SubCard.
        var priceLabel = new FxTextBlock
        {
            Text = "≦--手",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        priceLabel.Bind(TextBlock.FontFamilyProperty, priceLabel.GetResourceObservable(FontKeys.Family));
        priceLabel.SetForegroundKey("Brush.TextPrimary");
        priceLabel.SetFontSizeKey(FontKeys.Smallest);

        var subText = new FxBorder
        {
            Child = priceLabel,
            ClipToBounds = true,
            MinWidth = 64
        };
        BindHeightMetric(subText, ButtonSmallHeightMetricKey);
        subText.SetCornerRadiusMetric(ButtonLargeRadiusMetricKey);
        subText.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        subText.SetBackgroundKey(subBgBrushKey);
        // Hover bolds the sub-text as a click cue. Exit clears only IsBold, so BoldFontWeightKey
        // stays Bold for the next hover.
        priceLabel.PointerEntered += (_, _) =>
        {
            priceLabel.IsBold = true;
            priceLabel.BoldFontWeightKey = FontWeightKeys.Bold;
        };
        priceLabel.PointerExited += (_, _) => priceLabel.IsBold = false;


        // Column, button and card each have MinWidth 64, the same 64 that the width estimates
        // below use as their floor.
        var column = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            MinWidth = 64,
            ClipToBounds = true,
            Children = { btn, subText }
        };
        column.SetSpacingMetric(ComponentMetricKeys.GapXs);

        return new OrderButtonVisualState
        {
            Column = column,
            Button = btn,
            ContentGrid = contentGrid,
            LabelHost = labelHost,
            LabelText = labelText,
            PriceHost = priceHost2,
            PriceText = priceText,
            Divider = priceHost,
            SubText = priceLabel,
            SubCard = subText
        };
    }

    private void UpdateOrderButtonLabels()
    {
        // Returns without change until BuildActionButtons has assigned the label fields.
        if (_buyActionLabelText == null || _sellActionLabelText == null || _closeActionLabelText == null || _closeShortActionLabelText == null)
        {
            return;
        }

        var hasCurrentContractPosition = GetCurrentContractPositionSides();

        // Four cases. With no position the labels stay neutral and close sells. With both sides
        // the labels read add-long, add-short, close-long, and close-short is shown. With only a
        // long position, sell becomes a lock and close sells. The final call covers a short-only
        // position.
        if (!hasCurrentContractPosition.HasLong && !hasCurrentContractPosition.HasShort)
        {
            SetOrderButtonLabels("买多", "卖空", "平仓", ModelOrderSide.Sell, "平空", showCloseShortButton: false);
            return;
        }

        if (hasCurrentContractPosition.HasLong && hasCurrentContractPosition.HasShort)
        {
            SetOrderButtonLabels("加多", "加空", "平多", ModelOrderSide.Sell, "平空", showCloseShortButton: true);
            return;
        }

        if (hasCurrentContractPosition.HasLong)
        {
            SetOrderButtonLabels("加多", "锁仓", "平多", ModelOrderSide.Sell);
            return;
        }

        // Reached only with a short-only position: buy becomes a lock, and close must buy back, so
        // the close side becomes Buy and close-short stays hidden through the default argument.
        SetOrderButtonLabels("锁仓", "加空", "平空", ModelOrderSide.Buy);
    }

    /// <summary>
    /// 写按钮文字并同步平仓方向（_closeButtonSide）；方向变化时刷新按钮价格。
    /// </summary>
    private void SetOrderButtonLabels(
        string buyLabel,
        string sellLabel,
        string closeLabel,
        ModelOrderSide closeSide,
        string closeShortLabel = "平空",
        bool showCloseShortButton = false)
    {
        // The buttons must already be built; UpdateOrderButtonLabels checks the four label fields
        // before it calls this method.
        _buyActionLabelText.Text = buyLabel;
        _sellActionLabelText.Text = sellLabel;
        _closeActionLabelText.Text = closeLabel;
        _closeShortActionLabelText.Text = closeShortLabel;

        // The old side is compared before it is replaced so prices refresh only on a real flip,
        // for example Sell to Buy when a long-only position turns short-only.
        var closeSideChanged = _closeButtonSide != closeSide;
        _closeButtonSide = closeSide;
        // Showing this column changes GetVisibleActionButtonColumnCount from 3 to 4, and that
        // count feeds the layout pass below.
        _closeShortCol.IsVisible = showCloseShortButton;

        // Keep the per-button "可平X手" labels consistent with the actual close action side.
        UpdateCloseSubText();

        // Re-refresh the per-button price value when close direction flips (long↔short)
        // so the displayed bid/ask follows the close action side immediately.
        if (closeSideChanged)
        {
            RefreshButtonPrices(null);
        }

        // Re-apply layout so副文本可见性按新按钮集合刷新（3按钮/4按钮）。
        if (_contractInfoText != null)
        {
            // Reuses the last stored size. ApplyLayout reconfigures the grids only when the mode
            // or column count differs from what was applied, but it always recomputes sub-text
            // visibility.
            ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
        }
    }

    private (bool HasLong, bool HasShort) GetCurrentContractPositionSides()
    {
        if (CurrentAccount == null || _currentCode == null || _currentCode.IsBad)
        {
            return (false, false);
        }

        // All positions of the account are scanned; only those matching the current contract with
        // a quantity above zero count.
        var positions = this.Trade.PositionDataCenter.Get(CurrentAccount);
        if (positions == null)
        {
            return (false, false);
        }

        var hasLong = false;
        var hasShort = false;
        foreach (var position in positions)
        {
            if (!IsCurrentContractPosition(position) || position.Position <= 0)
            {
                continue;
            }

            // The flags are OR-ed so a later record cannot clear an earlier side; the loop stops
            // once both are seen, because the result can no longer change.
            hasLong |= position.PosSide == ModelPosSide.Long;
            hasShort |= position.PosSide == ModelPosSide.Short;

            if (hasLong && hasShort)
            {
                break;
            }
        }

        return (hasLong, hasShort);
    }

    private bool IsCurrentContractPosition(PositionInfo? position)
    {
        // The symbol is compared with InstrumentId case-insensitively and the exchange must match
        // exactly, so the same symbol on another exchange does not count.
        return position != null
            && _currentCode != null
            && !_currentCode.IsBad
            && string.Equals(position.Symbol, _currentCode.InstrumentId, StringComparison.OrdinalIgnoreCase)
            && position.Exchange == _currentCode.Exchange;
    }

    private void ApplyLayout(double panelWidth, double panelHeight)
    {
        // The size is stored first so SetOrderButtonLabels can later re-run layout with the same
        // dimensions.
        _lastLayoutWidth = panelWidth;
        _lastLayoutHeight = panelHeight;

        var layoutMode = ResolveOrderEntryLayoutMode(panelWidth);
        var actionButtonColumnCount = GetVisibleActionButtonColumnCount();

        // The grids are reconfigured only when mode or column count changes, for example Normal
        // with 3 columns to Normal with 4 after close-short appears.
        if (_appliedLayoutMode != layoutMode || _appliedActionButtonColumnCount != actionButtonColumnCount)
        {
            ConfigureBidAskLayout();
            ConfigureTradeFieldsLayout(layoutMode);
            ConfigureActionButtonsLayout(layoutMode, actionButtonColumnCount);
            _appliedLayoutMode = layoutMode;
            _appliedActionButtonColumnCount = actionButtonColumnCount;
        }

        // Base visibility: NOT arbitrage entry + button area visible.
        var baseVisible = (_actionButtonsContainer?.IsVisible ?? false) && !IsArbitrageEntry;
        // 极窄布局时隐藏副文本，给价格按钮腾宽度。
        if (layoutMode == OrderEntryLayoutMode.Narrow)
        {
            baseVisible = false;
        }

        _isSubTextBaseVisible = baseVisible;
        SetSubTextVisible(_buySubText, baseVisible);
        SetSubTextVisible(_sellSubText, baseVisible);
        // The two close sub-texts also hide when their text is empty, so no empty card is shown
        // under a close button.
        SetSubTextVisible(_closeSubText, baseVisible && !string.IsNullOrEmpty(_closeSubText.Text));
        SetSubTextVisible(_closeShortSubText, baseVisible && !string.IsNullOrEmpty(_closeShortSubText.Text));
        _contractInfoText.IsVisible = !string.IsNullOrEmpty(_contractInfoText.Text);
    }

    private OrderEntryLayoutMode ResolveOrderEntryLayoutMode(double panelWidth)
    {
        // Wide depends on width alone. Otherwise Normal needs the content width, which is the
        // panel width minus two MarginMd margins and never below 0, to fit all visible columns at
        // the widest estimate plus gaps. Example: 3 columns of 100 with GapXs 4 need 308, so 300
        // of content gives Narrow.
        if (panelWidth >= WideLayoutMinWidth)
        {
            return OrderEntryLayoutMode.Wide;
        }

        var contentWidth = Math.Max(0d, panelWidth - Metric(ComponentMetricKeys.MarginMd) * 2d);
        var gapWidth = Metric(ComponentMetricKeys.GapXs);
        var columnCount = Math.Max(1, GetVisibleActionButtonColumnCount());
        var fullContentWidth = ResolveActionButtonsFullContentWidth(columnCount, gapWidth);

        if (contentWidth >= fullContentWidth)
        {
            return OrderEntryLayoutMode.Normal;
        }

        return OrderEntryLayoutMode.Narrow;
    }

    /// <summary>
    /// 下单区可见按钮列数：常规 3 个（买多/卖空/平仓），显示「平空」时为 4 个。
    /// </summary>
    private int GetVisibleActionButtonColumnCount()
    {
        // A hidden or not-yet-built close-short column counts as 3 columns.
        if (!(_closeShortCol?.IsVisible ?? false))
        {
            return 3;
        }

        return 4;
    }

    /// <summary>
    /// 按最宽的按钮列估算下单区按钮完整显示所需的宽度。
    /// </summary>
    private double ResolveActionButtonsFullContentWidth(int columnCount, double gapXs)
    {
        // 64 matches the button MinWidth and is the floor even before any label exists.
        var contentWidth = 64d;
        if (_actionLabelTextControls.Count > 0)
        {
            contentWidth = Math.Max(contentWidth, EstimateWidestOrderButtonColumnWidth());
        }

        // Example: widest column 90, 4 columns, gap 4: 90*4 + 4*3 = 372.
        return contentWidth * columnCount + gapXs * Math.Max(0, columnCount - 1);
    }

    private double EstimateWidestOrderButtonColumnWidth()
    {
        // Each button's width is the sum of two GapLg paddings, label, TitleEntryIconSize,
        // divider, price and 6 units of slack, and the widest button wins. Empty or whitespace
        // prices are measured as "--", the same as the placeholder.
        var buttonPadding = Metric(ComponentMetricKeys.GapLg) * 2d;
        var dividerWidth = Metric(ComponentMetricKeys.BorderSm);
        var columnWidth = 64d;
        for (var i = 0; i < _actionLabelTextControls.Count; i++)
        {
            var labelText = _actionLabelTextControls[i];
            var priceText = i switch
            {
                0 => _askPriceText,
                1 => _bidPriceText,
                2 => _lastPriceText,
                3 => _closeShortPriceText,
                _ => null
            };
            var labelPriceText = priceText;
            var label = labelText?.Text ?? string.Empty;
            var price = string.IsNullOrWhiteSpace(labelPriceText?.Text) ? "--" : labelPriceText.Text;
            var labelFontSizeKey = FontKeys.Smaller;
            var priceFontSizeKey = FontKeys.Smaller;
            var labelWidth = EstimateInlineTextWidth(label, labelFontSizeKey);
            var priceWidth = EstimateInlineTextWidth(price, priceFontSizeKey);
            columnWidth = Math.Max(columnWidth, buttonPadding + labelWidth + TitleEntryIconSize + dividerWidth + priceWidth + 6d);
        }

        return columnWidth;
    }

    private static double EstimateInlineTextWidth(string text, string fontSizeKey)
    {
        // Estimates width without a layout pass. Each character at or above U+2E80 counts the full
        // value Themes.Fonts gives for the key, other characters 0.62 of it, and the total is
        // rounded up. Example: value 12 gives "买多" 24, and "1234.5" gives 44.64, rounded up to 45.
        var avgWidth = Themes.Fonts[fontSizeKey];
        var width = 0d;
        var safeText = text ?? string.Empty;
        for (var index = 0; index < safeText.Length; index++)
        {
            var ch = safeText[index];
            width += IsWideGlyph(ch) ? avgWidth : avgWidth * 0.62;
        }

        return Math.Ceiling(width);
    }

    private static bool IsWideGlyph(char ch)
    {
        // Any UTF-16 unit from U+2E80 up counts as wide, which covers CJK ideographs and
        // full-width forms and also each half of a surrogate pair.
        return ch >= 0x2E80;
    }
}
