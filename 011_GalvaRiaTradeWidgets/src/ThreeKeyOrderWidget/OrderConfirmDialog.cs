/*
 * Builds and shows modal trade confirmation dialogs for order entry, position close, order cancel,
 * reverse, option exercise, account clear and the insufficient-quantity fallback. Each static Show
 * method builds an OrderConfirmDialogContent body through one of its factories and pairs it with a
 * footer config. It then shows the dialog modally under the parent and, after it closes, reads
 * back _result together with values held by the body. The constructor hands the body a callback
 * that sets _result to true, and that callback is the only writer of _result. The reverse body
 * adds a quantity stepper that is clamped to 1..max on every edit and again before confirming.
 * Dialog height is measured once in the constructor at the fixed width and then pinned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 交易下单通用确认浮层：根据业务场景展示不同的确认文案
/// </summary>
public sealed class OrderConfirmDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Width used by every scenario except exercise, whose detail line gets the wider value below.
    /// </summary>
    private const double DialogWidth = 320d;
    private const double ExerciseDialogWidth = 420d;
    private const double ContentPadding = 16d;
    private const double FieldRowVerticalPadding = 10d;
    private const double LeftColumnRightPadding = 24d;
    private const double FieldGroupGap = 12d;
    private const double FooterButtonMinWidth = 120d;
    /// <summary>
    /// Longer symbol values are trimmed with an ellipsis and get a tooltip holding the full text
    /// (see AddField).
    /// </summary>
    private const double EntrustSymbolValueMaxWidth = 90d;
    private const double QuantityFieldHeight = 36d;
    private const double QuantityFieldWidth = 84d;
    /// <summary>
    /// The body shared with the footer; it holds the never-ask checkbox and, for reverse, the
    /// quantity stepper the Show methods read after closing.
    /// </summary>
    private readonly OrderConfirmDialogContent _content;
    /// <summary>
    /// Disposed from the Closed handler, so its lifetime matches the window's.
    /// </summary>
    private readonly IDisposable _controlActionTracker;
    private readonly double _dialogWidth;
    /// <summary>
    /// Starts false and becomes true only through the confirm action handed to _content, so any
    /// other way of closing reports not confirmed.
    /// </summary>
    private bool _result;

    /// <summary>
    /// The 300 passed to the base is only an initial height; ApplyMeasuredDialogHeight replaces it
    /// with the measured one.
    /// </summary>
    private OrderConfirmDialog(
        string titleText,
        OrderConfirmDialogContent content,
        GalvaRiaModalDialogFooterConfig footerConfig,
        double dialogWidth = DialogWidth)
        : base(titleText, null, dialogWidth, 300d)
    {
        _content = content;
        _dialogWidth = dialogWidth;
        _controlActionTracker = TradeControlActionTracker.Attach(this, "交易下单");
        Closed += (_, _) => _controlActionTracker.Dispose();
        // Wires the body's confirm step back to this window, so a successful ConfirmAsync marks
        // the result.
        _content.SetConfirmAction(() => _result = true);
        // Min and Max are set to the same value, so the width cannot change.
        MinWidth = dialogWidth;
        MaxWidth = dialogWidth;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ConfigureStandardDialogContent(content, footerConfig, content);
        // Height is derived from the content measured at this fixed width, with no height limit.
        ApplyMeasuredDialogHeight();
    }

    protected override CornerRadius GetWindowCornerRadius() =>
        new CornerRadius(ComponentMetricKeys.RadiusLg.EvaluateMetricExpression());

    /// <summary>
    /// Measures the content at the fixed width with unlimited height and adds the title bar height.
    /// For example, a 40 title bar and 180 of content give 220, which is written to Height,
    /// MinHeight and MaxHeight so the window cannot be resized. With no WindowContent the initial
    /// height stays.
    /// </summary>
    private void ApplyMeasuredDialogHeight()
    {
        if (WindowContent is not { } content)
        {
            return;
        }

        // Bounding only the width makes wrapping message text wrap at the dialog width and report
        // its true height.
        content.Measure(new Size(_dialogWidth, double.PositiveInfinity));
        var dialogHeight = this.GetTitleBarHeight() + content.DesiredSize.Height;
        Height = dialogHeight;
        MinHeight = dialogHeight;
        MaxHeight = dialogHeight;
    }

    #region 业务快捷方法

    /// <summary>显示委托单确认框，返回 (确认, 不再提示)</summary>
    public static async Task<(bool Confirmed, bool NeverAsk)> ShowEntrustAsync(
        Window? parent,
        string symbol, string sideLabel, string offsetLabel,
        string priceStr, int qty, string? primaryMessage = null,
        IReadOnlyList<(string Label, string Value)>? attachedStopFields = null)
    {
        // Quantity is shown with the 手 suffix, and the type field is always 投机.
        var body = OrderConfirmDialogContent.CreateEntrustContent(
            symbol, priceStr, sideLabel, offsetLabel, $"{qty} 手", "投机", attachedStopFields);
        // Without this call NeverAgainChecked would always be false, because it requires the
        // checkbox to be visible.
        body.ShowNeverAgainToggle();

        var dialog = new OrderConfirmDialog(
            primaryMessage ?? "确认发出委托?",
            body,
            CreatePrimaryOnlyFooter("确认委托", body),
            DialogWidth);
        // Completes when the window closes, after which _result and the checkbox state are final.
        await dialog.ShowDialog(parent!);
        // The checkbox state is returned even when the user did not confirm, so callers must check
        // Confirmed themselves.
        return (dialog._result, body.NeverAgainChecked);
    }

    /// <summary>
    /// Builds the same window as ShowEntrustAsync but returns it unshown, leaving display to the
    /// caller.
    /// </summary>
    internal static OrderConfirmDialog CreatePreviewEntrustWindow(
        string symbol, string sideLabel, string offsetLabel, string priceStr, int qty,
        string? primaryMessage = null, IReadOnlyList<(string Label, string Value)>? attachedStopFields = null)
    {
        var body = OrderConfirmDialogContent.CreateEntrustContent(
            symbol, priceStr, sideLabel, offsetLabel, $"{qty} 手", "投机", attachedStopFields);
        body.ShowNeverAgainToggle();

        return new OrderConfirmDialog(
            primaryMessage ?? "确认发出委托?",
            body,
            CreatePrimaryOnlyFooter("确认委托", body),
            DialogWidth);
    }

    /// <summary>显示平仓确认框</summary>
    public static async Task<bool> ShowPositionCloseAsync(
        Window? parent,
        string symbol, string sideLabel)
    {
        // Plain message body with no checkbox, so the footer gets no leading content.
        var body = OrderConfirmDialogContent.CreateMessageContent($"确认将 {symbol} 的{sideLabel}持仓全部平仓吗?");
        var dialog = new OrderConfirmDialog(
            "平仓确认",
            body,
            CreateCancelConfirmFooter("确认平仓"),
            DialogWidth);
        await dialog.ShowDialog(parent!);
        return dialog._result;
    }

    /// <summary>显示撤单确认框</summary>
    public static async Task<bool> ShowCancelOrderAsync(
        Window? parent,
        string symbol, string sideLabel)
    {
        var body = OrderConfirmDialogContent.CreateMessageContent($"确认撤销 {symbol} 的{sideLabel}委托吗?");
        var dialog = new OrderConfirmDialog(
            "撤单确认",
            body,
            CreateCancelConfirmFooter("确认撤单"),
            DialogWidth);
        await dialog.ShowDialog(parent!);
        return dialog._result;
    }

    /// <summary>显示反手确认框。弹窗内可编辑手数，返回 (确认, 最终手数, 不再提示)。</summary>
    public static async Task<(bool Confirmed, int Quantity, bool NeverAsk)> ShowReverseOrderAsync(
        Window? parent,
        string symbol, string sideLabel, int qty)
    {
        // The stepper defaults to qty and is capped at it, so the user can only lower the
        // quantity.
        var body = OrderConfirmDialogContent.CreateReverseContent($"确认对 {symbol} 的{sideLabel}持仓执行反手吗?", qty);
        body.ShowNeverAgainToggle();
        var dialog = new OrderConfirmDialog(
            "反手确认",
            body,
            CreateCancelConfirmFooter("确认反手", body),
            DialogWidth);
        await dialog.ShowDialog(parent!);
        // Quantity reflects the stepper after its last clamp and is returned whether or not the
        // user confirmed.
        return (dialog._result, body.Quantity, body.NeverAgainChecked);
    }

    /// <summary>显示行权确认框</summary>
    public static async Task<bool> ShowExerciseAsync(
        Window? parent,
        string symbol, int qty)
    {
        // The second message shows as a smaller secondary-colored line under the main question.
        var body = OrderConfirmDialogContent.CreateMessageContent($"确认对 {symbol} 的买方持仓申请行权吗?", $"默认按可用手数 {qty} 手执行。");
        var dialog = new OrderConfirmDialog(
            "行权确认",
            body,
            CreateCancelConfirmFooter("确认行权"),
            ExerciseDialogWidth);
        await dialog.ShowDialog(parent!);
        return dialog._result;
    }

    /// <summary>显示账户清仓确认框</summary>
    public static async Task<bool> ShowAccountClearAsync(Window? parent)
    {
        var body = OrderConfirmDialogContent.CreateMessageContent("确认执行账户清仓操作吗？");
        var dialog = new OrderConfirmDialog(
            "清仓确认",
            body,
            CreateCancelConfirmFooter("确认清仓"),
            DialogWidth);
        await dialog.ShowDialog(parent!);
        return dialog._result;
    }

    /// <summary>
    /// 下单数量超过可用数量回退弹窗：展示可用持仓手数，询问是否按可用数量委托。
    /// </summary>
    /// <param name="parent">父窗口。</param>
    /// <param name="availableQty">当前可用持仓手数（展示用的"可用手数"）。</param>
    /// <returns>(确认, 不再提示)</returns>
    public static async Task<(bool Confirmed, bool NeverAsk)> ShowInsufficientQtyAsync(
        Window? parent, int availableQty)
    {
        // The available quantity appears as the main line and the question as the detail line.
        var body = OrderConfirmDialogContent.CreateMessageContent(
            $"可用持仓手数：{availableQty}",
            "确认按可用手数发出委托吗?");
        body.ShowNeverAgainToggle();

        var dialog = new OrderConfirmDialog(
            "平仓手数确认",
            body,
            CreateCancelConfirmFooter("确认委托", body),
            DialogWidth);
        await dialog.ShowDialog(parent!);
        return (dialog._result, body.NeverAgainChecked);
    }

    /// <summary>
    /// 委托确认框的仅主按钮 footer（无取消按钮）。
    /// 不再提示勾选框挂靠 LeadingContent 放最左侧。
    /// </summary>
    private static GalvaRiaModalDialogFooterConfig CreatePrimaryOnlyFooter(
        string confirmText,
        OrderConfirmDialogContent content)
    {
        // A single confirm button with no cancel; the body's checkbox sits at the far left through
        // leadingContent.
        return new GalvaRiaModalDialogFooterConfig(
            new[]
            {
                new GalvaRiaModalDialogActionConfig(
                    confirmText,
                    GalvaRiaButtonVariant.Primary,
                    GalvaRiaModalDialogActionBehavior.Confirm,
                    minWidth: FooterButtonMinWidth)
            },
            GalvaRiaModalDialogFooterStyle.Inline,
            leadingContent: content.FooterLeadingContent,
            contentSpacingSize: GalvaRiaControlSize.Medium,
            minimumLeadingContentWidth: 32d);
    }

    /// <summary>
    /// 撤单/平仓/清仓/行权等确认框统一使用的 footer 配置：
    /// 右侧放「取消 + 确认」两个按钮（取消在确认左侧）；
    /// 若调用处传入了 content 且 content 提供了 <see cref="OrderConfirmDialogContent.FooterLeadingContent"/>，
    /// 则挂靠到 LeadingContent 放最左侧。
    /// </summary>
    private static GalvaRiaModalDialogFooterConfig CreateCancelConfirmFooter(
        string confirmText,
        OrderConfirmDialogContent? content = null)
    {
        // Cancel comes first so it renders left of confirm; when content is omitted,
        // leadingContent is null and nothing is placed on the left.
        return new GalvaRiaModalDialogFooterConfig(
            new[]
            {
                new GalvaRiaModalDialogActionConfig("取消", GalvaRiaButtonVariant.Default, GalvaRiaModalDialogActionBehavior.Cancel, minWidth: 80d),
                new GalvaRiaModalDialogActionConfig(confirmText, GalvaRiaButtonVariant.Primary, GalvaRiaModalDialogActionBehavior.Confirm, minWidth: FooterButtonMinWidth)
            },
            GalvaRiaModalDialogFooterStyle.Inline,
            leadingContent: content?.FooterLeadingContent,
            contentSpacingSize: GalvaRiaControlSize.Medium,
            minimumLeadingContentWidth: 32d);
    }

    #endregion

    /// <summary>
    /// 委托确认弹窗的浮层内容：复用公共 GalvaRiaModalDialogContentBase 接入 Footer。
    /// </summary>
    private sealed class OrderConfirmDialogContent : GalvaRiaModalDialogContentBase
    {
        /// <summary>
        /// Created hidden in the constructor for every body; only ShowNeverAgainToggle makes it
        /// visible.
        /// </summary>
        private readonly FxCheckBox _neverAgainCheckBox;
        private Action? _confirmAction;
        /// <summary>
        /// Non-null only for reverse bodies; its presence switches CanConfirm and ConfirmAsync into
        /// quantity validation.
        /// </summary>
        private FxNumericStepper? _quantityInput;
        /// <summary>
        /// Upper bound for the stepper, never below 1.
        /// </summary>
        private int _maxQuantity;
        /// <summary>
        /// Re-entrancy guard: ClampQuantityInput writes Value and Text, which raise the very events
        /// that call it again.
        /// </summary>
        private bool _isClampingQuantityInput;

        private OrderConfirmDialogContent(Control content)
        {
            // 不再提示勾选框按需挂到 Footer 左侧（默认隐藏，由 ShowNeverAgainToggle 切换可见）
            _neverAgainCheckBox = CreateNeverAgainCheckBox();
            // The outer FxBorder added here is the first level that AttachQuantityInput
            // pattern-matches when looking for the message stack.
            Content = new FxBorder
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Child = content
            };
        }

        /// <summary>
        /// A checked but hidden checkbox still counts as false.
        /// </summary>
        public bool NeverAgainChecked => _neverAgainCheckBox.IsVisible && _neverAgainCheckBox.IsChecked == true;

        /// <summary>当前反手手数输入值；非反手场景返回 0。</summary>
        public int Quantity => _quantityInput is null ? 0 : (int)_quantityInput.Value;

        /// <summary>不再提示勾选框，由调用方作为 Footer.LeadingContent 注入到确认按钮左侧（放最左侧）。</summary>
        public Control FooterLeadingContent => _neverAgainCheckBox;

        /// <summary>
        /// Without a stepper confirmation is always allowed. With one, the value must lie in
        /// 1..max: with max 5, 0 and 6 are rejected and 3 is accepted.
        /// </summary>
        public override bool CanConfirm
        {
            get
            {
                if (_quantityInput is null)
                {
                    return true;
                }

                // Quantity truncates the stepper's decimal Value to int.
                var quantity = Quantity;
                return quantity > 0 && quantity <= _maxQuantity;
            }
        }

        /// <summary>
        /// Returns false without running the confirm action when the clamped quantity is still
        /// invalid, so _result stays false.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            // 手数校验在触发确认前强制夹紧：用户直接按 Enter 也应保证合法。
            if (_quantityInput is not null)
            {
                // Clamping first commits typed text that may not yet be reflected in Value before
                // CanConfirm checks it.
                ClampQuantityInput();
                if (!CanConfirm)
                {
                    return Task.FromResult(false);
                }
            }

            // Runs only after validation; if SetConfirmAction was never called, nothing is
            // recorded.
            _confirmAction?.Invoke();
            return Task.FromResult(true);
        }

        public static OrderConfirmDialogContent CreateEntrustContent(string symbol, string price, string side, string offset, string qty, string type,
            IReadOnlyList<(string Label, string Value)>? attachedStopFields = null)
        {
            return new OrderConfirmDialogContent(BuildEntrustGrid(symbol, price, side, offset, qty, type, attachedStopFields));
        }

        public static OrderConfirmDialogContent CreateMessageContent(string primaryMessage, string? detailMessage = null)
        {
            return new OrderConfirmDialogContent(BuildMessageContent(primaryMessage, detailMessage));
        }

        /// <summary>
        /// 反手二次确认内容：主提示 + 「反手手数」输入框（默认值 = 当前可用持仓手数，范围 1~max）。
        /// ConfirmAsync 执行前会把输入值夹在合法范围内。
        /// </summary>
        public static OrderConfirmDialogContent CreateReverseContent(string primaryMessage, int defaultQuantity)
        {
            // Uses the message layout because AttachQuantityInput appends into that layout's
            // stack.
            var content = new OrderConfirmDialogContent(BuildMessageContent(primaryMessage, null));
            content.AttachQuantityInput(defaultQuantity);
            return content;
        }

        /// <summary>
        /// Bounds are taken from the default. For example, a default of 8 gives range 1..8 starting
        /// at 8, while a default of 0 gives max 1 and value 1.
        /// </summary>
        private void AttachQuantityInput(int defaultQuantity)
        {
            _maxQuantity = Math.Max(1, defaultQuantity);
            _quantityInput = new FxNumericStepper
            {
                Value = Math.Max(1, defaultQuantity),
                Minimum = 1m,
                Maximum = _maxQuantity,
                Step = 1m,
                DecimalPlaces = 0,
                Height = QuantityFieldHeight,
                MinHeight = QuantityFieldHeight,
                MaxHeight = QuantityFieldHeight,
                Width = QuantityFieldWidth,
                Variant = FxNumericStepperVariant.Compact,
                RestrictToNumericInput = true,
                InputTextAlignment = TextAlignment.Left,
                ShowSpinButtons = true
            };
            // Value and text edits both clamp, then notify so the dialog re-reads CanConfirm and
            // updates the confirm button.
            _quantityInput.ValueChanged += (_, _) =>
            {
                ClampQuantityInput();
                NotifyDialogStateChanged();
            };
            _quantityInput.TextChanged += (_, _) =>
            {
                ClampQuantityInput();
                NotifyDialogStateChanged();
            };
            // Losing focus clamps again but does not notify.
            _quantityInput.LostFocus += (_, _) => ClampQuantityInput();

            var quantityLabel = new FxTextBlock
            {
                Text = "手数",
                VerticalAlignment = VerticalAlignment.Center
            };
            quantityLabel.SetForegroundKey("Brush.TextTertiary");
            quantityLabel.SetFontSizeKey(FontKeys.Smaller);

            // "≤ 可用持仓手数" 限制提示：单行并排 [<=icon] [max]。
            // 用户输入被实时夹在 ≤ max 的合法范围内，本文案仅作为可见的校验提示。
            var quantityHintIcon = new GalvaRiaIcon(FigmaIconKeys.CommonLessEqual12, "Brush.TextTertiary", "Brush.TextTertiary")
            {
                Width = 9d,
                Height = 9d,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 1, 0)
            };
            // Shows the max fixed at attach time; it does not change after that.
            var quantityHintText = new FxTextBlock
            {
                Text = _maxQuantity.ToString(CultureInfo.InvariantCulture),
                VerticalAlignment = VerticalAlignment.Center
            };
            quantityHintText.SetForegroundKey("Brush.TextTertiary");
            quantityHintText.SetFontSizeKey(FontKeys.Smallest);
            var quantityHint = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { quantityHintIcon, quantityHintText }
            };

            var quantityGroup = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = FieldGroupGap,
                Children = { quantityLabel, _quantityInput, quantityHint }
            };

            // Matches the constructor's outer border, then the border from BuildMessageContent,
            // then its stack. When the layout has a different shape, the quantity group is not
            // added to the view.
            if (Content is FxBorder outer && outer.Child is FxBorder inner && inner.Child is FxStackPanel stack)
            {
                stack.Children.Add(quantityGroup);
            }
        }

        /// <summary>
        /// Parses the text as an integer, first in the current culture and then invariant; text
        /// that parses in neither, such as empty text, is left untouched. With max 5, "9" becomes 5
        /// and "0" becomes 1. "3" with Value already 3 writes nothing.
        /// </summary>
        private void ClampQuantityInput()
        {
            if (_quantityInput is null || _isClampingQuantityInput)
            {
                return;
            }

            if (!decimal.TryParse(_quantityInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
                && !decimal.TryParse(_quantityInput.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return;
            }

            var target = Math.Clamp(parsed, 1m, _maxQuantity);

            // Writes only when Value disagrees or the typed number was out of range, so in-range
            // edits are not overwritten and the events settle.
            if (target != _quantityInput.Value || target != parsed)
            {
                // Set before writing so the ValueChanged and TextChanged handlers fired by these
                // writes return immediately.
                _isClampingQuantityInput = true;
                try
                {
                    _quantityInput.Value = target;
                    // Rewrites the text without decimals using invariant formatting, for example
                    // 5.
                    _quantityInput.Text = target.ToString("F0", CultureInfo.InvariantCulture);
                }
                finally
                {
                    // Reset in finally, so a throwing setter cannot leave clamping disabled for
                    // good.
                    _isClampingQuantityInput = false;
                }
            }
        }

        public void SetConfirmAction(Action confirmAction)
        {
            _confirmAction = confirmAction;
        }

        /// <summary>
        /// 展示「不再提示」勾选框（默认隐藏，需要该选项的场景调用）。
        /// </summary>
        public void ShowNeverAgainToggle()
        {
            _neverAgainCheckBox.IsVisible = true;
        }

        /// <summary>
        /// 构建委托确认主内容（卡片式）：先展示合约和价格，再分行展示方向/开平、手数/类型。
        /// attachedStopFields 非空时追加"挂止损价/挂止盈价"行（普通下单附加止损联动场景使用）。
        /// </summary>
        private static Control BuildEntrustGrid(
            string symbol,
            string price,
            string side,
            string offset,
            string qty,
            string type,
            IReadOnlyList<(string Label, string Value)>? attachedStopFields)
        {
            // True only for a non-null list with at least one entry, which adds a fourth row.
            var hasStopRow = attachedStopFields is { Count: > 0 };
            // Four columns form two label/value pairs per row.
            var grid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
                RowDefinitions = hasStopRow
                    ? new RowDefinitions("Auto,Auto,Auto,Auto")
                    : new RowDefinitions("Auto,Auto,Auto")
            };
            // Only the symbol gets a width limit, since it is the value most likely to be long.
            AddField(grid, 0, 0, "合约", symbol, "Brush.TextPrimary", EntrustSymbolValueMaxWidth);
            // "价格"与"方向"字段随方向变色（买=红涨 / 卖=绿跌）。
            AddField(grid, 0, 1, "价格", price, ResolveDirectionalBrush(side));
            AddField(grid, 1, 0, "方向", side, ResolveDirectionalBrush(side));
            AddField(grid, 1, 1, "开平", offset, "Brush.TextPrimary");
            AddField(grid, 2, 0, "手数", qty, "Brush.TextPrimary");
            AddField(grid, 2, 1, "类型", type, "Brush.TextPrimary");

            if (hasStopRow)
            {
                // The first stop field goes in the left pair and the second in the right; entries
                // past the second are not shown.
                AddField(grid, 3, 0, attachedStopFields![0].Label, attachedStopFields[0].Value, "Brush.TextPrimary");
                if (attachedStopFields.Count > 1)
                {
                    AddField(grid, 3, 1, attachedStopFields[1].Label, attachedStopFields[1].Value, "Brush.TextPrimary");
                }
            }

            return new FxBorder
            {
                Child = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Avalonia.Thickness(ContentPadding)
            };
        }

        /// <summary>构建无卡片的提示文案内容（确认文案直接位于 Dialog 内容区）。</summary>
        private static Control BuildMessageContent(string primaryMessage, string? detailMessage)
        {
            // This stack is what AttachQuantityInput appends the quantity group to.
            var stack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            stack.SetSpacingMetric(ComponentMetricKeys.GapSm);
            stack.Children.Add(CreateMessageText(primaryMessage, "Brush.TextPrimary", FontKeys.Normal));

            // A null or whitespace detail is skipped, leaving just the primary line.
            if (!string.IsNullOrWhiteSpace(detailMessage))
            {
                stack.Children.Add(CreateMessageText(detailMessage, "Brush.TextSecondary", FontKeys.Small));
            }

            // This padded border is the inner level matched in AttachQuantityInput.
            return new FxBorder
            {
                Child = stack,
                Padding = new Avalonia.Thickness(ContentPadding)
            };
        }

        /// <summary>
        /// Returned hidden, so bodies without ShowNeverAgainToggle never show it.
        /// </summary>
        private static FxCheckBox CreateNeverAgainCheckBox()
        {
            var label = new FxTextBlock
            {
                Text = "不再提示",
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetForegroundKey("Brush.TextSecondary");
            label.SetFontSizeKey(FontKeys.Smaller);

            return new FxCheckBox
            {
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = label
            };
        }

        /// <summary>
        /// Wrapping lets long messages grow in height, which the measured dialog height then takes
        /// into account.
        /// </summary>
        private static Control CreateMessageText(string text, string brushKey, string fontKey)
        {
            var title = new FxTextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetForegroundKey(brushKey);
            title.SetFontSizeKey(fontKey);
            return title;
        }

        /// <summary>添加字段对（标签+值）</summary>
        private static void AddField(
            FxGrid grid,
            int row,
            int columnPair,
            string label,
            string value,
            string valueBrushKey,
            double? maxValueWidth = null)
        {
            // The right pair's label gets a left margin of LeftColumnRightPadding to separate it
            // from the left value; left labels start flush.
            var isLeftColumn = columnPair == 0;
            var labelText = new FxTextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Avalonia.Thickness(
                    isLeftColumn ? 0 : LeftColumnRightPadding,
                    FieldRowVerticalPadding,
                    FieldGroupGap,
                    FieldRowVerticalPadding)
            };
            labelText.SetForegroundKey("Brush.TextTertiary");
            labelText.SetFontSizeKey(FontKeys.Smaller);

            var valueText = new FxTextBlock
            {
                Text = value,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Avalonia.Thickness(0, FieldRowVerticalPadding)
            };
            valueText.SetForegroundKey(valueBrushKey);
            valueText.SetFontSizeKey(FontKeys.Small);
            // When a limit is given, overflow is trimmed with an ellipsis and the tooltip keeps
            // the full value readable.
            if (maxValueWidth is { } widthLimit)
            {
                valueText.MaxWidth = widthLimit;
                valueText.TextTrimming = TextTrimming.CharacterEllipsis;
                ToolTip.SetTip(valueText, value);
            }

            // columnPair 0 uses columns 0 and 1, and columnPair 1 uses columns 2 and 3.
            var labelColumn = columnPair * 2;
            var valueColumn = labelColumn + 1;

            Grid.SetRow(labelText, row);
            Grid.SetColumn(labelText, labelColumn);
            grid.Children.Add(labelText);

            Grid.SetRow(valueText, row);
            Grid.SetColumn(valueText, valueColumn);
            grid.Children.Add(valueText);
        }

        /// <summary>根据买卖方向解析方向色标签（买红色/涨、卖绿色/跌）。
        /// <para>判定规则：含"空"或"卖"字样的取绿色/跌，其余按买入或中性（红色/涨）显示。</para></summary>
        private static string ResolveDirectionalBrush(string side)
        {
            // A blank side uses the neutral primary color instead of a directional one.
            if (string.IsNullOrWhiteSpace(side))
            {
                return "Brush.TextPrimary";
            }

            // The match is ordinal on single characters, so any label containing 空 or 卖 gets
            // Brush.DataFall, and every other non-blank label gets Brush.DataRise.
            return side.Contains("空", StringComparison.Ordinal) || side.Contains("卖", StringComparison.Ordinal)
                ? "Brush.DataFall"
                : "Brush.DataRise";
        }
    }
}
