/*
 * Builds the trade-line style panel. Each TradeLineKind gets one row, with the rows split into two
 * groups by a divider. A row holds a label, a line style editor and an on/off switch, and a reset
 * button sits beneath the list. Edits are written to ITradeLineStyleService with Set. The
 * service's Changed event then refreshes the editors and switches on the UI thread. The login
 * service's Changed event re-applies whether the panel can be edited. Both services are optional:
 * without the style service a fallback style is shown and edits go nowhere, and without the login
 * service the panel stays disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.TradeLines;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart
{
    internal sealed class ChartTradeSettingsContent : UserControl, ISettingsOwnScrollableContent
    {
        private const double SettingRowHeight = 24;
        private const double DividerHeight = 1;
        private const double SwitchWidth = 26;
        private const double SwitchHeight = 16;
        private const double LineNameColumnWidth = 112;

        private readonly ITradeLineStyleService? _styles;
        private readonly ITradeLoginStateService? _login;
        private readonly FxStackPanel _body = new();
        private readonly FxButton _resetButton = new() { Content = "恢复默认", Variant = GalvaRiaButtonVariant.Secondary };
        /// <summary>
        /// Every row's editor is collected here so OnStylesChanged can force redraws. The editors
        /// read their values through getters rather than holding copies.
        /// </summary>
        private readonly List<Control> _editors = [];
        /// <summary>
        /// Maps each line kind to its switch so OnStylesChanged can push the stored Enabled flag
        /// back into the UI.
        /// </summary>
        private readonly Dictionary<TradeLineKind, FxSwitch> _toggles = [];

        private static readonly (TradeLineKind kind, string title)[] OrderLineItems =
        [
            (TradeLineKind.OrderPreview, "委托价线"),
            (TradeLineKind.PositionCost, "成本线"),
            (TradeLineKind.BuyPending, "买多挂单线"),
            (TradeLineKind.SellPending, "卖空挂单线"),
            (TradeLineKind.ClosePending, "平仓挂单线")
        ];

        private static readonly (TradeLineKind kind, string title)[] StopAndConditionLineItems =
        [
            (TradeLineKind.TakeProfit, "止盈线"),
            (TradeLineKind.StopLoss, "止损线"),
            (TradeLineKind.BuyCondition, "买多条件单线"),
            (TradeLineKind.SellCondition, "卖空条件单线"),
            (TradeLineKind.CloseCondition, "平仓条件单线"),
            (TradeLineKind.ReverseCondition, "反手条件单线")
        ];

        /// <summary>
        /// Guards against double registration, because Subscribe runs both in the constructor and
        /// on every attach to the visual tree.
        /// </summary>
        private bool _subscribed;

        public ChartTradeSettingsContent()
        {
            // The services must be resolved before BuildContent. Building the rows calls Get,
            // which reads _styles.
            _styles = ServiceLocator.TryGetService<ITradeLineStyleService>();
            _login = ServiceLocator.TryGetService<ITradeLoginStateService>();
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Content = BuildContent();
            ApplyLoginState();

            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
            // Subscribes immediately, so changes made before the first attach are still observed.
            // The _subscribed flag makes the later AttachedToVisualTree call a no-op.
            Subscribe();
        }

        private Control BuildContent()
        {
            // The three rows are a star-sized scroll area, a 1-pixel divider and an auto-sized
            // action area. This keeps the reset button pinned below while only the line list
            // scrolls.
            var layout = new FxGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                RowDefinitions =
                {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(DividerHeight, GridUnitType.Pixel),
                    new RowDefinition(GridLength.Auto)
                }
            };

            _body.SetSpacingMetric(ComponentMetricKeys.MarginLg);

            AddRows(OrderLineItems);
            _body.Children.Add(CreateSectionDivider());
            AddRows(StopAndConditionLineItems);

            var lineArea = new FxScrollViewer
            {
                Content = _body,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                ShowScrollBarsOnPointerOver = false
            };
            lineArea.SetBackgroundKey("Brush.Transparent");
            layout.Children.Add(lineArea);

            var divider = new FxBorder { Height = DividerHeight };
            divider.SetBackgroundKey("Brush.Divider08");
            Grid.SetRow(divider, 1);
            layout.Children.Add(divider);

            var actionArea = new FxBorder
            {
                Child = _resetButton,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            _resetButton.HorizontalAlignment = HorizontalAlignment.Right;
            _resetButton.SetValue(TextBlock.TextDecorationsProperty, null);
            _resetButton.Margin = new Thickness(0, 8, 0, 0);
            // Reset only calls the service. Editors and switches catch up through the Changed
            // event and OnStylesChanged, not directly here.
            _resetButton.Click += (_, _) => _styles?.ResetDefaults();
            Grid.SetRow(actionArea, 2);
            layout.Children.Add(actionArea);

            var root = new FxBorder
            {
                Child = layout,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            root.SetBackgroundKey("Brush.SurfaceQuinary");
            root.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            root.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg);
            return root;
        }

        private void AddRows((TradeLineKind kind, string title)[] items)
        {
            foreach (var (kind, title) in items)
            {
                _body.Children.Add(CreateRow(kind, title));
            }
        }

        private static Control CreateSectionDivider()
        {
            var divider = new FxBorder { Height = DividerHeight, HorizontalAlignment = HorizontalAlignment.Stretch };
            divider.SetBackgroundKey("Brush.Divider08");
            return divider;
        }

        private Control CreateRow(TradeLineKind kind, string title)
        {
            // The fixed first column holds the label. The star column absorbs spare width, which
            // pushes the editor and switch in the two auto columns to the right edge.
            var grid = new FxGrid
            {
                Height = SettingRowHeight,
                ColumnDefinitions =
                {
                    new ColumnDefinition(LineNameColumnWidth, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(1, GridUnitType.Auto),
                    new ColumnDefinition(1, GridUnitType.Auto)
                }
            };

            var label = new FxTextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
            label.SetFontSizeKey(FontKeys.Smallest);

            // Each getter re-queries the service, so the editor always shows current values. The
            // setter rebuilds the style from the latest Get(kind) with a with-expression, which
            // keeps Enabled and any other members untouched. A null BrushKey falls back to
            // "Brush.DataTrendLine".
            var editor = SettingsControlFactory.CreateLineStyleSettingItem(
                () => Get(kind).Color,
                () => Get(kind).Opacity,
                () => Get(kind).Width,
                () => Get(kind).DashStyle,
                value => _styles?.Set(kind, Get(kind) with
                {
                    Color = value.BrushKey ?? "Brush.DataTrendLine",
                    Opacity = value.Opacity,
                    Width = value.Width,
                    DashStyle = value.DashStyle
                }));
            _editors.Add(editor);

            var toggle = new FxSwitch
            {
                Width = SwitchWidth,
                Height = SwitchHeight,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(8, 0, 0, 0),
                IsChecked = Get(kind).Enabled
            };
            // Only IsChecked changes matter here. Comparing against the stored Enabled flag skips
            // a write when OnStylesChanged sets the switch from the service, so the refresh does
            // not echo back into Set.
            toggle.PropertyChanged += (_, e) =>
            {
                if (e.Property != ToggleButton.IsCheckedProperty)
                {
                    return;
                }

                var isEnabled = toggle.IsChecked == true;
                var style = Get(kind);
                if (style.Enabled != isEnabled)
                {
                    _styles?.Set(kind, style with { Enabled = isEnabled });
                }
            };
            _toggles[kind] = toggle;
            Grid.SetColumn(editor, 2);
            Grid.SetColumn(toggle, 3);
            grid.Children.Add(label);
            grid.Children.Add(editor);
            grid.Children.Add(toggle);
            return grid;
        }

        /// <summary>
        /// Falls back to a newly built default style when there is no service or it returns null.
        /// Because of this, callers never see null.
        /// </summary>
        private TradeLineStyle Get(TradeLineKind kind) =>
            _styles?.Get(kind)
            ?? new TradeLineStyle("Brush.DataTrendLine", 1, 2, DrawingDashStyle.Solid, true);

        private void OnLoginChanged()
        {
            // Posted to the UI thread because ApplyLoginState changes control properties.
            Dispatcher.UIThread.Post(ApplyLoginState);
        }

        private void OnStylesChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The editors pull their values through getters, so invalidating them is what
                // makes new styles visible. When an editor is a Border, its child is invalidated
                // as well.
                _editors.ForEach(editor =>
                {
                    editor.InvalidateVisual();
                    if (editor is Border frame && frame.Child is not null)
                    {
                        frame.Child.InvalidateVisual();
                    }
                });
                foreach (var (kind, toggle) in _toggles)
                {
                    // Setting IsChecked raises the PropertyChanged handler in CreateRow. Because
                    // the value now matches the stored style, that handler does not call Set
                    // again.
                    toggle.IsChecked = _styles?.Get(kind).Enabled ?? true;
                }
            });
        }

        private void Subscribe()
        {
            if (_subscribed)
            {
                return;
            }

            if (_login is not null)
            {
                _login.Changed += OnLoginChanged;
            }

            if (_styles is not null)
            {
                _styles.Changed += OnStylesChanged;
            }

            _subscribed = true;
        }

        /// <summary>
        /// Runs on detach. It removes the same handlers that Subscribe added, which stops a
        /// detached panel from being kept alive and updated by the services.
        /// </summary>
        private void Unsubscribe()
        {
            if (!_subscribed)
            {
                return;
            }

            if (_login is not null)
            {
                _login.Changed -= OnLoginChanged;
            }

            if (_styles is not null)
            {
                _styles.Changed -= OnStylesChanged;
            }

            _subscribed = false;
        }

        private void ApplyLoginState()
        {
            // A missing login service counts as not editable. The list and the reset button are
            // then disabled and dimmed to 0.4 opacity.
            var canEdit = _login?.CanEdit ?? false;
            _body.IsEnabled = canEdit;
            _body.Opacity = canEdit ? 1.0 : 0.4;
            _resetButton.IsEnabled = canEdit;
            _resetButton.Opacity = canEdit ? 1.0 : 0.4;
        }
    }
}
