/*
 * Builds the rows of a trade settings page and writes each edit into a shared draft held by a
 * TradeSettingsEditContext, saving right after every change. Subclasses supply the page through
 * BuildContentCore, and ReloadContent swaps the whole Content for a fresh tree, so each row reads
 * Draft only when it is built. While the control sits in the visual tree it listens for context
 * notifications, and on an external change it reloads the draft and rebuilds on the UI thread.
 * Inline rows save through a variant that logs and shows a toast on failure. Modal dialogs edit a
 * copy, and their apply callbacks use a variant that also rethrows.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.CompositeControl.Trade.Notification;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade
{
    /// <summary>
    /// The base constructor never calls ReloadContent, so Content stays empty until a subclass or
    /// an external-change notification calls it.
    /// </summary>
    internal abstract class TradeSettingsContentBase : UserControl
    {
        private const double SettingRowHeight = 24;
        private const double DividerHeight = 1;
        private const double SwitchWidth = 26;
        private const double SwitchHeight = 16;
        protected const double BodyTopGap = 8;
        private const double PresetInputWidth = 48;
        private const double PositionFillModeSelectorWidth = 120;       // 固定闭合宽度
        private const double PositionFillModeDropDownWidth = 176;      // 固定展开面板宽度
        private const double PositionFillModeSelectionTextRightReserve = 20; // 预留右侧下拉图标宽度
        private const double RecommendationTitleHeight = 23;
        private const double HintHeight = 61;
        private const double ModeSegmentHeight = 20;
        /// <summary>
        /// Every preset row shows exactly this many inputs, and NormalizePresets always returns an
        /// array of this length.
        /// </summary>
        private const int PresetCount = 4;
        /// <summary>
        /// Pairs each Subscribe with one Unsubscribe, so repeated attach events never register the
        /// handler twice. Callbacks posted after a detach see false and do nothing.
        /// </summary>
        private bool _isTradeSettingsSubscribed;

        /// <summary>
        /// Must build a new control tree on every call, because ReloadContent discards the previous
        /// tree together with all of its event handlers.
        /// </summary>
        protected abstract Control BuildContentCore();

        protected TradeSettingsContentBase(TradeSettingsEditContext context)
        {
            // Subscription follows the visual tree rather than the object lifetime, so a page that
            // is detached stops reacting to draft changes until it is attached again.
            Context = context ?? throw new ArgumentNullException(nameof(context));
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            AttachedToVisualTree += (_, _) => SubscribeToTradeSettings();
            DetachedFromVisualTree += (_, _) => UnsubscribeFromTradeSettings();
        }

        protected TradeSettingsEditContext Context { get; }
        /// <summary>
        /// Read through Context on each access rather than cached, so builders and handlers always
        /// see whichever draft the context holds at that moment.
        /// </summary>
        protected TradeSettingsConfig Draft => Context.Draft;

        /// <summary>
        /// Replacing Content drops the old controls, so any focus or pointer state they held is
        /// lost. Rows come back with values re-read from Draft.
        /// </summary>
        protected void ReloadContent()
        {
            Content = BuildContentCore();
        }

        private void SubscribeToTradeSettings()
        {
            // Attach events can fire more than once, so a second subscribe is skipped while one is
            // already active.
            if (_isTradeSettingsSubscribed)
                return;

            Context.Subscribe(OnExternalTradeSettingsChanged);
            _isTradeSettingsSubscribed = true;
        }

        private void UnsubscribeFromTradeSettings()
        {
            // Without a prior subscribe there is nothing to remove, so the call returns early.
            if (!_isTradeSettingsSubscribed)
                return;

            Context.Unsubscribe(OnExternalTradeSettingsChanged);
            _isTradeSettingsSubscribed = false;
        }

        /// <summary>
        /// The notification may arrive off the UI thread. It is checked once before posting and
        /// again inside the posted work, because the control may be detached or the condition may
        /// change before the posted work runs.
        /// </summary>
        private void OnExternalTradeSettingsChanged()
        {
            if (!Context.ShouldReloadFromExternalChange())
                return;

            Dispatcher.UIThread.Post(() =>
            {
                if (!_isTradeSettingsSubscribed || !Context.ShouldReloadFromExternalChange())
                    return;

                // The draft is reloaded before the rebuild so the new rows read the fresh values
                // rather than the stale ones.
                Context.ReloadDraft();
                ReloadContent();
            });
        }

        /// <summary>
        /// Used by inline rows. A failed save is logged with only the exception type name and a
        /// toast is shown. Nothing propagates, so the caller carries on and the in-memory draft
        /// keeps the edited value.
        /// </summary>
        protected void SaveDraftTradeSettings()
        {
            try
            {
                Context.SaveDraft();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[TradeSettingsContent] Save settings failed. exceptionType={ex.GetType().Name}");
                ShowTradeErrorToast("交易设置", "保存失败，请稍后重试");
            }
        }

        /// <summary>
        /// Used by dialog apply callbacks. It logs and toasts like SaveDraftTradeSettings, then
        /// throws an InvalidOperationException so the dialog code that called the callback sees the
        /// failure.
        /// </summary>
        private void SaveDraftTradeSettingsOrThrow()
        {
            try
            {
                Context.SaveDraft();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[TradeSettingsContent] Save dialog settings failed. exceptionType={ex.GetType().Name}");
                ShowTradeErrorToast("交易设置", "保存失败，请稍后重试");
                throw new InvalidOperationException("Trade settings save failed.");
            }
        }

        /// <summary>
        /// Vertical stack whose gap between rows comes from the large-margin theme metric.
        /// </summary>
        protected FxStackPanel CreateCardBody()
        {
            var body = new FxStackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            body.SetSpacingMetric(ComponentMetricKeys.MarginLg);
            return body;
        }

        /// <summary>
        /// Wraps the child in a rounded surface with the same large-margin padding on all four
        /// sides.
        /// </summary>
        protected static FxBorder CreateCard(Control child)
        {
            var card = new FxBorder
            {
                Child = child,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            card.SetBackgroundKey("Brush.SurfaceQuinary");
            card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            card.SetPaddingMetrics(
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg);
            return card;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the switch instance.
        /// </summary>
        protected Control CreateSwitchRow(string title, bool isChecked, Action<bool> onChanged, string? helpText = null)
        {
            return CreateSwitchRow(title, isChecked, onChanged, out _, helpText);
        }

        /// <summary>
        /// Exposes the created switch through an out parameter so a caller can enable, disable or
        /// update it later.
        /// </summary>
        protected Control CreateSwitchRow(string title, bool isChecked, Action<bool> onChanged, out FxSwitch switchControl, string? helpText = null)
        {
            // IsChecked is set in the initializer before the handler is attached, so the initial
            // value never calls onChanged.
            var switchButton = new FxSwitch
            {
                IsChecked = isChecked,
                Width = SwitchWidth,
                Height = SwitchHeight,
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Comparing with true maps a null (indeterminate) state to false, so onChanged always
            // receives a plain bool.
            switchButton.IsCheckedChanged += (_, _) => onChanged(switchButton.IsChecked == true);
            switchControl = switchButton;
            return CreateSettingRow(title, switchButton, helpText);
        }

        /// <summary>
        /// Two-button segmented selector for the quantity mode. Either click sets UseVarietyMode,
        /// saves, then rebuilds the whole page so the highlight and any rows that depend on the
        /// mode match the new value. Clicking the segment that is already selected still saves and
        /// rebuilds.
        /// </summary>
        protected Control CreateDefaultQuantityModeRow()
        {
            var segmentHost = new FxBorder
            {
                Height = SettingRowHeight,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            segmentHost.SetBackgroundKey("Brush.SurfaceQuaternary");
            segmentHost.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            segmentHost.SetPaddingMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone);

            var segments = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            segments.Children.Add(CreateModeSegmentButton("按合约品种设置", Draft.DefaultQuantity.UseVarietyMode, () =>
            {
                Draft.DefaultQuantity.UseVarietyMode = true;
                SaveDraftTradeSettings();
                ReloadContent();
            }));
            segments.Children.Add(CreateModeSegmentButton("按可用资金设置", !Draft.DefaultQuantity.UseVarietyMode, () =>
            {
                Draft.DefaultQuantity.UseVarietyMode = false;
                SaveDraftTradeSettings();
                ReloadContent();
            }));
            segmentHost.Child = segments;
            return CreateSettingRow("默认手数", segmentHost);
        }

        /// <summary>
        /// The selected look is fixed when the button is created and never toggles. Only a rebuild
        /// changes which segment looks selected. The corner radius is recomputed whenever theme
        /// tokens change.
        /// </summary>
        private FxButton CreateModeSegmentButton(string text, bool selected, Action onClick)
        {
            var button = new FxButton
            {
                Content = CreateText(text,
                        selected ? "Brush.TextPrimary" : "Brush.TextTertiary",
                        selected ? FontWeight.Medium : FontWeight.Normal,
                        LineHeightKeys.Height12),
                Size = GalvaRiaControlSize.Small,
                Height = ModeSegmentHeight,
                MinHeight = ModeSegmentHeight,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontWeight = selected ? FontWeight.Medium : FontWeight.Normal
            };
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone);
            button.SetForegroundKey(selected ? "Brush.TextPrimary" : "Brush.TextTertiary");
            button.SetBackgroundKey(selected ? "Brush.SurfaceQuaternary" : "Brush.Transparent");

            button.BindThemeTokens(() =>
            {
                button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(
                    selected ? ComponentMetricKeys.RadiusXs : ComponentMetricKeys.RadiusSm));
            });
            button.Click += (_, _) => onClick();
            return button;
        }

        protected Control CreateDefaultQuantityActionRow()
        {
            var button = CreateDefaultQuantityTextButton("默认下单手数(国内合约)设置");
            // An async event handler has no caller that could observe its exceptions, so any
            // failure from opening the dialog is caught and only logged.
            button.Click += async (_, _) =>
            {
                try
                {
                    await OpenVarietyQtySettingsAsync();
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("[TradeSettingsContent] Open variety quantity settings failed: " + ex);
                }
            };
            return CreateSettingRow("默认下单手数(国内合约)", button);
        }

        /// <summary>
        /// Two commit paths share the 1 to 100 bounds. On each text change, non-blank text is
        /// parsed and saved only when the number differs from the stored one, so clearing the box
        /// saves nothing. On losing focus, the text is parsed again with the stored value as
        /// fallback, the box is rewritten as a plain number, and the draft is saved every time. For
        /// example, typing "25%" gives "25" after the percent sign is stripped, so 25 is stored.
        /// </summary>
        protected Control CreateDefaultFundPercentRow()
        {
            var input = CreatePresetInput(Draft.DefaultQuantity.FundPercent, "%");
            input.PropertyChanged += (_, args) =>
            {
                if (args.Property != TextBox.TextProperty || string.IsNullOrWhiteSpace(input.Text))
                    return;

                int value = ParsePresetValue(input.Text, Draft.DefaultQuantity.FundPercent, 1, 100);
                if (value == Draft.DefaultQuantity.FundPercent)
                    return;

                Draft.DefaultQuantity.FundPercent = value;
                SaveDraftTradeSettings();
            };
            input.LostFocus += (_, _) =>
            {
                Draft.DefaultQuantity.FundPercent = ParsePresetValue(input.Text, Draft.DefaultQuantity.FundPercent, 1, 100);
                input.Text = FormatPresetValue(Draft.DefaultQuantity.FundPercent);
                SaveDraftTradeSettings();
            };
            return CreateSettingRow("按可用资金百分比填写默认手数", input);
        }

        /// <summary>
        /// The action supplied by the caller is awaited inside the click handler, and any exception
        /// it raises is logged and not rethrown.
        /// </summary>
        protected Control CreateDefaultPriceActionRow(string title, string buttonText, Func<Task> action)
        {
            var button = CreateDefaultPriceTextButton(buttonText);
            button.Click += async (_, _) =>
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("[TradeSettingsContent] Execute default price settings action failed: " + ex);
                }
            };
            return CreateSettingRow(title, button);
        }

        /// <summary>
        /// Looks up the logged-in simulation account first. If none is found, a toast is shown and
        /// no window opens. Lookup or window failures are logged and reported with a toast.
        /// </summary>
        protected Control CreateSimulationEntryRow()
        {
            var button = CreateDefaultPriceTextButton("模拟交易账户设置");
            button.Click += async (_, _) =>
            {
                try
                {
                    var account = await ResolveLoggedInSimulationAccountAsync();
                    if (account == null)
                    {
                        ShowTradeErrorToast("模拟交易账户设置", "未找到已登录的普通模拟账户");
                        return;
                    }

                    await OpenSimulationSettingsWindowAsync(account);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("[TradeSettingsContent] Open simulation settings failed: " + ex);
                    ShowTradeErrorToast("模拟交易账户设置", "打开设置窗口失败");
                }
            };
            return CreateSettingRow("模拟交易", button);
        }

        /// <summary>
        /// Pairs an OrderType with its display text. Text is private, so the combo box shows an
        /// option only through ToString.
        /// </summary>
        private sealed class OrderTypeOption
        {
            public OrderTypeOption(OrderType value, string text)
            {
                Value = value;
                Text = text;
            }

            public OrderType Value { get; }
            private string Text { get; }

            public override string ToString() => Text;
        }

        /// <summary>
        /// Array.Find returns null when selectedValue is not among the options. When middle price
        /// is excluded, the selection falls back to Limit. Otherwise the combo starts with no
        /// selection. The fallback is only displayed: the draft changes only when SelectionChanged
        /// delivers an option.
        /// </summary>
        protected Control CreateDefaultPriceComboRow(string label, OrderType selectedValue, Action<OrderType> onChanged, bool allowMiddlePrice = true)
        {
            var items = CreateOrderTypeOptions(allowMiddlePrice);
            var selected = Array.Find(items, option => option.Value == selectedValue);
            if (selected == null && !allowMiddlePrice)
                selected = Array.Find(items, option => option.Value == OrderType.Limit);

            var combo = CreateDefaultPriceComboBox(items, selected);
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is OrderTypeOption option)
                    onChanged(option.Value);
            };
            return CreateSettingRow(label, combo);
        }

        /// <summary>
        /// Width, MinWidth and MaxWidth are all set to one value so the closed selector never
        /// resizes with the selected text, while the open list uses its own wider width.
        /// </summary>
        protected Control CreatePositionFillModeRow()
        {
            var comboBox = SettingsControlFactory.CreatePrimaryComboBox(
                PositionFillModes.All,
                Draft.DefaultQuantity.PositionFillMode,
                PositionFillModeDropDownWidth);
            comboBox.Width = PositionFillModeSelectorWidth;
            comboBox.MinWidth = PositionFillModeSelectorWidth;
            comboBox.MaxWidth = PositionFillModeSelectorWidth;
            comboBox.ExpandSelectionContentIntoGlyphColumn = true;
            comboBox.SelectionContentRightReserve = PositionFillModeSelectionTextRightReserve;
            comboBox.SelectionChanged += (_, _) =>
            {
                // Options come from PositionFillModes.All as strings. A null or non-string
                // selection is ignored, so clearing the selection saves nothing.
                if (comboBox.SelectedItem is string value)
                {
                    Draft.DefaultQuantity.PositionFillMode = value;
                    SaveDraftTradeSettings();
                }
            };
            return CreateSettingRow("点持仓列表填单手数", comboBox);
        }

        /// <summary>
        /// Builds a plain text title, with an optional dropdown glyph, and delegates to the
        /// overload that takes any title control.
        /// </summary>
        protected Control CreatePresetRow(string title, int[] values, string suffix, Action<int[]> save, bool showTitleDropdownIcon = false)
        {
            return CreatePresetRow(CreateSettingTitle(title, null, showTitleDropdownIcon), values, suffix, save);
        }

        /// <summary>
        /// A non-empty suffix limits values to 1 through 100, otherwise to 1 through 99999. The
        /// four inputs share one normalized array, and save receives that same array after each
        /// change. For example, values {5, 200} with suffix "%" become {5, 100, 1, 1}.
        /// </summary>
        protected Control CreatePresetRow(Control titleContent, int[] values, string suffix, Action<int[]> save)
        {
            bool isMultiplier = !string.IsNullOrEmpty(suffix);
            int min = isMultiplier ? 1 : 1;
            int max = isMultiplier ? 100 : 99999;
            var normalizedValues = NormalizePresets(values, min, max);
            var inputs = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            inputs.SetSpacingMetric(ComponentMetricKeys.MarginMd);

            for (int i = 0; i < PresetCount; i++)
            {
                // Copied into a local so each input's handlers keep their own slot rather than
                // sharing the loop variable.
                int index = i;
                var input = CreatePresetInput(normalizedValues[index], suffix);
                input.PropertyChanged += (_, args) =>
                {
                    if (args.Property != TextBox.TextProperty || string.IsNullOrWhiteSpace(input.Text))
                        return;

                    // Blank text is skipped above, so deleting the digits before typing new ones
                    // does not save a fallback value. A value equal to the stored one is not saved
                    // again.
                    int value = ParsePresetValue(input.Text, normalizedValues[index], min, max);
                    if (value == normalizedValues[index])
                        return;

                    normalizedValues[index] = value;
                    save(normalizedValues);
                };
                // Commits any value that differs, then always rewrites the box with the stored
                // number, so invalid or blank text is replaced by the last accepted value.
                input.LostFocus += (_, _) =>
                {
                    int value = ParsePresetValue(input.Text, normalizedValues[index], min, max);
                    if (value != normalizedValues[index])
                    {
                        normalizedValues[index] = value;
                        save(normalizedValues);
                    }

                    input.Text = FormatPresetValue(normalizedValues[index]);
                };
                inputs.Children.Add(input);
            }

            return CreateSettingRow(titleContent, inputs);
        }

        /// <summary>
        /// The bounds given to the bounded-integer behavior follow the suffix in the same way as
        /// CreatePresetRow: 1 to 100 with a suffix, 1 to 99999 without. The suffix is drawn inside
        /// the box on the right.
        /// </summary>
        private FxTextBox CreatePresetInput(int value, string? suffix)
        {
            var input = new FxTextBox
            {
                Text = FormatPresetValue(value),
                Width = PresetInputWidth,
                MinWidth = PresetInputWidth,
                Height = SettingRowHeight,
                MinHeight = SettingRowHeight,
                MaxHeight = SettingRowHeight,
                TextAlignment = global::Avalonia.Media.TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Size = GalvaRiaControlSize.Small,
                FontWeight = FontWeight.Normal
            };
            input.SetFontSizeKey(FontKeys.Smallest);
            input.SetForegroundKey("Brush.TextPrimary");
            SettingsControlFactory.AttachBoundedIntegerBehavior(
                input,
                string.IsNullOrEmpty(suffix) ? 1 : 1,
                string.IsNullOrEmpty(suffix) ? 99999 : 100);

            if (!string.IsNullOrEmpty(suffix))
                input.InnerRightContent = CreatePresetSuffix(suffix);
            AttachTradeNumericInputState(input);

            return input;
        }

        /// <summary>
        /// Hit testing is off so clicks on the suffix reach the text box underneath.
        /// </summary>
        private static FxTextBlock CreatePresetSuffix(string suffix)
        {
            var text = new FxTextBlock { Text = suffix, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Normal, IsHitTestVisible = false, Opacity = 1 };
            text.SetFontSizeKey(FontKeys.Smallest);
            text.SetForegroundKey("Brush.TextPrimary");
            text.SetMarginMetrics(ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginNone);
            return text;
        }

        /// <summary>
        /// hovered and focused are locals captured by the handlers, so each input keeps its own
        /// state. The theme binding reapplies the look with the current state whenever tokens
        /// change.
        /// </summary>
        private static void AttachTradeNumericInputState(FxTextBox input)
        {
            bool hovered = false;
            bool focused = false;
            input.BindThemeTokens(() => ApplyTradeNumericInputState(input, hovered, focused));
            // Applied once right away so the box has its resting look before any pointer or focus
            // event arrives.
            ApplyTradeNumericInputState(input, hovered, focused);

            input.PointerEntered += (_, _) =>
            {
                hovered = true;
                ApplyTradeNumericInputState(input, hovered, focused);
            };
            input.PointerExited += (_, _) =>
            {
                hovered = false;
                ApplyTradeNumericInputState(input, hovered, focused);
            };
            input.GotFocus += (_, _) =>
            {
                focused = true;
                ApplyTradeNumericInputState(input, hovered, focused);
            };
            input.LostFocus += (_, _) =>
            {
                focused = false;
                ApplyTradeNumericInputState(input, hovered, focused);
            };
        }

        /// <summary>
        /// Focus wins over hover. A focused box gets the brand background, the active border, a
        /// thicker border and a smaller horizontal padding. The corner radius is the same in every
        /// state.
        /// </summary>
        private static void ApplyTradeNumericInputState(FxTextBox input, bool hovered, bool focused)
        {
            input.SetBackgroundKey(focused
                ? "Brush.SurfaceButtonBrand10"
                : hovered
                    ? "Brush.SurfaceHover"
                    : "Brush.SurfaceButtonBase");
            input.SetBorderBrushKey(focused
                ? "Brush.BorderActive"
                : "Brush.Border04");
            double horizontalPadding = ThemeMetricExtension.EvaluateMetricExpression(focused
                ? ComponentMetricKeys.PaddingXs
                : ComponentMetricKeys.PaddingMd);
            input.Padding = new Thickness(horizontalPadding, 0, horizontalPadding, 0);
            input.BorderThickness = new Thickness(ThemeMetricExtension.EvaluateMetricExpression(
                focused ? ComponentMetricKeys.BorderSm : ComponentMetricKeys.BorderXs));
            input.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(
                ComponentMetricKeys.RadiusSm));
        }

        /// <summary>
        /// Always returns a new array of PresetCount entries. Missing entries, including all of
        /// them when values is null, take the minimum, entries past the fourth are ignored, and
        /// each entry is clamped. For example, {0, 7} with range 1 to 100 gives {1, 7, 1, 1}.
        /// </summary>
        private static int[] NormalizePresets(int[]? values, int min, int max)
        {
            var result = new int[PresetCount];
            for (int i = 0; i < PresetCount; i++)
            {
                int fallback = min;
                int raw = values != null && i < values.Length ? values[i] : fallback;
                result[i] = Math.Clamp(raw, min, max);
            }

            return result;
        }

        /// <summary>
        /// Null text is treated as empty, and every percent sign and the surrounding whitespace are
        /// removed before the bounded integer parse. The fallback is whatever that parse returns
        /// for text it cannot accept.
        /// </summary>
        private static int ParsePresetValue(string? text, int fallback, int min, int max)
        {
            string normalized = (text ?? string.Empty)
                .Replace("%", string.Empty, StringComparison.Ordinal)
                .Trim();
            return SettingsControlFactory.ParseBoundedInteger(normalized, fallback, min, max);
        }

        private static string FormatPresetValue(int value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Stores a fresh normalized copy rather than the array passed in, using the 1 to 99999
        /// range, then saves.
        /// </summary>
        protected void SaveMultiplierPresets(int[] values)
        {
            Draft.DefaultQuantity.MultiplierPresets = NormalizePresets(values, 1, 99999);
            SaveDraftTradeSettings();
        }

        /// <summary>
        /// Same as SaveMultiplierPresets but with the 1 to 100 range used for percentages.
        /// </summary>
        protected void SaveFundPercentPresets(int[] values)
        {
            Draft.DefaultQuantity.FundPercentPresets = NormalizePresets(values, 1, 100);
            SaveDraftTradeSettings();
        }

        /// <summary>
        /// Header row with a text-only reset link. The title takes the star column and the link
        /// takes the auto-sized column.
        /// </summary>
        protected FxBorder CreateRecommendationTitle()
        {
            var grid = new FxGrid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));

            var title = CreateText("推荐手数倍数、百分比设置", "Brush.TextTertiary");
            Grid.SetColumn(title, 0);
            grid.Children.Add(title);

            var resetButton = CreateText("恢复默认", "Brush.TextBrand", FontWeight.Normal, LineHeightKeys.Height14, FontKeys.Smaller);
            resetButton.Cursor = new Cursor(StandardCursorType.Hand);
            // Any pointer press on the text triggers the reset. Both preset lists come from fresh
            // defaults, are saved, and the page is rebuilt so the inputs show the restored
            // numbers.
            resetButton.PointerPressed += (_, _) =>
            {
                Draft.DefaultQuantity.MultiplierPresets = TradeDefaultQuantitySettings.CreateDefault().MultiplierPresets;
                Draft.DefaultQuantity.FundPercentPresets = TradeDefaultQuantitySettings.CreateDefault().FundPercentPresets;
                SaveDraftTradeSettings();
                ReloadContent();
            };
            Grid.SetColumn(resetButton, 1);
            grid.Children.Add(resetButton);

            var border = new FxBorder
            {
                Child = grid,
                Height = RecommendationTitleHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            border.SetPaddingMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.MarginLg, ComponentMetricKeys.PaddingNone);
            return border;
        }

        /// <summary>
        /// Fixed explanatory text about the two quantity modes. It wraps, and the box keeps at
        /// least HintHeight.
        /// </summary>
        protected FxBorder CreateHintBox()
        {
            const string hint =
                "提示：\n"
                + "1.选择按照合约品种设置规定固定手数，默认下单手数为所设置的数值。\n"
                + "2.选择按可用资金百分比，默认下单手数为按可用资金的百分比计算出的数值。注意的是，当服务器繁忙时，可能由于不能及时返回计算结果而无法给出默认下单数。";

            var text = CreateText(hint, "Brush.TextTertiary");
            text.TextWrapping = TextWrapping.Wrap;

            var border = new FxBorder
            {
                Child = text,
                MinHeight = HintHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            border.SetPaddingMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.MarginLg, ComponentMetricKeys.PaddingMd);
            return border;
        }

        /// <summary>
        /// Lines are numbered from 1 after the heading. For example, two lines "a" and "b" produce
        /// the heading, then "1.a" and "2.b" on separate lines.
        /// </summary>
        protected Control CreateRiskTip(params string[] numberedLines)
        {
            var tip = new StringBuilder("提示：");
            for (int i = 0; i < numberedLines.Length; i++)
            {
                tip.Append('\n').Append(i + 1).Append('.').Append(numberedLines[i]);
            }

            var tipText = TradeFormLayout.Hint(tip.ToString());
            tipText.TextWrapping = TextWrapping.Wrap;
            tipText.SetFontSizeKey(FontKeys.Smallest);

            var readFirstText = TradeFormLayout.Hint("详见：");
            readFirstText.SetFontSizeKey(FontKeys.Smallest);

            // The window is read when the tip is built. If the control is not yet in a window,
            // GetTopLevel gives null and the link receives null.
            var riskDisclosureLink = TradeFormLayout.RiskDisclosureLink(TopLevel.GetTopLevel(this) as Window);
            riskDisclosureLink.SetFontSizeKey(FontKeys.Smallest);

            var readFirstRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            readFirstRow.Children.Add(readFirstText);
            readFirstRow.Children.Add(riskDisclosureLink);

            var tipContent = new FxStackPanel();
            tipContent.HorizontalAlignment = HorizontalAlignment.Stretch;
            tipContent.SetSpacingMetric(ComponentMetricKeys.MarginXs);
            tipContent.Children.Add(tipText);
            tipContent.Children.Add(readFirstRow);
            return tipContent;
        }

        /// <summary>
        /// Public entry point that builds the standard title, with an optional help icon and
        /// dropdown glyph, and places it beside the option control.
        /// </summary>
        protected Control CreateSettingRow(string title, Control option, string? helpText = null, bool showTitleDropdownIcon = false)
        {
            return CreateSettingRow(CreateSettingTitle(title, helpText, showTitleDropdownIcon), option);
        }

        /// <summary>
        /// Fixed-height two-column grid with the title in the stretching column and the option in
        /// the auto-sized column. It overwrites the alignment of both children, so alignments set
        /// by callers do not survive.
        /// </summary>
        private Control CreateSettingRow(Control titleContent, Control option)
        {
            var grid = new FxGrid
            {
                Height = SettingRowHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));

            titleContent.HorizontalAlignment = HorizontalAlignment.Left;
            titleContent.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(titleContent, 0);
            grid.Children.Add(titleContent);

            option.HorizontalAlignment = HorizontalAlignment.Right;
            option.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(option, 1);
            grid.Children.Add(option);

            return grid;
        }

        /// <summary>
        /// The help icon is added only when helpText has visible characters, and the dropdown glyph
        /// only when requested. The glyph always comes before the help icon.
        /// </summary>
        private Control CreateSettingTitle(string title, string? helpText, bool showTitleDropdownIcon)
        {
            var titlePanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            titlePanel.SetSpacingMetric(ComponentMetricKeys.PaddingXs);
            titlePanel.Children.Add(CreateText(title, "Brush.TextPrimary", FontWeight.Medium, LineHeightKeys.Height15));
            if (showTitleDropdownIcon)
                titlePanel.Children.Add(CreateDropdownIndicatorIcon());
            if (!string.IsNullOrWhiteSpace(helpText))
                titlePanel.Children.Add(CreateHelpIcon(helpText!));
            return titlePanel;
        }

        /// <summary>
        /// Fixed 12-pixel arrow that uses the same brush in both of its states.
        /// </summary>
        private static Control CreateDropdownIndicatorIcon()
        {
            return new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconPrimary", "Brush.IconPrimary")
            {
                Width = 12,
                Height = 12,
                SizePattern = IconSizePattern.Mini,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Defaults are Normal weight, the Smallest font key and the Height15 line height. The line
        /// height is bound as a dynamic resource, so it follows theme changes.
        /// </summary>
        private static FxTextBlock CreateText(
            string text,
            string? foregroundKey,
            FontWeight? fontWeight = null,
            string? lineHeightKey = null,
            string? fontSizeKey = null)
        {
            var textBlock = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontWeight = fontWeight ?? FontWeight.Normal };
            textBlock.SetFontSizeKey(fontSizeKey ?? FontKeys.Smallest);
            textBlock.SetForegroundKey(foregroundKey);
            textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(lineHeightKey ?? LineHeightKeys.Height15));
            return textBlock;
        }

        /// <summary>
        /// The 14-pixel border around the icon gives a larger area for hover, where the tooltip
        /// shows the help text.
        /// </summary>
        private static Control CreateHelpIcon(string helpText)
        {
            var content = new GalvaRiaIcon(FigmaIconKeys.CommonHelp24,
                    "Brush.IconSecondary",
                    "Brush.IconActive")
                { SizePattern = IconSizePattern.Tiny };

            var icon = new FxBorder { Width = 14, Height = 14, Child = content, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(0) };
            icon.SetPaddingMetrics(ComponentMetricKeys.PaddingXxs, ComponentMetricKeys.PaddingXxs, ComponentMetricKeys.PaddingXxs, ComponentMetricKeys.PaddingXxs);
            ToolTip.SetTip(icon, helpText);

            return icon;
        }

        /// <summary>
        /// Small text button for quantity entries. Its size and borders come from the shared
        /// borderless style.
        /// </summary>
        private static FxButton CreateDefaultQuantityTextButton(string text)
        {
            var button = new FxButton
            {
                Content = CreateText(text, "Brush.TextPrimary", FontWeight.Normal, LineHeightKeys.Height12),
                Size = GalvaRiaControlSize.Small,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Normal
            };
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone);
            button.SetFontSizeKey(FontKeys.Smallest);

            ApplyBorderlessSettingsEntryButtonStyle(button);
            return button;
        }

        /// <summary>
        /// Small text button for price and simulation entries, built the same way as the quantity
        /// button.
        /// </summary>
        private static FxButton CreateDefaultPriceTextButton(string text)
        {
            var button = new FxButton
            {
                Content = CreateText(text, "Brush.TextPrimary", FontWeight.Normal, LineHeightKeys.Height12),
                Size = GalvaRiaControlSize.Small,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Normal
            };
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone);
            button.SetFontSizeKey(FontKeys.Smallest);

            ApplyBorderlessSettingsEntryButtonStyle(button);
            return button;
        }

        /// <summary>
        /// Border brushes are transparent in the normal, hover and pressed states, so only the
        /// background changes. Height and corner radius are recomputed when either listed token
        /// changes.
        /// </summary>
        private static void ApplyBorderlessSettingsEntryButtonStyle(FxButton button)
        {
            button.SetForegroundKey("Brush.TextPrimary");
            button.SetBackgroundKey("Brush.SurfaceButtonBase");
            button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBase"));
            button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceHover"));
            button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceActive"));
            button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.Bind(FxButton.HoverBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.Bind(FxButton.PressedBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.BindThemeTokens(() =>
            {
                double height = ThemeMetricExtension.EvaluateMetricExpression("Component.button.small.Height");
                button.Height = height;
                button.MinHeight = height;
                button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
            }, "Component.button.small.Height", ComponentMetricKeys.RadiusSm);
        }

        /// <summary>
        /// The number sets the width of the drop-down panel.
        /// </summary>
        protected static FxComboBox CreateDefaultPriceComboBox(Array items, object? selectedItem)
        {
            return SettingsControlFactory.CreatePrimaryComboBox(items, selectedItem, 136);
        }

        protected Control CreateDivider()
        {
            var divider = new FxBorder
            {
                Height = DividerHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            divider.SetBackgroundKey("Brush.Border04");
            return divider;
        }

        /// <summary>
        /// Options keep the order returned by PriceInputField, each paired with its display text.
        /// </summary>
        private static OrderTypeOption[] CreateOrderTypeOptions(bool allowMiddlePrice = true)
        {
            var priceTypes = PriceInputField.GetSelectablePriceTypes(allowMiddlePrice);
            var items = new OrderTypeOption[priceTypes.Length];
            for (int i = 0; i < priceTypes.Length; i++)
                items[i] = new OrderTypeOption(priceTypes[i], PriceInputField.GetPriceTypeDisplayText(priceTypes[i]));
            return items;
        }

        /// <summary>
        /// The setter runs first and then the save, so the draft holds the new value before it is
        /// saved.
        /// </summary>
        protected Action<bool> WithAutoSave(Action<bool> setter)
        {
            return value =>
            {
                setter(value);
                SaveDraftTradeSettings();
            };
        }

        /// <summary>
        /// Same wrapping as the bool overload, for order-type selectors.
        /// </summary>
        protected Action<OrderType> WithAutoSave(Action<OrderType> setter)
        {
            return value =>
            {
                setter(value);
                SaveDraftTradeSettings();
            };
        }

        /// <summary>
        /// The dialog edits a deep copy, so cancelling leaves Draft unchanged. When applied, the
        /// callback stores another deep copy and saves with the throwing variant. Without a hosting
        /// window the dialog opens modeless and the returned task completes right away.
        /// </summary>
        protected async Task OpenVarietyQtySettingsAsync()
        {
            var draftCopy = JsonHelper.DeepCloneOrThrow(Draft.DefaultQuantity);
            var window = new VarietyQtySettingsWindow(
                draftCopy,
                ApplyDefaultQuantitySettings)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (TopLevel.GetTopLevel(this) is Window parent)
                await window.ShowDialog(parent);
            else
                window.Show();
        }

        /// <summary>
        /// Same pattern as the variety quantity dialog, but the copy is made with
        /// CloneCloseTodaySettings instead of a JSON clone.
        /// </summary>
        protected async Task OpenCloseTodaySettingsAsync()
        {
            var draftCopy = CloneCloseTodaySettings(Draft.CloseToday);
            var window = new CloseTodaySettingsWindow(
                draftCopy,
                ApplyCloseTodaySettings)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (TopLevel.GetTopLevel(this) is Window parent)
                await window.ShowDialog(parent);
            else
                window.Show();
        }

        /// <summary>
        /// Stores a copy rather than the dialog's own object, so later edits in the dialog cannot
        /// change the draft.
        /// </summary>
        private void ApplyCloseTodaySettings(CloseTodayPrioritySettings settings)
        {
            Draft.CloseToday = CloneCloseTodaySettings(settings);
            SaveDraftTradeSettingsOrThrow();
        }

        private void ApplyDefaultQuantitySettings(TradeDefaultQuantitySettings settings)
        {
            Draft.DefaultQuantity = JsonHelper.DeepCloneOrThrow(settings);
            SaveDraftTradeSettingsOrThrow();
        }

        /// <summary>
        /// The list of priority varieties is copied into a new list, and a null list becomes an
        /// empty one.
        /// </summary>
        private static CloseTodayPrioritySettings CloneCloseTodaySettings(CloseTodayPrioritySettings settings)
        {
            return new CloseTodayPrioritySettings
            {
                Enabled = settings.Enabled,
                PriorityVarieties = settings.PriorityVarieties == null
                    ? new List<string>()
                    : new List<string>(settings.PriorityVarieties)
            };
        }

        /// <summary>
        /// Opens modal over the hosting window if there is one. Otherwise it opens modeless and the
        /// task completes at once.
        /// </summary>
        private async Task OpenSimulationSettingsWindowAsync(BrokerAccount account)
        {
            var window = new SimulationAccountSettingsWindow(account)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (TopLevel.GetTopLevel(this) is Window parent)
                await window.ShowDialog(parent);
            else
                window.Show();
        }

        /// <summary>
        /// Returns an account only when the lookup succeeds with non-blank data and the trade
        /// caller manager reports the account as existing. A missing auth service sends an empty
        /// user id to the lookup. A missing trade service or manager yields null.
        /// </summary>
        private static async Task<BrokerAccount?> ResolveLoggedInSimulationAccountAsync()
        {
            var authService = ServiceLocator.GetService<IAuthenticationService>();
            var trade = ServiceLocator.GetService<ITrade>();
            var result = await SimulateTrade.GetAccount(authService?.UserId ?? string.Empty);
            if (result.IsError || string.IsNullOrWhiteSpace(result.Data))
                return null;

            var account = new BrokerAccount
            {
                CompanyID = "MoNiSDK",
                CounterID = 1,
                AccountID = result.Data
            };
            return trade?.TradeCallerManagerService?.Exists(account) == true ? account : null;
        }

        /// <summary>
        /// Posts the toast to the UI thread, so callers on any thread can use it. The toast appears
        /// after the current work, not during the call.
        /// </summary>
        protected static void ShowTradeErrorToast(string title, string detail)
        {
            Dispatcher.UIThread.Post(() =>
                TradeToastWindow.Show(title, detail, false));
        }
    }
}
