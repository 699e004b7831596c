/*
 * Edits one drawing item in a modal window with a style tab and, when the item has key points, a
 * coordinates tab backed by KeyPointPanel. The constructor clones the item before any change. Each
 * control writes its value straight into the item through Apply, then PublishPreview raises
 * LivePreviewRequested and the caller's redraw callback. Confirm sets _confirmed and raises
 * Confirmed; the Closed handler copies the clone back whenever _confirmed is false. With a null
 * item, only a placeholder text is shown, and Confirm closes without raising anything.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Interaction;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// 画线设置弹窗：样式页与关键点页，底部为恢复默认 / 取消 / 确定。
/// Edits go straight to the item so the chart previews them; Cancel, the window frame or
/// CloseWithoutConfirmation put back the state the item had when the dialog opened.
/// </summary>
internal sealed class DrawingSettingsDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// The entry order is the combo box order, so a selected index maps straight back to a dash
    /// style.
    /// </summary>
    private static readonly (DrawingDashStyle Style, string Label)[] DashStyles =
    [
        (DrawingDashStyle.Solid, "实线"),
        (DrawingDashStyle.Dotted1, "虚线"),
        (DrawingDashStyle.Dotted2, "点线")
    ];

    /// <summary>
    /// The only widths offered; LoadFromItem rounds the item's width and looks it up here.
    /// </summary>
    private static readonly double[] LineWidths = [1, 2, 3, 4];

    private readonly DrawingItem? _item;
    /// <summary>
    /// Taken before any edit; RestoreSnapshot copies it back.
    /// </summary>
    private readonly DrawingItem? _snapshot;
    private readonly Action? _publishRedraw;
    private readonly SettingsContent _content;
    /// <summary>
    /// Set only by ConfirmAsync and read by the Closed handler.
    /// </summary>
    private bool _confirmed;

    public DrawingSettingsDialog(
        DrawingItem? item,
        int sampleIndex,
        IChartDataProvider? dataProvider = null,
        Action? publishRedraw = null,
        DrawingToolPlugin? plugin = null)
        : base("画线设置", new Panel(), width: 420, height: 460, canResize: false)
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _item = item;
        _snapshot = item == null ? null : DrawingToolManager.CloneItem(item);
        _publishRedraw = publishRedraw;
        // Read before any edit can change the flag.
        InitialIsCrossPeriod = item?.IsCrossPeriod ?? false;

        // An explicit data provider takes precedence over the plugin's.
        _content = new SettingsContent(this, item, sampleIndex, dataProvider ?? plugin?.DataProvider);
        ConfigureStandardDialogContent(
            _content,
            new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    "恢复默认",
                    GalvaRiaButtonVariant.TextSecondary,
                    GalvaRiaModalDialogActionBehavior.RestoreDefaults,
                    alignLeading: true),
                new GalvaRiaModalDialogActionConfig(
                    "取消",
                    GalvaRiaButtonVariant.Secondary,
                    GalvaRiaModalDialogActionBehavior.Cancel),
                new GalvaRiaModalDialogActionConfig(
                    "确定",
                    GalvaRiaButtonVariant.Primary,
                    GalvaRiaModalDialogActionBehavior.Confirm)
            ]),
            _content);

        // Any close that did not come from Confirm restores the item, so a cancelled edit never
        // stays on the chart.
        Closed += (_, _) =>
        {
            if (!_confirmed)
            {
                RestoreSnapshot();
            }
        };
    }

    /// <summary>Raised after each edit so the chart redraws the item with the new look.</summary>
    public event Action? LivePreviewRequested;

    /// <summary>Raised on Confirm with the edited item and the "apply to new lines" choice.</summary>
    public event Action<DrawingItem, bool>? Confirmed;

    /// <summary>The item's cross-period flag when the dialog opened.</summary>
    public bool InitialIsCrossPeriod { get; }

    /// <summary>Closes the dialog as Cancel does: the item gets its opening state back.</summary>
    public void CloseWithoutConfirmation()
    {
        // Clearing the flag makes the Closed handler restore, even if Confirm had already run.
        _confirmed = false;
        Close();
    }

    /// <summary>
    /// Wraps a tab's content in the common tab surface, so every page of the dialog has the same
    /// background and inner spacing.
    /// </summary>
    public static Control BuildTabSurface(Control content)
    {
        var surface = new FxBorder
        {
            Padding = new Thickness(12),
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        surface.SetBackgroundKey("Brush.SurfaceTertiary");
        return surface;
    }

    private void PublishPreview()
    {
        LivePreviewRequested?.Invoke();
        _publishRedraw?.Invoke();
    }

    private void RestoreSnapshot()
    {
        if (_item == null || _snapshot == null)
        {
            return;
        }

        // The snapshot is cloned again before copying, because Style and the other values are
        // assigned by reference. Edits after a restore then land on the new clone's objects, not
        // on _snapshot, which stays usable for a later restore.
        CopyEditableState(DrawingToolManager.CloneItem(_snapshot), _item);
        PublishPreview();
    }

    private static void CopyEditableState(DrawingItem source, DrawingItem target)
    {
        target.Style = source.Style;
        target.LineName = source.LineName;
        target.IsCrossPeriod = source.IsCrossPeriod;
        target.ExtendLine = source.ExtendLine;
        target.MultiLines = source.MultiLines;
        target.TwoConfig = source.TwoConfig;
        // Key points and extra attributes are replaced in place: the item keeps its own list and
        // dictionary, and entries missing from the source are removed.
        target.KeyPoints.Clear();
        target.KeyPoints.AddRange(source.KeyPoints);
        target.ExtraAttributes.Clear();
        foreach (var (key, value) in source.ExtraAttributes)
        {
            target.ExtraAttributes[key] = value;
        }
    }

    private sealed class SettingsContent : GalvaRiaModalDialogContentBase
    {
        private readonly DrawingSettingsDialog _owner;
        private readonly DrawingItem? _item;
        private readonly FxCheckBox _crossPeriod = new() { Content = "跨周期显示" };
        private readonly FxCheckBox _applyToNewLines = new() { Content = "应用于新画线" };
        private readonly FxComboBox _lineWidth = new() { MinWidth = 120 };
        private readonly FxComboBox _dashStyle = new() { MinWidth = 120 };
        private readonly FxComboBox _fontSize = new() { MinWidth = 120 };
        private readonly FxTextBox _text = new() { AcceptsReturn = true, MinHeight = 56, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        private bool _loading;

        public SettingsContent(DrawingSettingsDialog owner, DrawingItem? item, int sampleIndex, IChartDataProvider? dataProvider)
        {
            _owner = owner;
            _item = item;
            if (item == null)
            {
                Content = BuildTabSurface(new FxTextBlock { Text = "未选中画线" });
                return;
            }

            // Each combo lists its items in the same order as its source array, so SelectedIndex
            // indexes that array directly.
            _lineWidth.ItemsSource = LineWidths.Select(width => $"{width:0} px").ToArray();
            _dashStyle.ItemsSource = DashStyles.Select(style => style.Label).ToArray();
            _fontSize.ItemsSource = DrawingTextStyleCatalog.FontSizes.Select(size => $"{size:0}").ToArray();
            // The "apply to new lines" choice starts from the stored setting for this tool type.
            _applyToNewLines.IsChecked = DrawingLegacyDefaults.GetApplyToNewLines(item.ToolType);
            // The controls are filled before the change handlers are attached, so filling them
            // does not write back to the item.
            LoadFromItem();

            // Math.Max(0, ...) maps a cleared selection (-1) to the first entry instead of
            // throwing.
            _lineWidth.SelectionChanged += (_, _) => Apply(() => _item!.Style.LineWidth = LineWidths[Math.Max(0, _lineWidth.SelectedIndex)]);
            _dashStyle.SelectionChanged += (_, _) => Apply(() => _item!.Style.DashStyle = DashStyles[Math.Max(0, _dashStyle.SelectedIndex)].Style);
            _fontSize.SelectionChanged += (_, _) => Apply(() => _item!.Style.FontSize = DrawingTextStyleCatalog.FontSizes[Math.Max(0, _fontSize.SelectedIndex)]);
            _crossPeriod.IsCheckedChanged += (_, _) => Apply(() => _item!.IsCrossPeriod = _crossPeriod.IsChecked == true);
            _text.TextChanged += (_, _) => Apply(() => _item!.LineName = _text.Text);

            var tabs = new FxTabControl();
            tabs.Items.Add(new FxTabItem { Header = "样式", Content = BuildTabSurface(BuildStylePage(item)) });
            // The coordinates tab appears only when the item has anchors to edit.
            if (item.KeyPoints.Count > 0)
            {
                tabs.Items.Add(new FxTabItem
                {
                    Header = "坐标",
                    Content = new KeyPointPanel(item, sampleIndex, dataProvider, _owner.PublishPreview)
                });
            }

            Content = tabs;
        }

        public override bool CanRestoreDefaults => _item != null;

        public override Task<bool> ConfirmAsync()
        {
            if (_item != null)
            {
                // The flag is set before Confirmed handlers run, so the close that follows keeps
                // the edits.
                _owner._confirmed = true;
                _owner.Confirmed?.Invoke(_item, _applyToNewLines.IsChecked == true);
            }

            // Returns true even with no item, so the dialog still closes.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Resets the look to the tool's built-in defaults; the anchors, text and cross-period
        /// choice stay as they are.
        /// </summary>
        public override void RestoreDefaults()
        {
            if (_item == null)
            {
                return;
            }

            // A fresh style comes first, then the tool's built-in defaults; LoadFromItem then
            // shows the result in the controls.
            _item.Style = new DrawingStyle();
            DrawingLegacyDefaults.ApplyBuiltInDefaults(_item);
            LoadFromItem();
            _owner.PublishPreview();
        }

        private Control BuildStylePage(DrawingItem item)
        {
            var page = new FxStackPanel { Spacing = 10 };
            page.Children.Add(BuildRow("线宽", _lineWidth));
            page.Children.Add(BuildRow("线型", _dashStyle));
            // The font size and text rows appear only for these text-bearing tool types.
            if (item.ToolType is DrawingToolType.Text or DrawingToolType.Callout or DrawingToolType.ArrowMarker
                or DrawingToolType.ArrowMarkUp or DrawingToolType.ArrowMarkDown)
            {
                page.Children.Add(BuildRow("字号", _fontSize));
                page.Children.Add(BuildRow("文字", _text));
            }

            page.Children.Add(_crossPeriod);
            page.Children.Add(_applyToNewLines);
            return page;
        }

        private static Control BuildRow(string label, Control editor)
        {
            var row = new DockPanel { LastChildFill = true };
            var caption = new FxTextBlock { Text = label, Width = 56, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(caption, Dock.Left);
            row.Children.Add(caption);
            row.Children.Add(editor);
            return row;
        }

        private void LoadFromItem()
        {
            if (_item == null)
            {
                return;
            }

            _loading = true;
            try
            {
                // For example, a width of 2.4 rounds to 2 and selects index 1. A width of 5 is not
                // listed, gives -1 and is clamped to 0 (1 px).
                _lineWidth.SelectedIndex = Math.Max(0, Array.IndexOf(LineWidths, Math.Round(_item.Style.LineWidth)));
                _dashStyle.SelectedIndex = Math.Max(0, Array.FindIndex(DashStyles, style => style.Style == _item.Style.DashStyle));
                _fontSize.SelectedIndex = DrawingTextStyleCatalog.FindNearestFontSizeIndex(_item.Style.FontSize);
                _crossPeriod.IsChecked = _item.IsCrossPeriod;
                _text.Text = _item.LineName ?? string.Empty;
            }
            finally
            {
                // The flag is reset in finally, so an exception while loading does not leave every
                // control ignored.
                _loading = false;
            }
        }

        /// <summary>Applies one edit from a control and previews it; ignored while loading.</summary>
        private void Apply(Action edit)
        {
            // While LoadFromItem sets the controls, their change events arrive here and are
            // dropped, so loading never writes back to the item.
            if (_loading || _item == null)
            {
                return;
            }

            edit();
            _owner.PublishPreview();
        }
    }
}
