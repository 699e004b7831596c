/*
 * Builds the order widget's bid/ask level-one cards, the grid of trade fields and the
 * order-command row, and keeps that row's dropdown consistent with the selected contract. The
 * command row is a clickable card that toggles a popup, and each time the popup opens, the choices
 * the current contract's exchange does not support are hidden. The selected `_orderCommand`,
 * `_currentCode`, the popup item map and the card and text fields are shared across these methods.
 * `BuildInstructionRow` must run before the visual helpers have anything to act on; until then
 * each helper returns early through its null guard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;
using GalvaRia.Business;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget
{
    public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        // ── ⑦ 买一/卖一盘口卡片 ─────────────────────────────
        private static Border MakeBidAsk1Card(
            string badgeBgKey,
            string cardBgKey, string label, string priceKey, out TextBlock priceText,
            out TextBlock volumeText)
        {
            // The static card builder returns a rounded card and hands back its price and volume
            // text blocks through the out parameters, so the caller can later replace the "--"
            // placeholders with live quote values. The small badge holds the side label in white
            // on the background named by `badgeBgKey`.
            var badge = new FxBorder
            {
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FxTextBlock
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center
                }.Chain(t => t.SetForegroundKey("Brush.White1")),
                    }
            .Chain(b => b.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs))
            .Chain(b => b.SetPaddingMetrics(
            ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXxs))
            .Chain(b => b.SetBackgroundKey(badgeBgKey));

            // Badge and price sit side by side in the left group; the price colour comes from
            // `priceKey`, so each side can use its own colour.
            var symInner = new FxStackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }
                .Chain(s => s.SetSpacingMetric(ComponentMetricKeys.GapXs));
            symInner.Children.Add(badge);
            symInner.Children.Add(new FxTextBlock { Text = "--", VerticalAlignment = VerticalAlignment.Center }.Chain(t => t.SetForegroundKey(priceKey)).Also(out priceText));

            // Volume is right-aligned inside the Star column, which pushes it to the card's far
            // edge.
            var lotText = new FxTextBlock
            {
                Text = "--",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            }.Chain(t => t.SetForegroundKey("Brush.TextPrimary")).Also(out volumeText);

            // Auto then Star columns: the badge and price take only their natural width, and the
            // volume gets all the remaining space.
            var inner = new FxGrid()
                .Chain(g =>
                {
                    g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                    g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                });
            Grid.SetColumn(symInner, 0);
            Grid.SetColumn(lotText, 1);
            inner.Children.Add(symInner);
            inner.Children.Add(lotText);

            // The outer border adds equal small padding on all four sides and uses the background
            // key given by `cardBgKey`.
            var bg = new FxBorder { Child = inner }
            .Chain(b => b.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm))
            .Chain(b => b.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm))
            .Chain(b => b.SetBackgroundKey(cardBgKey));

            return bg;
        }

        // ── 构建交易参数控件组 ──────
        private Control BuildTradeFieldsGrid()
        {
            // Every call replaces `_tradeFieldsGrid` with a new grid, and the four field controls
            // are re-parented into it.
            _tradeFieldsGrid = new FxGrid();

            // 指令行：左侧查看帮助的悬浮帮助图标 + 右侧指令下拉
            _instructionField = BuildInstructionRow();

            // Children are added in a fixed order (contract, price, instruction, quantity); the
            // bracketed numbers record each field's child index.
            _tradeFieldsGrid.Children.Add(_contractField);   // [0] 合约搜索
            _tradeFieldsGrid.Children.Add(_priceField);      // [1] 价格输入
            _tradeFieldsGrid.Children.Add(_instructionField);    // [2]
            _tradeFieldsGrid.Children.Add(_qtyField);            // [3] 数量输入

            return _tradeFieldsGrid;
        }

        /// <summary>
        /// Builds the clickable "指令" card, which shows the current command and opens the command
        /// popup. It stores the card, value text, arrow icon and popup in fields that the later
        /// helpers read.
        /// </summary>
        private Control BuildInstructionRow()
        {
            // The border brush is set again on every theme token change, so it follows theme
            // switches instead of keeping a one-time value.
            var card = new FxBorder
            {
                Cursor = new Cursor(StandardCursorType.Hand)
            }
                .Chain(b => b.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm))
                .Chain(b => b.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm))
                .Chain(b => b.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd,
                    ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd))
                .Chain(b => BindFieldHeight(b))
                .Chain(b => b.SetBackgroundKey("Brush.SurfaceQuinary"))
                .Chain(b => FxComponentThemeBinder.PreserveComponentProperty(b, Border.BorderBrushProperty))
                .Chain(b => b.BindThemeTokens(() => b.BorderBrush = Themes.Brushes["BorderBrush"]));
            _cmdCard = card;

            // Column 0 is fixed at 64 for the label and help icon, column 1 is a themed gap, and
            // column 2 takes the rest for the value. The gap width is recomputed whenever the
            // `MarginLg` token changes.
            var row = new FxGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(64)),
                    new ColumnDefinition(new GridLength(Metric(ComponentMetricKeys.MarginLg))),
                    new ColumnDefinition(GridLength.Star)
                }
            }.Chain(g => g.BindThemeTokens(() =>
                g.ColumnDefinitions[1].Width = new GridLength(Metric(ComponentMetricKeys.MarginLg)), ComponentMetricKeys.MarginLg));

            var leftGroup = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            }.Chain(s => s.SetSpacingMetric(ComponentMetricKeys.GapXs));
            var instructionLabel = new FxTextBlock
            {
                Text = "指令",
                FontWeight = FontWeight.Regular,
                VerticalAlignment = VerticalAlignment.Center
            }
                .Chain(t => t.SetForegroundKey("Brush.TextSecondary"))
                .Chain(t => t.SetFontSizeKey(FontKeys.Smaller));
            // The help button cannot take focus, so clicking it does not pull keyboard focus away
            // from the input fields; its tooltip explains each command.
            var helpButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Text,
                IconKey = IconKeys.CommonHelp,
                IconSize = 14,
                Width = 18,
                Height = 18,
                MinWidth = 18,
                MinHeight = 18,
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = false
            };
            ToolTip.SetTip(
                helpButton,
                "GFD：限价指令当日有效\nFAK：立即成交剩余撤销\nFOK：全部成交否则全撤\nGIS：限价指令小结有效");
            leftGroup.Children.Add(instructionLabel);
            leftGroup.Children.Add(helpButton);

            // Inside the value area, the text column stretches and the arrow column stays at its
            // natural width, so long command text never pushes the arrow out of view.
            var cmdInput = new FxGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(Metric(ComponentMetricKeys.GapSm))),
                    new ColumnDefinition(GridLength.Auto)
                }
            }.Chain(g => g.BindThemeTokens(() =>
                g.ColumnDefinitions[1].Width = new GridLength(Metric(ComponentMetricKeys.GapSm)), ComponentMetricKeys.GapSm));
            _cmdValText = new FxTextBlock { Text = "GFD(限价指令当日有效)", FontWeight = FontWeight.Regular, VerticalAlignment = VerticalAlignment.Center }
                .Chain(t => t.SetForegroundKey("Brush.TextPrimary"))
                .Chain(t => t.SetFontSizeKey(FontKeys.Smaller));

            // The arrow ignores hit tests, so clicks on it fall through to the card's `Tapped`
            // handler.
            _cmdArrowIcon = new GalvaRiaIcon(
                IconKeys.CommonArrowDown,
                "Brush.IconSecondary", "Brush.IconActive")
            { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 20, Height = 20, IsHitTestVisible = false };
            // The -4 right margin pulls the padded arrow slightly into the card's right padding.
            var cmdArrowWrap = new FxBorder
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, -4, 0),
                Child = _cmdArrowIcon
            }
                .Chain(b => b.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm,
                    ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm));
            // `leftGroup` goes into the row's fixed column and `cmdInput` into its Star column;
            // the value text and arrow are then placed within `cmdInput`'s own columns.
            leftGroup.SetValue(Grid.ColumnProperty, 0);
            cmdInput.SetValue(Grid.ColumnProperty, 2);
            _cmdValText.SetValue(Grid.ColumnProperty, 0);
            cmdArrowWrap.SetValue(Grid.ColumnProperty, 2);

            cmdInput.Children.Add(_cmdValText);
            cmdInput.Children.Add(cmdArrowWrap);

            row.Children.Add(leftGroup);
            row.Children.Add(cmdInput);
            card.Child = row;

            // The popup is built after the card is complete and is anchored to it. The
            // availability refresh that follows resets an unsupported initial command and sets up
            // the item visuals.
            _cmdPopup = BuildCommandPopup(card);
            RefreshOrderCommandAvailability();

            // The popup is disposed once the card leaves the visual tree.
            card.DetachedFromVisualTree += (_, _) => _cmdPopup?.Dispose();
            // The hover background applies only while the popup is closed, so the open-state
            // styling is not overwritten; on exit, the styling that matches the popup state is
            // restored.
            card.PointerEntered += (_, _) => { if (_cmdPopup?.IsOpen != true) { card.Background = Themes.Brushes["Brush.SurfaceHover"]; } };
            card.PointerExited += (_, _) => ApplyCommandFieldVisual(_cmdPopup?.IsOpen ?? false);
            // The popup width is kept equal to the card width whenever the card resizes.
            card.SizeChanged += (_, _) => SyncCommandPopupWidth();
            // Each tap toggles the popup and reports the new state as either "打开" or "关闭".
            card.Tapped += (_, _) =>
            {
                SetCommandPopupOpen(!_cmdPopup!.IsOpen);
                TradeCbas.ReportAction("交易下单", "委托指令", _cmdPopup.IsOpen ? "打开" : "关闭");
            };

            // 包裹行
            var wrap = new FxGrid();
            wrap.Children.Add(card);
            return wrap;
        }

        /// <summary>
        /// Availability is refreshed before the popup opens, so any commands the current contract
        /// does not support are already hidden when it appears. The width is synced after opening,
        /// so the popup content matches the card at that moment.
        /// </summary>
        private void SetCommandPopupOpen(bool isOpen)
        {
            if (isOpen)
            {
                RefreshOrderCommandAvailability();
            }

            _cmdPopup!.IsOpen = isOpen;
            UpdateCommandArrowIcon(isOpen);
            ApplyCommandFieldVisual(isOpen);

            if (isOpen)
            {
                SyncCommandPopupWidth();
            }
        }

        /// <summary>
        /// An unsupported selection falls back to `DEFAULT`, which is always supported, and the
        /// value text is updated. For example, a DCE contract with GIS selected resets to
        /// `DEFAULT`, and so does a null or bad contract with any non-default command.
        /// </summary>
        private void RefreshOrderCommandAvailability()
        {
            if (!IsOrderCommandSupported(_currentCode, _orderCommand))
            {
                _orderCommand = OrderCommand.DEFAULT;
                UpdateCommandValueText();
            }

            UpdateCommandSelectionVisuals();
        }

        /// <summary>
        /// Unsupported items are hidden, disabled, dimmed to 0.45 opacity and given the disabled
        /// text brush. The check mark shows only on the selected item, and only if that item is
        /// supported.
        /// </summary>
        private void UpdateCommandSelectionVisuals()
        {
            foreach (var item in _commandPopupItems)
            {
                var isSupported = IsOrderCommandSupported(_currentCode, item.Key);
                item.Value.Container.IsVisible = isSupported;
                item.Value.Container.IsEnabled = isSupported;
                item.Value.Container.Cursor = new Cursor(isSupported ? StandardCursorType.Hand : StandardCursorType.Arrow);
                item.Value.Container.Opacity = isSupported ? 1.0 : 0.45;
                item.Value.Text.Foreground = Themes.Brushes[isSupported ? "Brush.TextPrimary" : "Brush.TextDisable"];
                item.Value.CheckIcon.IsVisible = isSupported && item.Key == _orderCommand;
            }
        }

        /// <summary>
        /// The null guard covers calls made before the row exists. The popup item map is tried
        /// first; then `CmdItems` is searched. A missing entry yields a default whose empty label
        /// leaves the text unchanged.
        /// </summary>
        private void UpdateCommandValueText()
        {
            if (_cmdValText is null)
            {
                return;
            }

            if (_commandPopupItems.TryGetValue(_orderCommand, out var item))
            {
                _cmdValText.Text = GetCommandDisplayText(item.Label, item.Description);
                return;
            }

            var fallback = CmdItems.FirstOrDefault(item => item.Cmd == _orderCommand);
            if (!string.IsNullOrEmpty(fallback.Label))
            {
                _cmdValText.Text = GetCommandDisplayText(fallback.Label, fallback.Text);
            }
        }

        /// <summary>
        /// The label and description are joined with full-width brackets; for example, "FOK" and
        /// "X" give "FOK（X）".
        /// </summary>
        private static string GetCommandDisplayText(string label, string description)
        {
            return label + "（" + description + "）";
        }

        /// <summary>
        /// Decides whether a command may be used for a contract. `DEFAULT` always passes, every
        /// other command fails for a null or bad code, and otherwise the code's exchange decides.
        /// </summary>
        private static bool IsOrderCommandSupported(Code_F? code, OrderCommand command)
        {
            if (command == OrderCommand.DEFAULT)
            {
                return true;
            }

            if (code is null || code.IsBad)
            {
                return false;
            }

            // SHFE, INE, CZCE and GFEX allow FOK and GIS. CFFEX also allows LZ, DCE allows only
            // FOK, and any other exchange allows no non-default command.
            return code.Exchange switch
            {
                Exchange_F.SHFE or Exchange_F.INE => command is OrderCommand.FOK or OrderCommand.GIS,
                Exchange_F.CFFEX => command is OrderCommand.FOK or OrderCommand.GIS or OrderCommand.LZ,
                Exchange_F.DCE => command == OrderCommand.FOK,
                Exchange_F.CZCE or Exchange_F.GFEX => command is OrderCommand.FOK or OrderCommand.GIS,
                _ => false
            };
        }

        /// <summary>
        /// The arrow points up while the popup is open and down while it is closed.
        /// </summary>
        private void UpdateCommandArrowIcon(bool isOpen)
        {
            if (_cmdArrowIcon is not null)
            {
                _cmdArrowIcon.IconKey = isOpen ? IconKeys.CommonArrowUp : IconKeys.CommonArrowDown;
            }
        }

        /// <summary>
        /// Here "focused" means the popup is open: the card gets the primary border and the
        /// secondary surface. Otherwise it gets the normal border and its resting background.
        /// </summary>
        private void ApplyCommandFieldVisual(bool isFocused)
        {
            if (_cmdCard is null)
            {
                return;
            }

            _cmdCard.BorderBrush = Themes.Brushes[isFocused ? "PrimaryBrush" : "BorderBrush"];
            _cmdCard.Background = Themes.Brushes[isFocused ? "Brush.SurfaceSecondary" : "Brush.SurfaceQuinary"];
        }

        private void SyncCommandPopupWidth()
        {
            if (_cmdCard is null || _cmdPopupContent is null)
            {
                return;
            }

            // Bounds are zero before the first layout pass, so a non-positive width is skipped
            // rather than shrinking the popup content to nothing.
            var width = _cmdCard.Bounds.Width;
            if (width > 0)
            {
                _cmdPopupContent.Width = width;
            }
        }
    }
}
