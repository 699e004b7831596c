/*
 * Builds the order widget's instruction field and its action area, and handles the attached stop
 * editor's visibility and price precision. The instruction field is a bordered card that toggles a
 * popup list of order commands. `IsOrderCommandSupported` decides which commands the current
 * code's exchange allows, and that choice hides or shows each popup row and resets an unsupported
 * selection. `_orderCommand`, `_cmdValText` and `_commandPopupItems` are shared across these
 * methods. The popup must be built before availability is refreshed, because the refresh walks the
 * item map that the popup build fills.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using GalvaRia.CompositeControl.TradeControl;

using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;

using GalvaRia.UI;

using System.ComponentModel;
using System;


using System.Linq;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget : TradeWidgetBase
{
    private Avalonia.Controls.Control BuildInstructionRow()
    {
        // Figma 17956: single-entry combo box — one tappable field that opens a command popup
        var combo = new FxBorder
        {
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // Kept so `ApplyCommandFieldVisual` and `SyncCommandPopupWidth` can restyle and measure
        // the card after this method returns.
        _cmdCard = combo;
        combo.SetBorderThicknessMetric(GalvaRia.UI.ComponentMetricKeys.BorderSm);
        combo.SetCornerRadiusMetric(GalvaRia.UI.ComponentMetricKeys.RadiusSm);
        combo.SetPaddingMetrics(GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.PaddingMd);
        BindFieldHeight(combo);
        combo.SetBackgroundKey("Brush.SurfaceQuinary");
        FxComponentThemeBinder.PreserveComponentProperty(combo, Avalonia.Controls.Border.BorderBrushProperty);
        // The border brush is set in code from the theme callback, so it is re-read from
        // `Themes.Brushes` whenever theme tokens change.
        combo.BindThemeTokens(() => combo.BorderBrush = Themes.Brushes["BorderBrush"]);

        // Combo-box layout: [instruction label] ... [value text | arrow icon]
        var row = new FxGrid();
        // Three columns: the label column is a fixed 64, column 1 is the metric gap, and the rest
        // takes the value area.
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(64)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.MarginLg))));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // A `GridLength` is a plain value, not a binding, so column 1's width is recomputed here
        // whenever the `MarginLg` metric changes. Without this, the gap would keep its build-time
        // size.
        row.BindThemeTokens(() => row.ColumnDefinitions[1].Width = new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.MarginLg)), GalvaRia.UI.ComponentMetricKeys.MarginLg);

        // Left: 指令 + help button
        var leftStack = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        leftStack.SetSpacingMetric(GalvaRia.UI.ComponentMetricKeys.GapXs);
        var label = new FxTextBlock { Text = "指令", FontWeight = FontWeight.Normal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        label.SetForegroundKey("Brush.TextSecondary");
        label.SetFontSizeKey(GalvaRia.UI.FontKeys.Smaller);

        var help = new FxButton
        {
            Width = 18,
            Height = 18,
            MinWidth = 18,
            MinHeight = 18,
            Padding = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Focusable = false,
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonHelp24,
            IconSize = 14
        };
        // The tooltip lists each command code with a short description, one per line.
        ToolTip.SetTip(help, "GFD：限价指令当日有效\nFAK：立即成交剩余撤销\nFOK：全部成交否则全撤\nGIS：限价指令小结有效");

        leftStack.Children.Add(label);
        leftStack.Children.Add(help);

        // Right: input-like area with value text + arrow icon
        var input = new FxGrid();
        input.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        input.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.GapSm))));
        input.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        input.BindThemeTokens(() => input.ColumnDefinitions[1].Width = new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.GapSm)), GalvaRia.UI.ComponentMetricKeys.GapSm);

        // Initial display text. `RefreshOrderCommandAvailability` below may clear it if the
        // current command is not allowed for the current code.
        _cmdValText = new FxTextBlock { Text = "GFD(限价指令当日有效)", FontWeight = FontWeight.Normal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _cmdValText.SetForegroundKey("Brush.TextPrimary");
        _cmdValText.SetFontSizeKey(GalvaRia.UI.FontKeys.Smaller);

        _cmdArrowIcon = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconActive")
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Width = 20,
            Height = 20,
            IsHitTestVisible = false
        };
        // Extend arrow to within 4px of the right border.
        var arrowWrap = new FxBorder
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -4, 0),
            Child = _cmdArrowIcon
        };
        arrowWrap.SetPaddingMetrics(GalvaRia.UI.ComponentMetricKeys.PaddingSm, GalvaRia.UI.ComponentMetricKeys.PaddingSm, GalvaRia.UI.ComponentMetricKeys.PaddingSm, GalvaRia.UI.ComponentMetricKeys.PaddingSm);

        Grid.SetColumn(leftStack, 0);
        Grid.SetColumn(input, 2);
        // These two column indexes apply inside the `input` grid, while the two above apply inside
        // the outer `row` grid.
        Grid.SetColumn(_cmdValText, 0);
        Grid.SetColumn(arrowWrap, 2);
        input.Children.Add(_cmdValText);
        input.Children.Add(arrowWrap);

        row.Children.Add(leftStack);
        row.Children.Add(input);
        combo.Child = row;

        // Command dropdown in a native OS popup so it can render above the
        // floating/borderless order window rather than inside DIY grid bounds.
        _cmdPopup = BuildCommandPopup(combo);
        RefreshOrderCommandAvailability();
        // Releases the popup host when the card leaves the visual tree.
        combo.DetachedFromVisualTree += (_, _) => _cmdPopup?.Dispose();

        // Interaction state: hover highlight while closed; the arrow points
        // up while the popup is open.
        combo.PointerEntered += (_, _) => { if (_cmdPopup?.IsOpen != true) combo.Background = Themes.Brushes["Brush.SurfaceHover"]; };
        // On exit the card returns to the open or closed look, whichever currently applies,
        // instead of a fixed default.
        combo.PointerExited += (_, _) => ApplyCommandFieldVisual(_cmdPopup?.IsOpen == true);
        combo.SizeChanged += (_, _) => SyncCommandPopupWidth();
        combo.Tapped += (_, _) =>
        {
            // `_cmdPopup` is assigned above before this handler can fire, so no null check is
            // needed here.
            SetCommandPopupOpen(!_cmdPopup.IsOpen);
            // Reads `IsOpen` after the toggle, so the reported action reflects the new state.
            TradeCbas.ReportAction("交易下单", "委托指令", _cmdPopup.IsOpen ? "打开" : "关闭");
        };

        var inputWithAttached = new FxGrid();
        inputWithAttached.Children.Add(combo);
        // The attached stop editor is not embedded in this single-combobox row.
        return inputWithAttached;
    }

    /// <summary>
    /// Single entry point for opening and closing. The order matters: availability is refreshed
    /// before the popup shows, and the width is synced only after it is open, when the card has
    /// laid-out bounds.
    /// </summary>
    private void SetCommandPopupOpen(bool isOpen)
    {
        // Refresh availability on every open so the symbol's legal
        // commands are reflected (and so programmatic opens also refresh).
        if (isOpen)
            RefreshOrderCommandAvailability();
        _cmdPopup.IsOpen = isOpen;
        UpdateCommandArrowIcon(isOpen);
        ApplyCommandFieldVisual(isOpen);
        if (isOpen)
            SyncCommandPopupWidth();
    }

    /// <summary>
    /// If the selected command is not allowed for `_currentCode`, falls back to
    /// `OrderCommand.None`. The text is blanked first, so if `UpdateCommandValueText` finds no
    /// entry for `None`, the field shows nothing rather than the dropped command.
    /// </summary>
    private void RefreshOrderCommandAvailability()
    {
        if (!IsOrderCommandSupported(_currentCode, _orderCommand))
        {
            _orderCommand = OrderCommand.None;
            if (_cmdValText is not null)
                _cmdValText.Text = string.Empty;
            UpdateCommandValueText();
        }
        UpdateCommandSelectionVisuals();
    }

    private void UpdateCommandSelectionVisuals()
    {
        // Unsupported rows are both hidden and disabled. The dimmed opacity, arrow cursor and
        // disabled colour still track support for each row.
        foreach (var kv in _commandPopupItems)
        {
            bool supported = IsOrderCommandSupported(_currentCode, kv.Key);
            kv.Value.Container.IsVisible = supported;
            kv.Value.Container.IsEnabled = supported;
            kv.Value.Container.Cursor = new Avalonia.Input.Cursor(supported
                ? Avalonia.Input.StandardCursorType.Hand
                : Avalonia.Input.StandardCursorType.Arrow);
            kv.Value.Container.Opacity = supported ? 1 : 0.45;
            kv.Value.Text.Foreground = GalvaRia.UI.Themes.Brushes[supported
                ? "Brush.TextPrimary"
                : "Brush.TextDisable"];
            // The check mark shows only on the selected command, and only if that command is
            // allowed.
            kv.Value.CheckIcon.IsVisible = supported && kv.Key == _orderCommand;
        }
    }

    private void UpdateCommandValueText()
    {
        if (_cmdValText is null) return;
        // Prefers the popup item's label and description. If the command has no popup row, it
        // falls back to the static `CmdItems` table.
        if (_commandPopupItems.TryGetValue(_orderCommand, out var popupItem))
        {
            _cmdValText.Text = GetCommandDisplayText(popupItem.Label, popupItem.Description);
            return;
        }

        // `FirstOrDefault` on a tuple yields a default tuple with a null `Item2` when nothing
        // matches, so the text is then left unchanged.
        var fallback = CmdItems.FirstOrDefault(item => item.Item1 == _orderCommand);
        if (!string.IsNullOrEmpty(fallback.Item2))
            _cmdValText.Text = GetCommandDisplayText(fallback.Item2, fallback.Item3);
    }

    /// <summary>
    /// Uses full-width parentheses, for example "FAK" and "desc" give "FAK（desc）". Popup rows are
    /// formatted separately with ASCII " (" at build time.
    /// </summary>
    private static string GetCommandDisplayText(string label, string description) =>
        label + "（" + description + "）";

    /// <summary>
    /// `None` is always allowed, and a null or bad code allows nothing else. SSE, SZSE, SHFE and
    /// CZCE allow GFD and FAK, CFFEX also allows FOK, and INE allows only GFD. Any other command or
    /// exchange yields false.
    /// </summary>
    private static bool IsOrderCommandSupported(Code_F? code, OrderCommand command)
    {
        if (command == OrderCommand.None)
            return true;

        if (code is null || code.IsBad)
            return false;

        return code.Exchange switch
        {
            Exchange_F.SSE or Exchange_F.SZSE => command is OrderCommand.GFD or OrderCommand.FAK,
            Exchange_F.CFFEX => command is OrderCommand.GFD or OrderCommand.FAK or OrderCommand.FOK,
            Exchange_F.INE => command == OrderCommand.GFD,
            Exchange_F.SHFE or Exchange_F.CZCE => command is OrderCommand.GFD or OrderCommand.FAK,
            _ => false
        };
    }

    private void UpdateCommandArrowIcon(bool isOpen)
    {
        if (_cmdArrowIcon is not null)
            _cmdArrowIcon.IconKey = isOpen ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
    }

    /// <summary>Border and background per interaction state: accent border and secondary
    /// surface while the popup is open, default border and surface otherwise.</summary>
    private void ApplyCommandFieldVisual(bool isFocused)
    {
        // Safe to call before the row is built; it does nothing until `_cmdCard` exists.
        if (_cmdCard is null) return;
        _cmdCard.BorderBrush = GalvaRia.UI.Themes.Brushes[isFocused ? "PrimaryBrush" : "BorderBrush"];
        _cmdCard.Background = GalvaRia.UI.Themes.Brushes[isFocused ? "Brush.SurfaceSecondary" : "Brush.SurfaceQuinary"];
    }

    private void SyncCommandPopupWidth()
    {
        if (_cmdCard is null || _cmdPopupContent is null) return;
        // `Bounds.Width` is 0 before the first layout pass. That case is skipped so the popup is
        // not collapsed to zero width.
        var width = _cmdCard.Bounds.Width;
        if (width > 0)
            _cmdPopupContent.Width = width;
    }

    private NonActivatingPopupHost BuildCommandPopup(Border placementTarget)
    {
        var stack = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        stack.SetMarginMetrics(GalvaRia.UI.ComponentMetricKeys.MarginNone, GalvaRia.UI.ComponentMetricKeys.MarginSm, GalvaRia.UI.ComponentMetricKeys.MarginNone, GalvaRia.UI.ComponentMetricKeys.MarginSm);
        // Cleared so that a rebuild does not leave entries pointing at rows from an earlier popup.
        _commandPopupItems.Clear();
        // Each entry: [label (description)] ... [check icon]
        foreach (var item in CmdItems)
        {
            var (cmd, label, desc) = item;
            // Copies taken for each iteration so each row's handlers refer to their own command
            // and text.
            var capturedCmd = cmd;
            var capturedLabel = label;
            var capturedDesc = desc;

            var textBlock = new FxTextBlock();
            textBlock.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            textBlock.SetForegroundKey("Brush.TextPrimary");
            textBlock.SetFontSizeKey(GalvaRia.UI.FontKeys.Smaller);
            textBlock.Text = label + " (" + desc + ")";
            var check = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24,
                "Brush.IconPrimary", "Brush.IconPrimary")
            {
                Width = TitleEntryIconSize,
                Height = TitleEntryIconSize,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                IsVisible = capturedCmd == _orderCommand
            };
            // Option row: text on the left, check icon on the right.
            var row = new FxGrid();
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Metric(GalvaRia.UI.ComponentMetricKeys.GapSm))));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(textBlock, 0);
            Grid.SetColumn(check, 2);
            row.Children.Add(textBlock);
            row.Children.Add(check);

            // Item wrapper: transparent background + hover highlight.
            var inner = new FxBorder
            {
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                MinWidth = 120,
                Child = row
            };
            inner.SetPaddingMetrics(GalvaRia.UI.ComponentMetricKeys.PaddingLg, GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.PaddingMd);
            inner.SetBackgroundKey("Brush.Transparent");
            var border = inner;

            border.PointerEntered += (_, _) =>
            {
                // Unsupported rows get no hover highlight, matching their disabled state.
                if (!IsOrderCommandSupported(_currentCode, capturedCmd))
                    return;
                border.Background = GalvaRia.UI.Themes.Brushes["Brush.SurfaceHover"];
            };
            border.PointerExited += (_, _) =>
            {
                border.Background = GalvaRia.UI.Themes.Brushes["Brush.Transparent"];
            };
            border.Tapped += (_, _) =>
            {
                // Taps on unsupported rows are ignored, so `_orderCommand` can only become a
                // command allowed for the current code.
                if (!IsOrderCommandSupported(_currentCode, capturedCmd))
                    return;
                // The command and text are updated before the popup closes.
                // `SetCommandPopupOpen(false)` then resets the arrow and card look, and the last
                // call moves the check mark to the new choice.
                _orderCommand = capturedCmd;
                _cmdValText.Text = GetCommandDisplayText(capturedLabel, capturedDesc);
                SetCommandPopupOpen(false);
                TradeCbas.ReportOrderCommandChanged(capturedLabel);
                UpdateCommandSelectionVisuals();
            };

            // Keyed by command: if `CmdItems` held the same command twice, the later row would
            // replace the earlier entry here, while both rows stay in the stack.
            _commandPopupItems[capturedCmd] = new CommandPopupItem(
                border,
                textBlock,
                check,
                capturedLabel,
                capturedDesc);

            stack.Children.Add(border);
        }

        // Outer popup panel: tertiary surface, 1px border, rounded corners.
        var panel = new FxBorder
        {
            Child = stack,
            ClipToBounds = true
        };
        // Stored so `SyncCommandPopupWidth` can set the panel's width to the card's current width.
        _cmdPopupContent = panel;
        panel.SetBackgroundKey("Brush.SurfaceTertiary");
        panel.SetBorderBrushKey("Brush.Border04");
        panel.BorderThickness = new Thickness(1);
        panel.SetCornerRadiusMetric(GalvaRia.UI.ComponentMetricKeys.RadiusLg);
        var shared = new NonActivatingPopupHost
        {
            PlacementTarget = placementTarget,
            Child = panel,
            MatchPlacementTargetWidth = true,
            VerticalOffset = Metric(GalvaRia.UI.ComponentMetricKeys.MarginSm)
        };
        // Covers any close of the popup, not only one through `SetCommandPopupOpen`, so the arrow
        // and card look return to the closed state.
        shared.Closed += (_, _) =>
        {
            UpdateCommandArrowIcon(false);
            ApplyCommandFieldVisual(false);
        };
        return shared;
    }

    private Avalonia.Controls.Control BuildActionArea()
    {
        // Two mutually-exclusive action zones: the login prompt button
        // (visible initially) and the order action buttons (hidden initially).
        _actionButtonsContainer = new FxBorder
        {
            IsVisible = false,
            ClipToBounds = true,
            Child = BuildActionButtons()
        };
        _loginButtonContainer = new FxBorder
        {
            IsVisible = true,
            Child = BuildLoginButton()
        };

        // Hidden until there is contract text. Long text is cut with an ellipsis rather than
        // wrapping.
        _contractInfoText = new FxTextBlock
        {
            IsVisible = false,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };
        _contractInfoText.SetForegroundKey("Brush.TextTertiary");
        _contractInfoText.SetFontSizeKey(GalvaRia.UI.FontKeys.Smallest);

        var stack = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        var actionContainer = new FxGrid();
        actionContainer.Children.Add(_actionButtonsContainer);
        actionContainer.Children.Add(_loginButtonContainer);
        stack.Children.Add(actionContainer);
        stack.Children.Add(_contractInfoText);
        return stack;
    }

    private AttachedStopOffsetPanel EnsureAttachedStopEditor()
    {
        // Created once and reused through `??=`. The first delegate supplies the margin used for
        // stop offsets, and the second supplies the lot size.
        return _attachedStopEditor ??= new AttachedStopOffsetPanel(() =>
        {
            // The contract's lot count is used as the quantity only when positive; otherwise the
            // quantity is 0.
            double quantity = _currentContractInfo is not null && _currentContractInfo.Lots > 0
                ? _currentContractInfo.Lots
                : 0;
            bool hasRefPrice = TryResolveMarginReferencePrice(_currentCode, out var refPrice);
            double unitMarginAmount = ResolveStopOffsetMargin(
                _currentMarginInfo.MarginLong,
                _currentMarginInfo.MarginShort,
                hasRefPrice,
                refPrice,
                quantity);
            // Negative results are clamped to 0 before conversion to decimal.
            return (decimal)Math.Max(0, unitMarginAmount);
        }, () => _currentContractInfo?.Lots > 0 ? _currentContractInfo.Lots : 1)
        {
            IsVisible = false
        };
    }

    private void UpdateConditionEntryVisibility()
    {
        // Title entry buttons are refreshed even when the stop editor has not been created yet.
        RefreshTitleEntryButtons();

        bool supportsAttachedStop = SupportsAttachedStop();
        if (_attachedStopEditor is null) return;

        // Clearing the flag when stops are unsupported means a later switch to a supporting code
        // does not re-show the editor by itself.
        if (!supportsAttachedStop && _attachedStopEnabled)
        {
            _attachedStopEnabled = false;
        }

        _attachedStopEditor.IsVisible = supportsAttachedStop && _attachedStopEnabled;
        // Precision follows the current code: the minimum tick and the decimal count derived from
        // it.
        _attachedStopEditor.UpdatePricePrecision((double)ResolveCurrentMinTick(), ResolveAttachedStopDecimalPlaces());
    }

    private int ResolveAttachedStopDecimalPlaces()
    {
        decimal tick = ResolveCurrentMinTick();
        int decimals = 0;
        // Multiplies by 10 until the tick is a whole number, capped at 8 steps. For example, 0.05
        // gives 0.5 and then 5, so 2 places; a tick of 1 or 0 gives 0; a tick with more than 8
        // places stops at 8.
        while (decimals < 8 && tick != decimal.Truncate(tick))
        {
            tick *= 10;
            decimals++;
        }
        return decimals;
    }
}
