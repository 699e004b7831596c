/*
 * Holds the static configuration and small holder types used to build the three-key order widget's
 * action area. The order-command table pairs each of four commands with a short label and a
 * Chinese description. A sealed record carries one row of the command popup. A sealed class groups
 * the controls of one order button column. A custom panel exposes spacing and minimum-top-height
 * properties that trigger a new measure pass when they change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget
{
    private static readonly string s_orderEntryActionGapMetricKey = ComponentMetricKeys.GapMd;
    /// <summary>
    /// Each key is built once at type initialization from a component name and a metric suffix, so
    /// every lookup reuses the same string.
    /// </summary>
    private static readonly string ButtonLargeHeightMetricKey = ComponentMetricKey("button.large", "Height");
    private static readonly string ButtonSmallHeightMetricKey = ComponentMetricKey("button.small", "Height");
    private static readonly string ButtonLargeRadiusMetricKey = ComponentMetricKey("button.large", "Radius.Medium");
    /// <summary>
    /// Static, so one counter value is shared by every ThreeKeyOrderWidget instance in the process.
    /// It starts at 9000 rather than zero.
    /// </summary>
    private static int _subIdSeed = 9000;

    // ── 指令按钮 ──────────────────────────────────────────────

    private static readonly (OrderCommand, string Label, string Description)[] CmdItems =
    [
        (OrderCommand.GFD, "GFD", "限价指令当日有效"),
        (OrderCommand.FAK, "FAK", "立即成交剩余撤销"),
        (OrderCommand.FOK, "FOK", "全部成交否则全撤"),
        (OrderCommand.GIS, "GIS", "限价指令小结有效"),
    ];

    /// <summary>指令弹出菜单单行数据：外层边框、文字 + 选中图标。</summary>
    private sealed record CommandPopupItem(
        Border Container,
        FxTextBlock Text,
        GalvaRiaIcon CheckIcon,
        string Label,
        string Description);

    /// <summary>
    /// Every member is required and init-only, so an instance must be created with all of its
    /// controls set and cannot be repointed afterwards.
    /// </summary>
    private sealed class OrderButtonVisualState
    {
        public required StackPanel Column { get; init; }
        public required Border Button { get; init; }
        public required Grid ContentGrid { get; init; }
        public required Border LabelHost { get; init; }
        public required FxTextBlock LabelText { get; init; }
        public required Border PriceHost { get; init; }
        public required FxTextBlock PriceText { get; init; }
        public required Border Divider { get; init; }
        public required FxTextBlock SubText { get; init; }
        public required Border SubCard { get; init; }
    }

    private sealed partial class OrderEntryAbsorptionPanel : Panel
    {
        /// <summary>
        /// Both styled properties default to 0, so the panel adds no spacing and no top minimum
        /// until a value is set.
        /// </summary>
        public static readonly StyledProperty<double> SpacingProperty =
            AvaloniaProperty.Register<OrderEntryAbsorptionPanel, double>(nameof(Spacing), 0d);

        public static readonly StyledProperty<double> MinTopHeightProperty =
            AvaloniaProperty.Register<OrderEntryAbsorptionPanel, double>(nameof(MinTopHeight), 0d);

        static OrderEntryAbsorptionPanel()
        {
            // Registering both properties with AffectsMeasure invalidates the panel's measure
            // whenever either one changes, so layout is recomputed with the new value.
            AffectsMeasure<OrderEntryAbsorptionPanel>(SpacingProperty, MinTopHeightProperty);
        }

        public double Spacing
        {
            get => GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        public double MinTopHeight
        {
            get => GetValue(MinTopHeightProperty);
            set => SetValue(MinTopHeightProperty, value);
        }
    }
}
