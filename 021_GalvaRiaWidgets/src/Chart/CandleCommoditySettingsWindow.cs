/*
 * Shows a fixed-size modal dialog for choosing which spot reference a security's commodity candles
 * use. The constructor loads the spot list and the stored selected id from the
 * CandleCommodityDataManager singleton. It then builds either a status message, when the list is
 * empty, or a label and combo box row. Selection changes update _selectedSpotId and raise
 * DialogStateChanged. ConfirmAsync writes the id back to the manager and raises SpotIndexChanged
 * only when it differs from the id read at construction.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart.Features.CandleCommodity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart;

public sealed class CandleCommoditySettingsWindow : GalvaRiaModalDialogWindow, CalreVioModalDialogContent
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 130;

    private readonly Security _security;
    private readonly IReadOnlyList<CandleCommoditySpotItem> _spotItems;
    private readonly string _initialSpotId;
    private FxComboBox? _spotCombo;
    private readonly FxTextBlock _statusText;

    /// <summary>
    /// Tracks the id to save; it starts as the stored id, but BuildComboBox overwrites it with
    /// whichever item it preselects.
    /// </summary>
    private string _selectedSpotId = string.Empty;

    public CandleCommoditySettingsWindow(Security security)
        : base("现货价格设置", new Panel(), width: DialogWidth, height: DialogHeight)
    {
        _security = security;
        _spotItems = CandleCommodityDataManager.Instance.GetSpotIndexList(security);
        _initialSpotId = CandleCommodityDataManager.Instance.GetSelectedSpotId(security);
        _selectedSpotId = _initialSpotId;
        // Built in every case but placed in the dialog only when the spot list is empty.
        _statusText = new FxTextBlock { Text = "当前品种暂无可选基准地。", TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetForegroundKey(_statusText, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(_statusText, FontKeys.Small);

        // Pinning minimum and maximum to the same constants keeps the dialog at exactly 320 by
        // 130.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // BuildContent runs here, after the fields above are set, because it reads _spotItems,
        // _initialSpotId and _statusText.
        ConfigureStandardDialogContent(
            BuildContent(),
            GalvaRiaModalDialogFooterConfig.CreateCancelConfirm("取消", "保存", buttonMinWidth: 58),
            this);
    }

    // ─── CalreVioModalDialogContent ──────────────────────────────────────

    public bool CanConfirm => _spotItems.Count > 0;
    public bool CanRestoreDefaults => false;
    public bool CloseOnConfirmSuccess => true;

    /// <summary>
    /// 弹窗确认成功后回调，传递新选中的基准地 Id。
    /// </summary>
    public event System.Action<string>? SpotIndexChanged;

    public event System.Action? DialogStateChanged;

    public System.Threading.Tasks.Task<bool> ConfirmAsync()
    {
        // With no spots there is nothing to save, which matches CanConfirm being false.
        if (_spotItems.Count == 0)
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }

        var newSpotId = _selectedSpotId;
        if (string.IsNullOrEmpty(newSpotId))
        {
            // Fallback when the tracked id is empty: take the id from the combo's current item, if
            // one is selected.
            var selectedItem = _spotCombo?.SelectedItem as SpotComboItem;
            if (selectedItem != null)
            {
                newSpotId = selectedItem.Item.SpotIndexId;
            }
        }

        if (string.IsNullOrEmpty(newSpotId))
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }

        // The comparison is ordinal; keeping the stored id still returns true but neither writes
        // to the manager nor raises SpotIndexChanged.
        if (!string.Equals(newSpotId, _initialSpotId, StringComparison.Ordinal))
        {
            CandleCommodityDataManager.Instance.UpdateSelectedSpotId(_security, newSpotId);
            SpotIndexChanged?.Invoke(newSpotId);
        }

        return System.Threading.Tasks.Task.FromResult(true);
    }

    public void RestoreDefaults()
    {
        // 无恢复默认
    }

    public void OnDialogOpened()
    {
        // Null-conditional because no combo box is built when the spot list is empty.
        _spotCombo?.Focus();
    }

    // ─── 构建内容 ──────────────────────────────────────────────────

    private Control BuildContent()
    {
        var root = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        ThemeMetricExtension.SetPaddingMetrics(root, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);

        // Empty list: show only the status text and leave _spotCombo null.
        if (_spotItems.Count == 0)
        {
            root.Child = _statusText;
            return root;
        }

        var label = new FxTextBlock { Text = "基准地：", VerticalAlignment = VerticalAlignment.Center, LineHeight = Themes.Fonts[LineHeightKeys.Height18] };
        TextBlockExtension.SetForegroundKey(label, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(label, FontKeys.Small);

        _spotCombo = BuildComboBox();

        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 4,
        };
        row.Children.Add(label);
        // The label stays in the Auto column 0 by default, and the combo box takes the star column
        // 1.
        Grid.SetColumn(_spotCombo, 1);
        row.Children.Add(_spotCombo);

        root.Child = row;
        return root;
    }

    private FxComboBox BuildComboBox()
    {
        var comboBox = new FxComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 120,
            MaxWidth = 200,
        };
        ControlExtension.SetBackgroundKey(comboBox, "Brush.Transparent");
        ControlExtension.SetBorderBrushKey(comboBox, "Brush.Transparent");
        ControlExtension.SetForegroundKey(comboBox, "Brush.TextPrimary");
        ControlExtension.SetFontSizeKey(comboBox, FontKeys.Small);

        var items = _spotItems.Select(it => new SpotComboItem(it)).ToList();
        comboBox.ItemsSource = items;
        // Falls back to the first item when the stored id is not in the list; e.g. stored id X
        // with items A and B preselects A and sets _selectedSpotId to A, so confirming without
        // touching the combo saves A.
        var initialItem = items.FirstOrDefault(item => string.Equals(item.Item.SpotIndexId, _initialSpotId, StringComparison.Ordinal))
                         ?? items.FirstOrDefault();
        comboBox.SelectedItem = initialItem;
        if (initialItem != null)
        {
            _selectedSpotId = initialItem.Item.SpotIndexId;
        }

        // Subscribed after the initial SelectedItem assignment, so preselection raises no
        // DialogStateChanged; a selection that is not a SpotComboItem, such as null, keeps the
        // last id.
        comboBox.SelectionChanged += (_, _) =>
        {
            if (comboBox.SelectedItem is SpotComboItem selected)
            {
                _selectedSpotId = selected.Item.SpotIndexId;
                DialogStateChanged?.Invoke();
            }
        };

        return comboBox;
    }

    // ─── 显示项包装器 ──────────────────────────────────────────────

    private sealed class SpotComboItem
    {
        public SpotComboItem(CandleCommoditySpotItem item)
        {
            Item = item;
        }

        public CandleCommoditySpotItem Item { get; }

        public override string ToString()
        {
            // Display text is DataSource (null read as empty) plus a space and Measure when
            // Measure is not blank; e.g. DataSource X and Measure Y give "X Y", and a blank
            // Measure gives just "X".
            var desc = Item.DataSource ?? string.Empty;
            var measure = string.IsNullOrWhiteSpace(Item.Measure) ? string.Empty : " " + Item.Measure;
            return desc + measure;
        }
    }
}
