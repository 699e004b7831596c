/*
 * Runs a fixed-size dialog for managing chart periods. The top editor adds a custom period from a
 * count and a unit. The list below shows every period with a visibility checkbox and supports
 * drag-and-drop reordering; custom periods also get inline editing and deletion. Each change is
 * applied to a working ChartPeriodSettings and a parallel _definitions list, saved through the
 * settings service right away, and then shown by RefreshList. RefreshList repopulates _periodItems
 * so the item template rebuilds every row from _selectedKey, _inlineEditingKey and the visible
 * keys. Dragging runs from per-row pointer handlers into DoDragDropAsync, whose DragOver and Drop
 * events on the list move a ghost, an insert line and then the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;
using GalvaRiaPeriodSettingsService = GalvaRia.Widgets.Chart.ChartPeriodSettingsService;
using GalvaRiaChartCustomPeriod = GalvaRia.Widgets.Chart.ChartCustomPeriod;
using Periods = GalvaRia.Model.Periods;
using System.Collections.ObjectModel;
using System.Globalization;

namespace GalvaRia.Widgets.ComboChart
{
    using ComboChartPeriodDefinition = ComboChartWidget.ComboChartPeriodDefinition;

    internal sealed class CustomPeriodSettingsWindow : GalvaRiaWindow
    {
        /// <summary>
        /// The same string is both the name of the application data format and the payload put into
        /// it. HasDragMarker accepts a drag only when both match, so drags from elsewhere are
        /// ignored by the list.
        /// </summary>
        private const string DragMarkerKey = "GalvaRia.ComboChart.Period";
        private static readonly DataFormat<string> DragMarkerFormat =
            DataFormat.CreateStringApplicationFormat(DragMarkerKey);

        private const double DialogWidth = 480;
        private const double DialogHeight = 500;
        private const double RowHeight = 32;
        private const double RowVerticalMargin = 1;
        private const double PeriodRowInnerGap = 6;
        private const double RowActionButtonSize = 20;
        private const double RowActionGlyphSize = 16;
        private const double EditorControlHeight = 30;
        private const double FooterButtonHeight = 32;
        private const double UnitComboBoxWidth = 82;
        private const double EditorInputWidth = 96;
        private const double EditorButtonWidth = 82;
        private const double EditorMessageHeight = 18;
        private const double InlineEditorWidth = 76;
        /// <summary>
        /// Pointer travel, in device-independent pixels, that a press must exceed on either axis
        /// before a row drag starts. Smaller moves are treated as a click on the row.
        /// </summary>
        private const double DragStartThreshold = 5;
        private const double InsertIndicatorHorizontalMargin = 4;
        /// <summary>
        /// Upper bound for what the count steppers accept while typing. The real per-unit limit is
        /// checked at submit time through PeriodCodec.GetMaxCustomCount.
        /// </summary>
        private const int MaxTypedPeriodCount = 999999;

        private readonly GalvaRiaPeriodSettingsService _settingsService;
        /// <summary>
        /// Working list of period definitions in display order. It is kept in step with _settings
        /// (custom periods, ordered keys) and copied into _periodItems by RefreshList.
        /// </summary>
        private readonly List<ComboChartPeriodDefinition> _definitions;
        private readonly FxComboBox _unitComboBox;
        private readonly FxNumericStepper _countStepper;
        private readonly FxButton _submitButton;
        private readonly FxButton _restoreDefaultsButton;
        private readonly FxTextBlock _messageText;
        /// <summary>
        /// Bound as the list box ItemsSource. It is cleared and refilled from _definitions on each
        /// refresh, and reordered in place by MovePeriod during a drop.
        /// </summary>
        private readonly ObservableCollection<ComboChartPeriodDefinition> _periodItems;
        private readonly ListBox _periodListBox;
        /// <summary>
        /// Canvas layered over the list box that hosts the drag ghost. It is not hit-testable, so
        /// drag events still reach the list underneath.
        /// </summary>
        private readonly FxCanvas _periodDragOverlay;
        private readonly Border _periodInsertIndicator;

        /// <summary>
        /// Working settings for the dialog. It is replaced with GetSettings or ResetToDefault
        /// results after saves that change keys, and checked by IsVisiblePeriod for every row.
        /// </summary>
        private ChartPeriodSettings _settings;
        /// <summary>
        /// Key of the custom period loaded into the top editor for updating. Null means the editor
        /// is in add mode.
        /// </summary>
        private string _editingKey;
        /// <summary>
        /// Key of the custom period whose row currently shows the inline count stepper instead of
        /// its name.
        /// </summary>
        private string _inlineEditingKey;
        /// <summary>
        /// Stepper built by CreateInlinePeriodEditor for the row being edited inline.
        /// OnInlineEditorLostFocus compares against it to ignore steppers from rows that have since
        /// been rebuilt.
        /// </summary>
        private FxNumericStepper _inlineCountStepper;
        private string _selectedKey;
        private ComboChartPeriodDefinition _draggingPeriod;
        private Control _draggingControl;
        /// <summary>
        /// The original press event is kept because DoDragDropAsync and the ghost's pointer offset
        /// both need the press that started the gesture, not the later move.
        /// </summary>
        private PointerPressedEventArgs _dragStartEvent;
        private Border _dragGhost;
        private Point _dragStartPoint;
        private Point _dragPointerOffset;
        /// <summary>
        /// True while DoDragDropAsync is running. Release and capture-lost handlers then keep the
        /// drag state, because the Drop handler still needs _draggingPeriod.
        /// </summary>
        private bool _isDragDropActive;

        /// <summary>
        /// Builds the editor controls before BuildContent places them. It then pins the window to
        /// DialogWidth x DialogHeight and works on a clone of the incoming settings. A bubbling key
        /// handler is registered with handledEventsToo set, so Escape and Enter are seen even after
        /// child controls handle them. The final RefreshList fills the list and records selectedKey
        /// as the current period.
        /// </summary>
        public CustomPeriodSettingsWindow(
            GalvaRiaPeriodSettingsService settingsService,
            ChartPeriodSettings settings,
            IReadOnlyList<ComboChartPeriodDefinition> definitions,
            string selectedKey)
            : base("周期设置", null, DialogWidth, DialogHeight)
        {
            // Unit picker; its items are UnitOption.All and the first entry is the default unit
            // for new periods.
            _unitComboBox = new FxComboBox
            {
                Width = UnitComboBoxWidth,
                Height = EditorControlHeight,
                MinHeight = EditorControlHeight,
                MaxHeight = EditorControlHeight,
                MinWidth = UnitComboBoxWidth,
                MaxWidth = UnitComboBoxWidth,
                DropDownVerticalOffset = 2,
                AlignWiderDropDownToLeftEdge = true,
                DropDownUsesOverlayLayer = false,
                Variant = FxComboBoxVariant.SecondaryMedium,
                Size = GalvaRiaControlSize.Medium,
                ItemVariant = FxItemVariant.Default,
                DisplayMemberPath = nameof(UnitOption.Text),
                ItemsSource = UnitOption.All,
                SelectedItem = UnitOption.All[0]
            };

            // Minimum 0 and AllowEmptyText let the user clear or type freely. The 1..max rule is
            // applied only when TryReadSubmittedCount runs on submit.
            _countStepper = new FxNumericStepper
            {
                Variant = FxNumericStepperVariant.Compact,
                OverlayInputSize = GalvaRiaControlSize.Medium,
                Minimum = 0,
                Maximum = MaxTypedPeriodCount,
                Value = 1,
                Step = 1,
                DecimalPlaces = 0,
                AllowEmptyText = true,
                RestrictToNumericInput = true,
                Width = EditorInputWidth,
                Height = EditorControlHeight,
                MinHeight = EditorControlHeight,
                MaxHeight = EditorControlHeight,
                VerticalAlignment = VerticalAlignment.Center
            };

            _submitButton = new FxButton
            {
                Content = "添加",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Medium,
                Width = EditorButtonWidth,
                MinWidth = EditorButtonWidth,
                Height = EditorControlHeight,
                MinHeight = EditorControlHeight,
                MaxHeight = EditorControlHeight,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            _restoreDefaultsButton = new FxButton
            {
                Content = "恢复默认",
                Variant = GalvaRiaButtonVariant.TextSecondary,
                Size = GalvaRiaControlSize.Small,
                Height = FooterButtonHeight,
                MinHeight = FooterButtonHeight,
                MaxHeight = FooterButtonHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            _messageText = new FxTextBlock { MinHeight = EditorMessageHeight, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            base.MinWidth = DialogWidth;
            base.MaxWidth = DialogWidth;
            base.MinHeight = DialogHeight;
            base.MaxHeight = DialogHeight;
            _periodItems = new ObservableCollection<ComboChartPeriodDefinition>();
            _periodListBox = new FxListBox();
            _periodDragOverlay = CreateDragOverlay();
            _periodInsertIndicator = CreateInsertIndicator();
            _settingsService = settingsService;
            // Works on its own clone, so discarded edits never touch the settings object the
            // caller passed in.
            _settings = settings.Clone();
            _definitions = definitions.ToList();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowMinimizeButton = false;
            ShowMaximizeButton = false;
            SetWindowBackgroundKey("Brush.SurfaceTertiary");
            ApplyEditorInputStyle();
            ApplyUnitComboBoxDropDownStyle();
            WindowContent = BuildContent();
            // Passing true as the last argument subscribes even to KeyDown events already marked
            // handled by inner controls such as the stepper's text box.
            AddHandler(
                KeyDownEvent,
                OnWindowShortcutKeyDown,
                RoutingStrategies.Bubble,
                true);
            RefreshList(selectedKey);
        }

        /// <summary>
        /// Lets the owner push fresh settings and definitions into an open dialog. A blank
        /// selectedKey keeps the current selection, because RefreshList ignores it.
        /// </summary>
        internal void RefreshAvailableDefinitions(
            ChartPeriodSettings settings,
            IReadOnlyList<ComboChartPeriodDefinition> definitions,
            string selectedKey)
        {
            _settings = settings.Clone();
            _definitions.Clear();
            _definitions.AddRange(definitions);
            RefreshList(selectedKey);
        }

        private void ApplyEditorInputStyle()
        {
            // The stepper's inner text box borrows the small text-box padding tokens, and the
            // combo box borrows the date-time combo box tokens, so both editors line up at the
            // same height.
            ApplyEditorInputPadding(
                _countStepper.InputTextBox,
                "avalonia.input.textBox.small");
            ApplyEditorInputPadding(
                _unitComboBox,
                "avalonia.datetime.comboBox.secondary.medium");
            ApplyEditorCornerRadius(_countStepper.InputTextBox);
            ApplyUnitComboBoxCornerRadius();
        }

        /// <summary>
        /// Builds the component's Padding.X and Padding.Y metric keys. The left edge uses the
        /// shared PaddingMd metric, while top, right and bottom take the component's own tokens.
        /// </summary>
        private static void ApplyEditorInputPadding(TemplatedControl input, string componentKey)
        {
            var paddingXKey = FxComponentThemeTokens.MetricKey(componentKey, "Padding.X");
            var paddingYKey = FxComponentThemeTokens.MetricKey(componentKey, "Padding.Y");
            input.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, paddingYKey, paddingXKey, paddingYKey);
        }

        /// <summary>
        /// Marks CornerRadius with PreserveComponentProperty, then sets it to the RadiusSm metric.
        /// BindThemeTokens re-runs the setter whenever that token changes.
        /// </summary>
        private static void ApplyEditorCornerRadius(TemplatedControl input)
        {
            FxComponentThemeBinder.PreserveComponentProperty(input, TemplatedControl.CornerRadiusProperty);
            input.BindThemeTokens(() =>
            {
                input.CornerRadius = new CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
            }, ComponentMetricKeys.RadiusSm);
        }

        /// <summary>
        /// Besides setting CornerRadius, it also writes the same radius into the combo box's
        /// resources under the component's Radius.Medium key. Template parts that read that
        /// resource then match the outer radius.
        /// </summary>
        private void ApplyUnitComboBoxCornerRadius()
        {
            var componentRadiusKey = FxComponentThemeTokens.CornerRadiusKey(
                "avalonia.datetime.comboBox.secondary.medium",
                "Radius.Medium");
            FxComponentThemeBinder.PreserveComponentProperty(_unitComboBox, TemplatedControl.CornerRadiusProperty);
            _unitComboBox.BindThemeTokens(() =>
            {
                var cornerRadius = new CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
                _unitComboBox.CornerRadius = cornerRadius;
                _unitComboBox.Resources[componentRadiusKey] = cornerRadius;
            }, ComponentMetricKeys.RadiusSm);
        }

        /// <summary>
        /// Any modifier key disables both shortcuts. Escape closes the window unless the unit
        /// drop-down is open, so the first Escape is left to close the drop-down. Enter submits
        /// only when it comes from the top count editor; the inline editor handles its own Enter.
        /// </summary>
        private void OnWindowShortcutKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (_unitComboBox.IsDropDownOpen)
                {
                    return;
                }

                Close();
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter || !IsFromCountEditor(e.Source))
            {
                return;
            }

            SubmitEditor();
            e.Handled = true;
        }

        /// <summary>
        /// True when the event source is the count stepper itself or any control nested inside it,
        /// such as its inner text box.
        /// </summary>
        private bool IsFromCountEditor(object? source)
        {
            return source is Control control &&
                (ReferenceEquals(control, _countStepper) ||
                control.FindAncestorOfType<FxNumericStepper>() is { } parentStepper &&
                ReferenceEquals(parentStepper, _countStepper));
        }

        private void ApplyUnitComboBoxDropDownStyle()
        {
            _unitComboBox.SetDropDownBackgroundKey("Brush.Menu.Background");
            _unitComboBox.SetDropDownBorderBrushKey("Brush.Border12");
            _unitComboBox.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            _unitComboBox.SetDropDownCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            _unitComboBox.SetDropDownBoxShadowKey("Shadow.Lg.BoxShadow");
        }

        /// <summary>
        /// Five rows: header, editor, divider, list area taking the remaining height, then the
        /// footer with the restore-defaults button.
        /// </summary>
        private Control BuildContent()
        {
            var layout = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
                Margin = new Thickness(16, 12),
                RowSpacing = 10
            };
            layout.SetBackgroundKey("Brush.SurfaceTertiary");

            var header = BuildEditorHeader();
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var editor = BuildEditor();
            Grid.SetRow(editor, 1);
            layout.Children.Add(editor);

            var divider = CreateDivider();
            Grid.SetRow(divider, 2);
            layout.Children.Add(divider);

            var listArea = BuildListArea();
            Grid.SetRow(listArea, 3);
            layout.Children.Add(listArea);

            var footer = BuildFooter();
            Grid.SetRow(footer, 4);
            layout.Children.Add(footer);

            return layout;
        }

        private Control BuildEditorHeader()
        {
            var header = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.VerticalAlignment = VerticalAlignment.Center;
            var title = new FxTextBlock { Text = "新增周期" };
            title.SetFontSizeKey(FontKeys.Smaller);
            title.SetForegroundKey("Brush.TextSecondary");
            header.Children.Add(title);

            var subtitle = new FxTextBlock { Text = "分钟及以上均可自定义" };
            subtitle.SetFontSizeKey(FontKeys.Smaller);
            subtitle.SetForegroundKey("Brush.TextTertiary");
            header.Children.Add(subtitle);
            return header;
        }

        /// <summary>
        /// Column widths come from the same constants used for the control widths, so the grid
        /// cells exactly fit the stepper, combo box and button. The message line spans all three
        /// columns in the second row.
        /// </summary>
        private Control BuildEditor()
        {
            var editor = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions($"{EditorInputWidth},{UnitComboBoxWidth},{EditorButtonWidth}"),
                ColumnSpacing = 12,
                RowSpacing = 2
            };

            // Changing the unit resets the stepper range and clears any red error state left by a
            // failed submit.
            _unitComboBox.SelectionChanged += (_, _) =>
            {
                UpdateCountRange();
                ClearValidationError();
            };
            _countStepper.TextChanged += (_, _) => ClearValidationError();
            _submitButton.Click += (_, _) => SubmitEditor();

            editor.Children.Add(_countStepper);

            Grid.SetColumn(_unitComboBox, 1);
            editor.Children.Add(_unitComboBox);

            Grid.SetColumn(_submitButton, 2);
            editor.Children.Add(_submitButton);

            _messageText.SetFontSizeKey(FontKeys.Smallest);
            _messageText.SetForegroundKey("Brush.TextTertiary");
            Grid.SetRow(_messageText, 1);
            Grid.SetColumnSpan(_messageText, 3);
            editor.Children.Add(_messageText);
            return editor;
        }

        /// <summary>
        /// The list box, drag overlay and insert indicator share the same grid cell, so the overlay
        /// and the 2-pixel line are drawn on top of the rows. The clipping border keeps a ghost or
        /// line from painting outside the list area.
        /// </summary>
        private Control BuildListArea()
        {
            var listArea = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 10 };

            var listHeader = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var listTitle = new FxTextBlock { Text = "显示与排序（全部周期）" };
            listTitle.SetFontSizeKey(FontKeys.Smaller);
            listTitle.SetForegroundKey("Brush.TextSecondary");
            listHeader.Children.Add(listTitle);
            var listHint = new FxTextBlock { Text = "拖动排序 · 勾选显示/隐藏" };
            listHint.SetFontSizeKey(FontKeys.Smallest);
            listHint.SetForegroundKey("Brush.TextTertiary");
            Grid.SetColumn(listHint, 1);
            listHeader.Children.Add(listHint);
            listArea.Children.Add(listHeader);

            var listShell = new FxGrid();
            listShell.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginMd);
            ConfigurePeriodListBox();
            listShell.Children.Add(_periodListBox);
            listShell.Children.Add(_periodDragOverlay);
            listShell.Children.Add(_periodInsertIndicator);

            var listBorder = new FxBorder
            {
                Child = listShell,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                ClipToBounds = true
            };
            listBorder.SetBackgroundKey("Brush.SurfaceQuinary");
            listBorder.SetBorderBrushKey("Brush.Transparent");
            Grid.SetRow(listBorder, 1);
            listArea.Children.Add(listBorder);
            return listArea;
        }

        private Control BuildFooter()
        {
            // The button's padding is zeroed so its text lines up with the left edge of the
            // content above.
            var footer = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*") };
            ConfigureRestoreDefaultsButton();
            _restoreDefaultsButton.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            _restoreDefaultsButton.Click += (_, _) => RestoreDefaultPeriodSettings();
            footer.Children.Add(_restoreDefaultsButton);
            return footer;
        }

        /// <summary>
        /// Foreground resources are derived from Brush.TextBrand at strength 0.88 normally, 1.0 on
        /// hover and 0.72 when pressed. They are rebuilt whenever that brush changes. The cast
        /// requires the theme brush to be a SolidColorBrush.
        /// </summary>
        private void ConfigureRestoreDefaultsButton()
        {
            _restoreDefaultsButton.MinWidth = 0;
            _restoreDefaultsButton.SetFontSizeKey(FontKeys.Normal);
            _restoreDefaultsButton.BindThemeTokens(() =>
            {
                var brandBrush = (SolidColorBrush)Themes.Brushes["Brush.TextBrand"];
                _restoreDefaultsButton.Resources[
                        FxComponentThemeTokens.BrushKey(
                            "button.text.secondary",
                            "foreground")] =
                    brandBrush.OfStrength(0.88);
                _restoreDefaultsButton.Resources[
                        FxComponentThemeTokens.BrushKey(
                            "button.text.secondary",
                            "hoverForeground")] =
                    brandBrush.OfStrength(1.0);
                _restoreDefaultsButton.Resources[
                        FxComponentThemeTokens.BrushKey(
                            "button.text.secondary",
                            "pressedForeground")] =
                    brandBrush.OfStrength(0.72);
            }, "Brush.TextBrand");
        }

        /// <summary>
        /// The line is top-aligned and moved vertically through its top margin by
        /// ShowInsertIndicator. It stays hidden until a drag passes over the list.
        /// </summary>
        private static Border CreateInsertIndicator()
        {
            var indicator = new Border
            {
                Height = 2,
                IsHitTestVisible = false,
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(InsertIndicatorHorizontalMargin, 0)
            };
            indicator.SetBackgroundKey("Brush.BrandPrimary");
            return indicator;
        }

        private static FxCanvas CreateDragOverlay()
        {
            return new FxCanvas
            {
                IsHitTestVisible = false,
                ZIndex = 10
            };
        }

        /// <summary>
        /// The negative horizontal margin cancels the 16-pixel side margin of the outer layout, so
        /// the divider runs the full width of the window.
        /// </summary>
        private static FxBorder CreateDivider()
        {
            var divider = new FxBorder
            {
                Height = 1,
                Margin = new Thickness(-16, 0)
            };
            divider.SetBackgroundKey("Brush.Divider08");
            return divider;
        }

        /// <summary>
        /// Returns early if ItemsSource is already set, so handlers and styles are attached only
        /// once. Each row is rebuilt from current state when containers are created; a null item
        /// yields an empty Border. The pointer and drag handlers pass true to also receive events
        /// that rows or inner controls have already handled.
        /// </summary>
        private void ConfigurePeriodListBox()
        {
            if (_periodListBox.ItemsSource is not null)
            {
                return;
            }

            _periodListBox.ItemsSource = _periodItems;
            _periodListBox.ItemTemplate = new FuncDataTemplate<ComboChartPeriodDefinition>((item, _) =>
            {
                return item is null
                    ? new Border()
                    : CreatePeriodRow(item, IsVisiblePeriod(item.Key), false, _selectedKey);
            });
            _periodListBox.SetBackgroundKey("Brush.Transparent");
            _periodListBox.BorderThickness = new Thickness(0);
            _periodListBox.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);

            ConfigureCompactListBoxItemStyle(_periodListBox);
            DragDrop.SetAllowDrop(_periodListBox, true);

            _periodListBox.AddHandler(
                PointerPressedEvent,
                OnPeriodListPointerPressed,
                RoutingStrategies.Bubble,
                true);
            _periodListBox.AddHandler(
                DragDrop.DragOverEvent,
                OnPeriodListDragOver,
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                true);
            _periodListBox.AddHandler(
                DragDrop.DropEvent,
                OnPeriodListDrop,
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                true);
        }

        /// <summary>
        /// Forces every ListBoxItem state (normal, hover, selected, and selected while hovered) and
        /// its ContentPresenter to a transparent background with zero padding. The row Border
        /// created by CreatePeriodRow is then the only thing drawing hover and active colours.
        /// </summary>
        private static void ConfigureCompactListBoxItemStyle(ListBox listBox)
        {
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0.0),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"))
                }
            });
        }

        /// <summary>
        /// A blank selectedKey leaves _selectedKey unchanged. Clearing and refilling _periodItems
        /// makes the list box regenerate containers, so the item template rebuilds each row. That
        /// is how changes to visibility, the current marker and inline editing become visible. It
        /// also recomputes whether restore-defaults is enabled.
        /// </summary>
        private void RefreshList(string? selectedKey)
        {
            if (!string.IsNullOrWhiteSpace(selectedKey))
            {
                _selectedKey = selectedKey;
            }

            _periodItems.Clear();
            for (var i = 0; i < _definitions.Count; i++)
            {
                _periodItems.Add(_definitions[i]);
            }
            UpdateRestoreDefaultsButtonState();
        }

        /// <summary>
        /// The scroll is posted at Loaded priority so that it runs after the list has created
        /// containers for items just added by RefreshList. An unknown key does nothing.
        /// </summary>
        private void ScrollPeriodIntoView(string key)
        {
            var item = _periodItems.FirstOrDefault(period =>
                string.Equals(period.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _periodListBox.ScrollIntoView(item),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Keys are matched ignoring case, as everywhere in this window.
        /// </summary>
        private bool IsVisiblePeriod(string key)
        {
            return _settings.VisibleKeys.Any(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The checkbox is disabled for the only visible period, so the last one cannot be
        /// unchecked. Edit and delete buttons are created hidden and disabled for built-in periods.
        /// A custom period that is the only visible one keeps a greyed delete button with a
        /// tooltip. The actions panel starts non-hit-testable until ApplyPeriodRowActionState
        /// activates it.
        /// </summary>
        private Control CreatePeriodRow(ComboChartPeriodDefinition definition, bool isVisible, bool isDragging, string selectedKey)
        {
            var isInlineEditing = string.Equals(_inlineEditingKey, definition.Key, StringComparison.OrdinalIgnoreCase);
            var isOnlyVisible = isVisible && IsOnlyVisiblePeriod(definition.Key);
            var row = new FxGrid { Height = RowHeight, ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = PeriodRowInnerGap, VerticalAlignment = VerticalAlignment.Center };
            row.SetBackgroundKey("Brush.Transparent");

            var checkBox = new FxCheckBox { IsChecked = isVisible, IsEnabled = !isOnlyVisible, VerticalAlignment = VerticalAlignment.Center };
            checkBox.IsCheckedChanged += (_, _) => SetVisible(definition.Key, checkBox.IsChecked == true);
            row.Children.Add(checkBox);

            // A row whose key matches _inlineEditingKey shows a count stepper in place of its
            // name. That editor is created as a side effect of building the row.
            Control nameControl = isInlineEditing
                ? CreateInlinePeriodEditor(definition)
                : CreatePeriodNameText(definition, selectedKey);
            Grid.SetColumn(nameControl, 1);
            row.Children.Add(nameControl);

            // While inline editing, the edit button turns into a confirm button that submits the
            // inline value; otherwise it starts inline editing for this row.
            var editButton = CreateIconButton(
                isInlineEditing ? FigmaIconKeys.CommonChecked24 : FigmaIconKeys.CommonEdit24,
                isInlineEditing ? "完成" : "行内编辑",
                isInlineEditing ? () => SubmitInlineEdit(definition) : () => BeginInlineEdit(definition),
                !definition.IsCustom);
            var deleteButton = CreateIconButton(FigmaIconKeys.CommonDelete24, "删除", () => DeleteCustom(definition), !definition.IsCustom);
            if (definition.IsCustom && isOnlyVisible)
            {
                deleteButton.IsEnabled = false;
                deleteButton.IconFillColorKey = "Brush.IconDisable";
                ToolTip.SetTip(deleteButton, "至少保留一个显示周期");
            }
            var dragHandle = CreateDragHandle();
            var actionsHost = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = false
            };
            actionsHost.Children.Add(editButton);
            actionsHost.Children.Add(deleteButton);
            actionsHost.Children.Add(dragHandle);
            actionsHost.SetSpacingMetric(ComponentMetricKeys.GapXs);
            Grid.SetColumn(actionsHost, 1);
            row.Children.Add(actionsHost);

            var rowBlock = new Border
            {
                Height = RowHeight,
                Margin = new Thickness(0, RowVerticalMargin),
                Child = row,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                ClipToBounds = true
            };
            rowBlock.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingNone);
            rowBlock.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            rowBlock.SetBorderBrushKey("Brush.Transparent");
            ApplyPeriodRowVisualState(rowBlock, dragHandle, editButton, deleteButton, actionsHost, definition.IsCustom, isDragging || isInlineEditing, isDragging);

            // Hover shows the row as active with its drag handle. On exit, the row stays active
            // only if it is the row being dragged or edited inline.
            rowBlock.PointerEntered += (_, _) => ApplyPeriodRowVisualState(rowBlock, dragHandle, editButton, deleteButton, actionsHost, definition.IsCustom, true, true);
            rowBlock.PointerExited += (_, _) =>
            {
                var isActive = IsDraggingPeriod(definition.Key);
                ApplyPeriodRowVisualState(rowBlock, dragHandle, editButton, deleteButton, actionsHost, definition.IsCustom, isActive || isInlineEditing, isActive);
            };
            // Presses are routed to the shared drag handlers with this row and its definition.
            // Move, release and capture-lost use the sender as the row.
            rowBlock.PointerPressed += (_, e) => OnPeriodPointerPressed(rowBlock, definition, e);
            rowBlock.PointerMoved += OnPeriodPointerMoved;
            rowBlock.PointerReleased += OnPeriodPointerReleased;
            rowBlock.PointerCaptureLost += OnPeriodPointerCaptureLost;

            return rowBlock;
        }

        /// <summary>
        /// The row whose key equals selectedKey gets a suffix appended to its text marking it as
        /// the current period.
        /// </summary>
        private Control CreatePeriodNameText(ComboChartPeriodDefinition definition, string selectedKey)
        {
            var text = new FxTextBlock
            {
                Text = string.Equals(definition.Key, selectedKey, StringComparison.OrdinalIgnoreCase)
                    ? $"{definition.Text}（当前）"
                    : definition.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            text.SetFontSizeKey(FontKeys.Smaller);
            text.SetForegroundKey("Brush.TextPrimary");
            return text;
        }

        /// <summary>
        /// Keys that TryCreateCustomPeriodFromKey cannot parse fall back to plain text. Otherwise
        /// the stepper starts at the period's current count and the unit is shown as fixed text,
        /// since inline edits change only the count. Enter and loss of focus both submit. Once
        /// attached, the stepper takes focus with its text selected.
        /// </summary>
        private Control CreateInlinePeriodEditor(ComboChartPeriodDefinition definition)
        {
            if (!GalvaRiaPeriodSettingsService.TryCreateCustomPeriodFromKey(definition.Key, out var period))
            {
                return CreatePeriodNameText(definition, _selectedKey);
            }

            var editor = new FxNumericStepper
            {
                Variant = FxNumericStepperVariant.Compact,
                OverlayInputSize = GalvaRiaControlSize.Medium,
                Minimum = 0,
                Maximum = MaxTypedPeriodCount,
                Value = period.Count,
                Step = 1,
                DecimalPlaces = 0,
                AllowEmptyText = true,
                RestrictToNumericInput = true,
                Width = InlineEditorWidth,
                Height = 28,
                MinHeight = 28,
                MaxHeight = 28,
                VerticalAlignment = VerticalAlignment.Center
            };
            editor.TextChanged += (_, _) => ClearValidationError();
            editor.AddHandler(
                KeyDownEvent,
                (_, e) => OnInlineEditorKeyDown(definition, e),
                RoutingStrategies.Bubble,
                true);
            editor.AddHandler(
                LostFocusEvent,
                (_, _) => OnInlineEditorLostFocus(definition, editor),
                RoutingStrategies.Bubble,
                true);
            editor.AttachedToVisualTree += (_, _) =>
            {
                editor.Focus();
                editor.SelectAllText();
            };
            _inlineCountStepper = editor;

            var unitText = new FxTextBlock
            {
                Text = GetUnitText(period.Unit),
                VerticalAlignment = VerticalAlignment.Center
            };
            unitText.SetFontSizeKey(FontKeys.Smaller);
            unitText.SetForegroundKey("Brush.TextSecondary");

            var host = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            host.Children.Add(editor);
            host.Children.Add(unitText);
            return host;
        }

        /// <summary>
        /// Fully transparent and non-hit-testable; ApplyPeriodRowActionState only changes its
        /// opacity, so the whole row remains the drag surface.
        /// </summary>
        private static Border CreateDragHandle()
        {
            var glyph = new GalvaRiaIcon
            {
                IconKey = FigmaIconKeys.CommonDragHandle24,
                FillColorKey = "Brush.IconSecondary",
                Width = RowActionGlyphSize,
                Height = RowActionGlyphSize,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return new Border
            {
                Width = RowActionButtonSize,
                Height = RowActionButtonSize,
                Child = glyph,
                IsHitTestVisible = false,
                Opacity = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
        }

        /// <summary>
        /// A disabled button is also hidden, so built-in rows show no edit or delete actions at
        /// all.
        /// </summary>
        private FxButton CreateIconButton(string iconKey, string tooltip, Action action, bool disabled)
        {
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                Size = GalvaRiaControlSize.Medium,
                IconKey = iconKey,
                IconSize = RowActionGlyphSize,
                IconFillColorKey = disabled
                    ? "Brush.IconDisable"
                    : "Brush.IconSecondary",
                IsIconHighlightEnabled = false,
                Width = RowActionButtonSize,
                Height = RowActionButtonSize,
                MinWidth = RowActionButtonSize,
                MinHeight = RowActionButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                IsEnabled = !disabled,
                IsVisible = !disabled
            };
            button.Click += (_, _) => action();
            ConfigurePeriodRowActionButton(button, true);
            ToolTip.SetTip(button, tooltip);
            return button;
        }

        /// <summary>
        /// With hover background enabled, hover and press use surface brushes while borders stay
        /// transparent. Brushes are rebound when the listed theme keys change. Focusable is false,
        /// so clicking the button does not move keyboard focus onto it.
        /// </summary>
        private static void ConfigurePeriodRowActionButton(FxButton button, bool enableHoverBackground)
        {
            button.BindThemeTokens(() =>
            {
                var transparentBrush = Themes.Brushes["Brush.Transparent"];
                var hoverBrush = enableHoverBackground
                    ? Themes.Brushes["Brush.SurfaceHover"]
                    : transparentBrush;
                var pressedBrush = enableHoverBackground
                    ? Themes.Brushes["Brush.Interactive.PressedSurface"]
                    : transparentBrush;

                button.NormalBackground = transparentBrush;
                button.HoverBackground = hoverBrush;
                button.PressedBackground = pressedBrush;
                button.NormalBorderBrush = transparentBrush;
                button.HoverBorderBrush = transparentBrush;
                button.PressedBorderBrush = transparentBrush;
                button.NormalForeground = Themes.Brushes["Brush.IconSecondary"];
                button.HoverForeground = Themes.Brushes["Brush.IconSecondary"];
            }, "Brush.Transparent", "Brush.SurfaceHover", "Brush.Interactive.PressedSurface", "Brush.IconSecondary");

            button.Focusable = false;
            button.CornerRadius = new CornerRadius(4);
        }

        private static void ApplyPeriodRowVisualState(
            Border rowBlock,
            Border dragHandle,
            FxButton editButton,
            FxButton deleteButton,
            FxStackPanel actionsHost,
            bool isCustom,
            bool isActive,
            bool showDragHandle)
        {
            rowBlock.SetBackgroundKey(isActive
                ? "Brush.SurfaceHover"
                : "Brush.SurfaceQuaternary");
            ApplyPeriodRowActionState(dragHandle, editButton, deleteButton, actionsHost, isCustom, isActive, showDragHandle);
        }

        /// <summary>
        /// Edit and delete become visible and clickable only when the row is active and custom. The
        /// actions panel takes hits whenever the row is active. The drag handle's visibility is
        /// controlled separately through showDragHandle.
        /// </summary>
        private static void ApplyPeriodRowActionState(
            Border dragHandle,
            FxButton editButton,
            FxButton deleteButton,
            FxStackPanel actionsHost,
            bool isCustom,
            bool isActive,
            bool showDragHandle)
        {
            dragHandle.Opacity = showDragHandle ? 1 : 0;
            var showActions = isActive && isCustom ? 1 : 0;
            editButton.Opacity = showActions;
            deleteButton.Opacity = showActions;
            actionsHost.IsHitTestVisible = isActive;
            editButton.IsHitTestVisible = isActive && isCustom;
            deleteButton.IsHitTestVisible = isActive && isCustom;
        }

        private bool IsDraggingPeriod(string periodKey)
        {
            return _draggingPeriod is not null && string.Equals(periodKey, _draggingPeriod.Key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the unit (defaulting to minutes if nothing is selected) and a count in 1..max for
        /// that unit. It builds the custom period and asks the service to validate it, excluding
        /// _editingKey from duplicate checks. Add mode appends to CustomPeriods, OrderedKeys and
        /// _definitions but not to VisibleKeys. Update mode renames the period everywhere through
        /// ReplaceCustomPeriod. After saving, settings are reloaded from the service, the editor
        /// returns to add mode, and the list is refreshed and scrolled to the new key.
        /// </summary>
        private void SubmitEditor()
        {
            var unit = (_unitComboBox.SelectedItem as UnitOption)?.Unit ?? PeriodTypes.Minute;
            if (!TryReadSubmittedCount(unit, out var count, out var validationError))
            {
                ShowValidationError(validationError);
                return;
            }

            var period = ChartPeriodSettingsService.CreateCustomPeriod(unit, count);
            var editingKey = _editingKey;
            var validation = _settingsService.ValidateCustomPeriod(period, _settings.CustomPeriods, editingKey);
            if (validation is not null)
            {
                ShowValidationError(validation);
                return;
            }

            _countStepper.IsError = false;
            // A successful top-editor submit also ends any inline edit, so the rebuilt list shows
            // plain names.
            _inlineEditingKey = null;
            _inlineCountStepper = null;
            var isAdding = string.IsNullOrWhiteSpace(editingKey);
            // Selection moves to the new key only when the period being updated was the current
            // one; adding never changes the selection.
            var selectionFollowsSubmission = !isAdding && string.Equals(_selectedKey, editingKey, StringComparison.OrdinalIgnoreCase);
            if (isAdding)
            {
                _settings.CustomPeriods.Add(period);
                _settings.OrderedKeys.Add(period.Key);
                _definitions.Add(new ComboChartPeriodDefinition(
                    period.Name,
                    ChartPeriodSettingsService.ToPeriod(period),
                    false,
                    false,
                    true));
                _settingsService.SaveSettings(_settings);
            }
            else
            {
                ReplaceCustomPeriod(editingKey!, period);
                // The save call gets both the old and new key, so the service can carry the rename
                // into whatever it tracks by key.
                _settingsService.SaveSettings(_settings, editingKey, period.Key);
            }

            // Reloads the saved settings so the working copy matches what the service now holds,
            // rather than the locally edited instance.
            _settings = _settingsService.GetSettings();
            _editingKey = null;
            _submitButton.Content = "添加";
            ShowMessage(isAdding ? "已新增" : "已更新");
            var selectedKey = selectionFollowsSubmission ? period.Key : _selectedKey;
            RefreshList(selectedKey);
            ScrollPeriodIntoView(period.Key);
        }

        /// <summary>
        /// Replaces the period in CustomPeriods if present and rewrites every matching key in
        /// OrderedKeys and VisibleKeys. The definition keeps its position in the list, and its
        /// display text comes from the new period's name.
        /// </summary>
        private void ReplaceCustomPeriod(string oldKey, GalvaRiaChartCustomPeriod period)
        {
            var index = _settings.CustomPeriods.FindIndex(item =>
                string.Equals(item.Key, oldKey, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _settings.CustomPeriods[index] = period;
            }

            ReplaceKey(_settings.OrderedKeys, oldKey, period.Key);
            ReplaceKey(_settings.VisibleKeys, oldKey, period.Key);

            var definitionIndex = _definitions.FindIndex(item =>
                string.Equals(item.Key, oldKey, StringComparison.OrdinalIgnoreCase));
            if (definitionIndex >= 0)
            {
                _definitions[definitionIndex] = new ComboChartPeriodDefinition(
                    period.Name,
                    ChartPeriodSettingsService.ToPeriod(period),
                    false,
                    false,
                    true);
            }
        }

        /// <summary>
        /// Rewrites every case-insensitive match, not just the first. For example, [a, B, b] with
        /// oldKey "b" and newKey "c" becomes [a, c, c].
        /// </summary>
        private static void ReplaceKey(List<string> keys, string oldKey, string newKey)
        {
            for (var i = 0; i < keys.Count; i++)
            {
                if (string.Equals(keys[i], oldKey, StringComparison.OrdinalIgnoreCase))
                {
                    keys[i] = newKey;
                }
            }
        }

        /// <summary>
        /// Loads a custom period into the top editor for updating and ends any inline edit. Keys
        /// that do not parse as custom periods are ignored. UnitOption.All must contain the parsed
        /// unit, since First throws when nothing matches.
        /// </summary>
        private void BeginEdit(ComboChartPeriodDefinition definition)
        {
            _inlineEditingKey = null;
            _inlineCountStepper = null;
            if (!GalvaRiaPeriodSettingsService.TryCreateCustomPeriodFromKey(definition.Key, out var period))
            {
                return;
            }

            _editingKey = definition.Key;
            _submitButton.Content = "更新";
            _unitComboBox.SelectedItem = UnitOption.All.First(item => item.Unit == period.Unit);
            UpdateCountRange();
            _countStepper.Value = period.Count;
            _countStepper.IsError = false;
            ShowMessage(string.Empty);
        }

        /// <summary>
        /// Built-in periods and the only visible period are refused. Otherwise the key is removed
        /// from custom periods, ordered keys, visible keys and definitions. Editor or inline states
        /// pointing at it are reset. Selection falls back through
        /// ResolveSelectedKeyAfterSettingsChange if the deleted period was current.
        /// </summary>
        private void DeleteCustom(ComboChartPeriodDefinition definition)
        {
            if (!definition.IsCustom)
            {
                return;
            }

            if (IsOnlyVisiblePeriod(definition.Key))
            {
                return;
            }

            _settings.CustomPeriods.RemoveAll(item => string.Equals(item.Key, definition.Key, StringComparison.OrdinalIgnoreCase));
            _settings.OrderedKeys.RemoveAll(key => string.Equals(key, definition.Key, StringComparison.OrdinalIgnoreCase));
            _settings.VisibleKeys.RemoveAll(key => string.Equals(key, definition.Key, StringComparison.OrdinalIgnoreCase));
            _definitions.RemoveAll(item => string.Equals(item.Key, definition.Key, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(_editingKey, definition.Key, StringComparison.OrdinalIgnoreCase))
            {
                ResetEditorToAddMode();
            }

            if (string.Equals(_inlineEditingKey, definition.Key, StringComparison.OrdinalIgnoreCase))
            {
                _inlineEditingKey = null;
                _inlineCountStepper = null;
            }
            _settingsService.SaveSettings(_settings);
            var selectedKey = ResolveSelectedKeyAfterSettingsChange(_selectedKey);
            ShowMessage("已删除");
            RefreshList(selectedKey);
        }

        /// <summary>
        /// Hiding the only visible period is refused, which backs up the disabled checkbox.
        /// Removing all matches before adding keeps at most one copy of the key in VisibleKeys
        /// however often the box is toggled.
        /// </summary>
        private void SetVisible(string key, bool visible)
        {
            if (!visible && IsOnlyVisiblePeriod(key))
            {
                return;
            }

            _settings.VisibleKeys.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
            if (visible)
            {
                _settings.VisibleKeys.Add(key);
            }
            _settingsService.SaveSettings(_settings);
            var selectedKey = ResolveSelectedKeyAfterSettingsChange(_selectedKey);
            RefreshList(selectedKey);
        }

        /// <summary>
        /// Counts visible periods among _definitions only and stops at the second one. A visible
        /// key with no definition does not count. For example, visible keys [day, x] with
        /// definitions [day, week] make day the only visible period.
        /// </summary>
        private bool IsOnlyVisiblePeriod(string key)
        {
            if (!IsVisiblePeriod(key))
            {
                return false;
            }

            var visibleCount = 0;
            foreach (var definition in _definitions)
            {
                if (IsVisiblePeriod(definition.Key))
                {
                    visibleCount++;
                    if (visibleCount > 1)
                    {
                        return false;
                    }
                }
            }

            return visibleCount == 1;
        }

        /// <summary>
        /// Starts a drag once a captured left-button press has moved at least DragStartThreshold on
        /// either axis; a move of 3 by 4 stays a click, while 0 by 5 starts the drag. If the button
        /// is released unseen, the press state is dropped. The drag carries only the marker item;
        /// the row itself comes from _draggingPeriod. The finally block always restores the visuals
        /// and clears state, including when DoDragDropAsync throws.
        /// </summary>
        private async void OnPeriodPointerMoved(object? sender, PointerEventArgs e)
        {
            if (sender is not Control captureControl
                || _isDragDropActive
                || _draggingPeriod is null
                || _draggingControl is null
                || _dragStartEvent is null)
            {
                return;
            }

            var properties = e.GetCurrentPoint(captureControl).Properties;
            if (!properties.IsLeftButtonPressed)
            {
                ClearPeriodDragState(captureControl, e.Pointer);
                return;
            }

            var currentPoint = e.GetPosition(captureControl);
            var delta = currentPoint - _dragStartPoint;
            if (Math.Abs(delta.X) < DragStartThreshold && Math.Abs(delta.Y) < DragStartThreshold)
            {
                return;
            }

            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(DragMarkerFormat, DragMarkerKey));
            try
            {
                _isDragDropActive = true;
                BeginDragVisual(_draggingControl, _draggingPeriod, _dragStartEvent);
                await DragDrop.DoDragDropAsync(_dragStartEvent, data, DragDropEffects.Move);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CustomPeriodSettingsWindow] Period drag failed: {ex}");
            }
            finally
            {
                ResetDragVisualState();
                ClearPeriodDragState(captureControl, e.Pointer);
            }
        }

        /// <summary>
        /// Presses that land on buttons, toggles, text boxes or steppers inside the row are left to
        /// those controls. A left press records the row, its definition, the press event and the
        /// local start point, then captures the pointer so moves outside the row keep arriving
        /// here.
        /// </summary>
        private void OnPeriodPointerPressed(
            Control rowBlock,
            ComboChartPeriodDefinition definition,
            PointerPressedEventArgs e)
        {
            if (IsInteractiveDragSource(e.Source)
                || !e.GetCurrentPoint(rowBlock).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _draggingPeriod = definition;
            _draggingControl = rowBlock;
            _dragStartEvent = e;
            _dragStartPoint = e.GetPosition(rowBlock);
            e.Pointer.Capture(rowBlock);
        }

        private static bool IsInteractiveDragSource(object? source)
        {
            return source is Control control
                && (control.FindAncestorOfType<Button>() is not null
                    || control.FindAncestorOfType<ToggleButton>() is not null
                    || control.FindAncestorOfType<TextBox>() is not null
                    || control.FindAncestorOfType<FxNumericStepper>() is not null);
        }

        /// <summary>
        /// The period is read before state is cleared. When no drag-drop ran, the release counts as
        /// a click and selects the row for editing. After a real drag, _isDragDropActive makes this
        /// null, so no selection happens.
        /// </summary>
        private void OnPeriodPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            var draggingPeriod = _isDragDropActive ? null : _draggingPeriod;
            if (sender is Control captureControl)
            {
                // Passing false keeps the drag fields intact if a drag-drop is in progress; only
                // the pointer capture is released.
                ClearPeriodDragState(captureControl, e.Pointer, false);
            }

            if (draggingPeriod is not null)
            {
                ApplyPeriodRowSelection(draggingPeriod);
                e.Handled = true;
            }
        }

        private void OnPeriodPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (sender is Control captureControl)
            {
                ClearPeriodDragState(captureControl, null, false);
            }
        }

        /// <summary>
        /// Ignores drags without this window's marker. Otherwise it moves the ghost to follow the
        /// pointer, places the insert line at the computed drop index, and reports a Move effect.
        /// </summary>
        private void OnPeriodListDragOver(object? sender, DragEventArgs e)
        {
            if (sender is not ListBox listBox || !HasDragMarker(e))
            {
                return;
            }

            UpdateDragGhost(listBox, e.GetPosition(listBox));
            ShowInsertIndicator(listBox, GetDropIndex(listBox, e));
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Reorders only when a drag started in this window is still recorded. The final drag state
        /// is cleared by the finally block in OnPeriodPointerMoved.
        /// </summary>
        private void OnPeriodListDrop(object? sender, DragEventArgs e)
        {
            var hasDragMarker = HasDragMarker(e);
            if (sender is not ListBox listBox || _draggingPeriod is null || !hasDragMarker)
            {
                return;
            }

            var dropIndex = GetDropIndex(listBox, e);
            MovePeriod(_draggingPeriod, dropIndex);
            ResetDragVisualState();
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// targetIndex counts positions before the source item is removed, so it is shifted down by
        /// one when moving an item further down. For example, with [A, B, C, D], dropping A at
        /// index 3 removes it to give [B, C, D], lowers the target to 2 and yields [B, C, A, D].
        /// The new order is then merged into settings and saved.
        /// </summary>
        private void MovePeriod(ComboChartPeriodDefinition item, int targetIndex)
        {
            var sourceIndex = _periodItems.IndexOf(item);
            if (sourceIndex < 0)
            {
                return;
            }

            _periodItems.RemoveAt(sourceIndex);
            if (sourceIndex < targetIndex)
            {
                targetIndex--;
            }

            targetIndex = Math.Clamp(targetIndex, 0, _periodItems.Count);
            _periodItems.Insert(targetIndex, item);
            SyncDefinitionOrderFromItems();
            _settingsService.SaveSettings(_settings);
            UpdateRestoreDefaultsButtonState();
        }

        /// <summary>
        /// Makes _definitions match the displayed order, then folds that order into
        /// _settings.OrderedKeys, keeping the slots of keys this window does not list.
        /// </summary>
        private void SyncDefinitionOrderFromItems()
        {
            _definitions.Clear();
            _definitions.AddRange(_periodItems);
            ApplyDefinitionOrderToSettings();
        }

        /// <summary>
        /// Records where inside the row the pointer was pressed, so the ghost keeps that offset
        /// while following the pointer. It fades the source row to 35% opacity and places a
        /// row-sized ghost over the row's current position in list coordinates.
        /// </summary>
        private void BeginDragVisual(
            Control sourceControl,
            ComboChartPeriodDefinition item,
            PointerPressedEventArgs startEvent)
        {
            _dragPointerOffset = startEvent.GetPosition(sourceControl);
            _dragGhost = BuildDragGhost(
                item,
                sourceControl.Bounds.Width,
                sourceControl.Bounds.Height);
            sourceControl.Opacity = 0.35;
            _periodDragOverlay.Children.Add(_dragGhost);

            var sourceBounds = sourceControl.TranslatePoint(new Point(0, 0), _periodListBox);
            if (sourceBounds.HasValue)
            {
                SetDragGhostPosition(sourceBounds.Value.X, sourceBounds.Value.Y);
            }
        }

        private Border BuildDragGhost(ComboChartPeriodDefinition item, double width, double height)
        {
            var text = new FxTextBlock
            {
                Text = item.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            text.SetFontSizeKey(FontKeys.Smaller);
            text.SetForegroundKey("Brush.TextPrimary");

            var ghost = new FxBorder
            {
                Width = width,
                Height = height,
                IsHitTestVisible = false,
                Child = text,
                ZIndex = 20
            };
            ghost.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingNone);
            ghost.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            ghost.SetBackgroundKey("Brush.SurfaceHover");
            ghost.SetBorderBrushKey("Brush.Border12");
            return ghost;
        }

        /// <summary>
        /// Adds the ghost back to the overlay if it is missing, then positions it so the pressed
        /// point stays under the pointer.
        /// </summary>
        private void UpdateDragGhost(ListBox listBox, Point pointer)
        {
            if (_dragGhost is null)
            {
                return;
            }

            if (!_periodDragOverlay.Children.Contains(_dragGhost))
            {
                _periodDragOverlay.Children.Add(_dragGhost);
            }

            SetDragGhostPosition(pointer.X - _dragPointerOffset.X, pointer.Y - _dragPointerOffset.Y);
        }

        /// <summary>
        /// Clamps the ghost inside the list box. With a 400-wide list and a 300-wide ghost, left
        /// ranges over 0..100. Before the list has a size, only negative positions are clamped to
        /// zero.
        /// </summary>
        private void SetDragGhostPosition(double desiredLeft, double desiredTop)
        {
            if (_dragGhost is null)
            {
                return;
            }

            var maxLeft = _periodListBox.Bounds.Width > 0
                ? Math.Max(0, _periodListBox.Bounds.Width - _dragGhost.Width)
                : Math.Max(0, desiredLeft);
            var maxTop = _periodListBox.Bounds.Height > 0
                ? Math.Max(0, _periodListBox.Bounds.Height - _dragGhost.Height)
                : Math.Max(0, desiredTop);
            Canvas.SetLeft(_dragGhost, Math.Clamp(desiredLeft, 0, maxLeft));
            Canvas.SetTop(_dragGhost, Math.Clamp(desiredTop, 0, maxTop));
        }

        private void ShowInsertIndicator(ListBox listBox, int insertIndex)
        {
            var top = GetInsertIndicatorY(listBox, insertIndex);
            // Subtracting 1 centres the 2-pixel line on the row boundary; the top margin never
            // goes below zero.
            _periodInsertIndicator.Margin = new Thickness(InsertIndicatorHorizontalMargin, Math.Max(0, top - 1), InsertIndicatorHorizontalMargin, 0);
            _periodInsertIndicator.IsVisible = true;
        }

        /// <summary>
        /// Insert positions past the end use the bottom edge of the last row, and other positions
        /// use the top edge of that row. Without items, a container or a translatable position, a
        /// fixed offset of 4 is returned.
        /// </summary>
        private double GetInsertIndicatorY(ListBox listBox, int insertIndex)
        {
            var count = listBox.ItemCount;
            if (count <= 0)
            {
                return 4;
            }

            var index = Math.Clamp(insertIndex, 0, count - 1);
            var container = listBox.ContainerFromIndex(index);
            if (container is null)
            {
                return 4;
            }

            var bounds = container.TranslatePoint(new Point(0, 0), listBox);
            if (!bounds.HasValue)
            {
                return 4;
            }

            return insertIndex < count
                ? bounds.Value.Y
                : bounds.Value.Y + container.Bounds.Height;
        }

        /// <summary>
        /// Returns the first row whose vertical centre lies below the pointer, or the item count
        /// when the pointer is below every centre. With 34-high rows starting at 0 and a pointer at
        /// y=50, row 0 (centre 17) is passed and row 1 (centre 51) gives index 1. Rows without a
        /// realised container are skipped.
        /// </summary>
        private int GetDropIndex(ListBox listBox, DragEventArgs e)
        {
            var count = listBox.ItemCount;
            if (count <= 0)
            {
                return 0;
            }

            var point = e.GetPosition(listBox);
            for (var i = 0; i < count; i++)
            {
                var container = listBox.ContainerFromIndex(i);
                if (container is null)
                {
                    continue;
                }

                var bounds = container.TranslatePoint(new Point(0, 0), listBox);
                if (!bounds.HasValue)
                {
                    continue;
                }

                var centerY = bounds.Value.Y + container.Bounds.Height * 0.5;
                if (point.Y < centerY)
                {
                    return i;
                }
            }

            return count;
        }

        /// <summary>
        /// Hides the insert line, removes the ghost from whichever panel holds it, and restores the
        /// dragged row's opacity. The row reference itself is left for ClearPeriodDragState.
        /// </summary>
        private void ResetDragVisualState()
        {
            _periodInsertIndicator.IsVisible = false;
            if (_dragGhost?.Parent is Panel overlayHost)
            {
                overlayHost.Children.Remove(_dragGhost);
            }

            if (_draggingControl is not null)
            {
                _draggingControl.Opacity = 1;
            }

            _dragGhost = null;
        }

        /// <summary>
        /// Releases the pointer capture only if this control holds it. When clearActiveDrag is
        /// false and a drag-drop is running, the recorded drag fields are kept for the drop
        /// handler.
        /// </summary>
        private void ClearPeriodDragState(Control control, IPointer? pointer, bool clearActiveDrag = true)
        {
            if (ReferenceEquals(pointer?.Captured, control))
            {
                pointer.Capture(null);
            }

            if (_isDragDropActive && !clearActiveDrag)
            {
                return;
            }

            _draggingPeriod = null;
            _draggingControl = null;
            _dragStartEvent = null;
            _isDragDropActive = false;
        }

        /// <summary>
        /// Matches the marker string ordinally and exactly. A transfer without the format, or with
        /// a different string, does not count.
        /// </summary>
        private static bool HasDragMarker(DragEventArgs e)
        {
            return string.Equals(
                e.DataTransfer?.TryGetValue(DragMarkerFormat),
                DragMarkerKey,
                StringComparison.Ordinal);
        }

        private void ApplyDefinitionOrderToSettings()
        {
            _settings.OrderedKeys = MergeAvailableDefinitionOrder(
                _settings.OrderedKeys,
                _definitions.Select(item => item.Key));
        }

        /// <summary>
        /// Keys of currentOrderedKeys that appear in the reordered list have their slots refilled,
        /// in turn, with that list's order. Other keys keep their positions, and reordered keys
        /// missing from the current list go at the end. Duplicates are dropped, ignoring case. For
        /// example, current [A, X, B, C] and reordered [C, A, B] give [C, X, A, B]; current [A, B]
        /// and reordered [B, D, A] give [B, D, A].
        /// </summary>
        internal static List<string> MergeAvailableDefinitionOrder(
            IEnumerable<string> currentOrderedKeys,
            IEnumerable<string> reorderedAvailableKeys)
        {
            var availableKeys = reorderedAvailableKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var availableLookup = new HashSet<string>(availableKeys, StringComparer.OrdinalIgnoreCase);
            var availableQueue = new Queue<string>(availableKeys);
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mergedKeys = new List<string>();

            foreach (var key in currentOrderedKeys)
            {
                var replacement = availableLookup.Contains(key) && availableQueue.Count > 0
                    ? availableQueue.Dequeue()
                    : key;
                if (seenKeys.Add(replacement))
                {
                    mergedKeys.Add(replacement);
                }
            }

            while (availableQueue.Count > 0)
            {
                var key = availableQueue.Dequeue();
                if (seenKeys.Add(key))
                {
                    mergedKeys.Add(key);
                }
            }

            return mergedKeys;
        }

        /// <summary>
        /// Returns the editor to add mode, replaces the working settings with the service's
        /// defaults, and reorders the definitions to match the default order. It then chooses a
        /// visible selection and refreshes.
        /// </summary>
        private void RestoreDefaultPeriodSettings()
        {
            ResetEditorToAddMode();
            _settings = _settingsService.ResetToDefault();
            ReorderDefinitionsFromSettings();
            var selectedKey = ResolveSelectedKeyAfterSettingsChange(_selectedKey);
            ShowMessage("已恢复默认");
            RefreshList(selectedKey);
        }

        /// <summary>
        /// The button is disabled while the settings already equal the defaults; the tooltip is
        /// shown only in that state.
        /// </summary>
        private void UpdateRestoreDefaultsButtonState()
        {
            var isDefault = GalvaRiaPeriodSettingsService.IsAtDefault(_settings);
            _restoreDefaultsButton.IsEnabled = !isDefault;
            ToolTip.SetTip(
                _restoreDefaultsButton,
                isDefault ? "当前已恢复默认配置" : null);
        }

        /// <summary>
        /// Rebuilds _definitions in the order of _settings.OrderedKeys. Definitions whose key is
        /// absent from that list are dropped, and repeated keys are added once. ToDictionary throws
        /// if _definitions holds two keys equal ignoring case.
        /// </summary>
        private void ReorderDefinitionsFromSettings()
        {
            var definitionLookup = _definitions.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var reordered = new List<ComboChartPeriodDefinition>();
            foreach (var key in _settings.OrderedKeys)
            {
                if (!definitionLookup.TryGetValue(key, out var definition) || !added.Add(definition.Key))
                {
                    continue;
                }
                reordered.Add(definition);
            }

            _definitions.Clear();
            _definitions.AddRange(reordered);
        }

        /// <summary>
        /// Tries the preferred key first, then the day period, then the trend period, each only if
        /// visible and defined. Next comes the first visible definition. When nothing is visible,
        /// it returns day, trend or the first definition regardless of visibility, or null for an
        /// empty list.
        /// </summary>
        private string? ResolveSelectedKeyAfterSettingsChange(string? preferredKey)
        {
            if (TryResolveVisibleKey(preferredKey, out var selectedKey))
            {
                return selectedKey;
            }

            if (TryResolveVisibleKey(Periods.day.Key, out selectedKey))
            {
                return selectedKey;
            }

            if (TryResolveVisibleKey(Periods.trend.Key, out selectedKey))
            {
                return selectedKey;
            }

            var firstVisibleDefinition = _definitions.FirstOrDefault(definition => IsVisiblePeriod(definition.Key));
            if (firstVisibleDefinition is not null)
            {
                return firstVisibleDefinition.Key;
            }

            var fallback = _definitions.FirstOrDefault(definition =>
                string.Equals(definition.Key, Periods.day.Key, StringComparison.OrdinalIgnoreCase))?.Key ??
                _definitions.FirstOrDefault(definition =>
                    string.Equals(definition.Key, Periods.trend.Key, StringComparison.OrdinalIgnoreCase))?.Key ??
                _definitions.FirstOrDefault()?.Key;
            return fallback;
        }

        /// <summary>
        /// The key is trimmed before checks, so " day " resolves to "day". Blank keys fail, and the
        /// key must be both visible and present in _definitions.
        /// </summary>
        private bool TryResolveVisibleKey(string? key, out string? visibleKey)
        {
            visibleKey = null;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var normalizedKey = key.Trim();
            if (!IsVisiblePeriod(normalizedKey) || !_definitions.Any(definition =>
                    string.Equals(definition.Key, normalizedKey, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            visibleKey = normalizedKey;
            return true;
        }

        /// <summary>
        /// Clears both edit modes and restores the editor defaults: first unit, count 1, add
        /// caption and no error mark.
        /// </summary>
        private void ResetEditorToAddMode()
        {
            _editingKey = null;
            _inlineEditingKey = null;
            _inlineCountStepper = null;
            _submitButton.Content = "添加";
            _unitComboBox.SelectedItem = UnitOption.All[0];
            UpdateCountRange();
            _countStepper.Value = 1;
            _countStepper.IsError = false;
        }

        private void UpdateCountRange()
        {
            _countStepper.Maximum = MaxTypedPeriodCount;
            _countStepper.Minimum = 0;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, separators and inner spaces, so "1,000" or "+5" fail;
        /// surrounding spaces are trimmed first. Blank text, 0 and values above the unit's maximum
        /// also fail, with a message naming the allowed range.
        /// </summary>
        private bool TryReadSubmittedCount(PeriodTypes unit, out int count, out string? error)
        {
            var text = _countStepper.Text.Trim();
            var maxCount = PeriodCodec.GetMaxCustomCount(unit);
            if (string.IsNullOrWhiteSpace(text)
                || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count)
                || count < 1
                || count > maxCount)
            {
                count = 0;
                error = $"周期需是 1-{maxCount} 的整数";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Handles a row click. An active inline edit is submitted first; if that fails, or the
        /// click was on the row being edited, nothing else happens. A custom row then loads into
        /// the top editor for updating. A built-in row resets the editor and refreshes the list,
        /// which ends any inline display.
        /// </summary>
        private void ApplyPeriodRowSelection(ComboChartPeriodDefinition definition)
        {
            var inlineEditingKey = _inlineEditingKey;
            if (!string.IsNullOrWhiteSpace(inlineEditingKey))
            {
                var selectedActiveRow = string.Equals(
                    inlineEditingKey,
                    definition.Key,
                    StringComparison.OrdinalIgnoreCase);
                if (!TrySubmitActiveInlineEdit() || selectedActiveRow)
                {
                    return;
                }
            }

            if (definition.IsCustom)
            {
                BeginEdit(definition);
                return;
            }

            ResetEditorToAddMode();
            ShowMessage(string.Empty);
            RefreshList(_selectedKey);
        }

        /// <summary>
        /// Only custom periods can be edited inline. Starting an inline edit cancels any top-editor
        /// update. The stepper reference is cleared so the refresh builds a new one for this row.
        /// </summary>
        private void BeginInlineEdit(ComboChartPeriodDefinition definition)
        {
            if (!definition.IsCustom)
            {
                return;
            }

            _editingKey = null;
            _submitButton.Content = "添加";
            _countStepper.IsError = false;
            _inlineEditingKey = definition.Key;
            _inlineCountStepper = null;
            ShowMessage(string.Empty);
            RefreshList(_selectedKey);
        }

        /// <summary>
        /// Keeps the period's unit and changes only its count. The new period is validated with the
        /// old key excluded from duplicate checks, then renamed everywhere and saved with both
        /// keys. Settings are reloaded and inline mode ends. Selection follows the row if it was
        /// current, and the list scrolls to the new key. Failures leave the inline editor open and
        /// marked as an error.
        /// </summary>
        private void SubmitInlineEdit(ComboChartPeriodDefinition definition)
        {
            if (!definition.IsCustom
                || !GalvaRiaPeriodSettingsService.TryCreateCustomPeriodFromKey(definition.Key, out var oldPeriod))
            {
                return;
            }

            if (!TryReadInlineSubmittedCount(oldPeriod.Unit, out var count, out var validationError))
            {
                ShowInlineValidationError(validationError);
                return;
            }

            var newPeriod = GalvaRiaPeriodSettingsService.CreateCustomPeriod(oldPeriod.Unit, count);
            var validation = _settingsService.ValidateCustomPeriod(newPeriod, _settings.CustomPeriods, definition.Key);
            if (validation is not null)
            {
                ShowInlineValidationError(validation);
                return;
            }

            var selectedToNormalRow = string.Equals(_selectedKey, definition.Key, StringComparison.OrdinalIgnoreCase);
            ReplaceCustomPeriod(definition.Key, newPeriod);
            _settingsService.SaveSettings(_settings, definition.Key, newPeriod.Key);
            _settings = _settingsService.GetSettings();
            _inlineEditingKey = null;
            _inlineCountStepper = null;
            ShowMessage(string.Empty);
            var selectedKey = selectedToNormalRow ? newPeriod.Key : _selectedKey;
            RefreshList(selectedKey);
            ScrollPeriodIntoView(newPeriod.Key);
        }

        /// <summary>
        /// Presses on the list background outside any item commit a pending inline edit. Presses on
        /// items are left to the row handlers.
        /// </summary>
        private void OnPeriodListPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.Source is Control source && source.FindAncestorOfType<ListBoxItem>() is not null)
            {
                return;
            }

            TrySubmitActiveInlineEdit();
        }

        /// <summary>
        /// Returns true when no inline edit is active or the submit ended it. Returns false when
        /// the submit was rejected or the edited key no longer has a definition.
        /// </summary>
        private bool TrySubmitActiveInlineEdit()
        {
            if (string.IsNullOrWhiteSpace(_inlineEditingKey))
            {
                return true;
            }

            var definition = _definitions.FirstOrDefault(item =>
                string.Equals(item.Key, _inlineEditingKey, StringComparison.OrdinalIgnoreCase));
            if (definition is null)
            {
                return false;
            }

            SubmitInlineEdit(definition);
            return string.IsNullOrWhiteSpace(_inlineEditingKey);
        }

        /// <summary>
        /// The check is posted at Input priority so it runs after focus settles. It does nothing if
        /// the row has been rebuilt with a new stepper, another row is now being edited, or focus
        /// is still inside the editor, for example in its inner text box.
        /// </summary>
        private void OnInlineEditorLostFocus(ComboChartPeriodDefinition definition, FxNumericStepper editor)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_inlineCountStepper, editor)
                    || !string.Equals(_inlineEditingKey, definition.Key, StringComparison.OrdinalIgnoreCase)
                    || editor.IsKeyboardFocusWithin)
                {
                    return;
                }

                SubmitInlineEdit(definition);
            }, Avalonia.Threading.DispatcherPriority.Input);
        }

        private void OnInlineEditorKeyDown(ComboChartPeriodDefinition definition, KeyEventArgs e)
        {
            if (e.KeyModifiers != KeyModifiers.None || e.Key != Key.Enter)
            {
                return;
            }

            SubmitInlineEdit(definition);
            e.Handled = true;
        }

        /// <summary>
        /// Same rules as TryReadSubmittedCount, but it reads the inline stepper. A missing stepper
        /// counts as empty input and fails.
        /// </summary>
        private bool TryReadInlineSubmittedCount(PeriodTypes unit, out int count, out string? error)
        {
            var text = _inlineCountStepper?.Text.Trim() ?? string.Empty;
            var maxCount = PeriodCodec.GetMaxCustomCount(unit);
            if (string.IsNullOrWhiteSpace(text)
                || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count)
                || count < 1
                || count > maxCount)
            {
                count = 0;
                error = $"周期需是 1-{maxCount} 的整数";
                return false;
            }

            error = null;
            return true;
        }

        private void ShowInlineValidationError(string? message)
        {
            if (_inlineCountStepper is not null)
            {
                _inlineCountStepper.IsError = true;
            }

            ShowMessage(message ?? string.Empty, true);
        }

        /// <summary>
        /// Units outside the five listed map to an empty label.
        /// </summary>
        private static string GetUnitText(PeriodTypes unit)
        {
            return unit switch
            {
                PeriodTypes.Minute => "分",
                PeriodTypes.Day => "日",
                PeriodTypes.Week => "周",
                PeriodTypes.Month => "月",
                PeriodTypes.Year => "年",
                _ => string.Empty
            };
        }

        private void ClearValidationError()
        {
            _countStepper.IsError = false;
            if (_inlineCountStepper is not null)
            {
                _inlineCountStepper.IsError = false;
            }
        }

        private void ShowValidationError(string? message)
        {
            _countStepper.IsError = true;
            ShowMessage(message ?? string.Empty, true);
        }

        /// <summary>
        /// Informational messages also clear any error marks on both steppers. Error messages use
        /// the error brush and leave the marks for the caller to set.
        /// </summary>
        private void ShowMessage(string message, bool isError = false)
        {
            if (!isError)
            {
                ClearValidationError();
            }
            _messageText.Text = message;
            _messageText.SetForegroundKey(isError ? "Brush.StatusError100" : "Brush.TextTertiary");
        }

        /// <summary>
        /// Entry for the unit combo box. The array order is the display order, and its first entry
        /// is the default unit for new periods.
        /// </summary>
        private sealed class UnitOption
        {
            public static readonly UnitOption[] All =
            {
                new("分", PeriodTypes.Minute),
                new("日", PeriodTypes.Day),
                new("周", PeriodTypes.Week),
                new("月", PeriodTypes.Month),
                new("年", PeriodTypes.Year)
            };

            public UnitOption(string text, PeriodTypes unit)
            {
                Text = text;
                Unit = unit;
            }

            public string Text { get; }

            public PeriodTypes Unit { get; }

            public override string ToString() => Text;
        }
    }
}
