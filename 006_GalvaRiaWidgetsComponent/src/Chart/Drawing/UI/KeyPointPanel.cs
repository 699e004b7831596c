/*
 * Builds a scrollable editor for the date, hour-minute and price of each key point of a drawing
 * item. The constructor first reads price precision, price step, a sorted timeline of selectable
 * times and a base index from the optional data provider. It then wraps every anchor of the item
 * in a KeyPointSettingModel that shares that timeline, the base index and the change callback.
 * BuildContent stacks one section per model. Each section holds either a date row (with an HH:mm
 * box for intraday periods) or just a label, plus a price stepper when the tool type uses a price.
 * Editor events write into the models, which update the anchors and invoke the callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// 绘图工具关键点参数编辑面板。
/// </summary>
internal sealed class KeyPointPanel : UserControl
{
    /// <summary>
    /// Fixed pixel sizes for editors and grid columns; the price stepper pins Width, MinWidth and
    /// MaxWidth to the same value so every price row has the same width.
    /// </summary>
    private const double PriceEditorHeight = 31;
    private const double DateTimeEditorHeight = 29;
    private const double PriceEditorWidth = 114;
    private const double DateEditorWidth = 114;
    private const double TimeEditorWidth = 92;
    private const double KeyPointGroupSpacing = 16;
    private const double KeyPointRowSpacing = 8;
    private const double PointLabelColumnWidth = 70;
    private const double FieldLabelColumnWidth = 44;
    private const double FieldGap = 8;
    /// <summary>
    /// Style class names attached to sections, headers and rows so theme styles can target them.
    /// </summary>
    private const string KeyPointSectionClass = "drawing-key-point-section";
    private const string KeyPointHeaderClass = "drawing-key-point-header";
    private const string KeyPointDateRowClass = "drawing-key-point-date-row";
    private const string KeyPointPriceRowClass = "drawing-key-point-price-row";
    private const string KeyPointTimeEditorClass = "drawing-key-point-time-editor";

    private readonly DrawingItem _item;
    private readonly List<KeyPointSettingModel> _models;
    private readonly Action? _onChanged;
    private readonly int _priceDecimalPlaces;
    private readonly decimal _priceIncrement;
    /// <summary>
    /// Sorted, distinct times merged from the provider's series and the anchors; the same list is
    /// passed to every model so their Distance values share one axis.
    /// </summary>
    private readonly IReadOnlyList<DateTime> _timeline;
    /// <summary>
    /// Calendar dates present in _timeline; they filter the date picker, and the picker is disabled
    /// when there is one date or none.
    /// </summary>
    private readonly HashSet<DateTime> _selectableDates;
    /// <summary>
    /// Position in _timeline that corresponds to Distance zero.
    /// </summary>
    private readonly int _baseTimelineIndex;
    private readonly bool _showTime;

    /// <summary>
    /// 构建设置面板内部内容，ScrollViewer 负责超出高度时的滚动。
    /// </summary>
    private static ScrollViewer BuildScrollHost(Control content)
    {
        // Horizontal scrolling is disabled so content is laid out to the panel width, and only
        // vertical overflow scrolls.
        ScrollViewer host = new()
        {
            Content = content,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
            ClipToBounds = true
        };

        // Forces scrollbar opacity to 1 so the bar stays fully visible instead of relying on
        // auto-hide.
        host.Styles.Add(new Style(x => x.OfType<ScrollBar>())
        {
            Setters = { new Setter(OpacityProperty, 1d) }
        });

        return host;
    }

    /// <summary>
    /// 绑定绘图对象和当前显示行情。
    /// </summary>
    public KeyPointPanel(DrawingItem item, int selectedIndex = -1, IChartDataProvider? dataProvider = null, Action? onChanged = null)
    {
        _item = item;
        _onChanged = onChanged;
        // The order matters: _selectableDates and _baseTimelineIndex are derived from _timeline,
        // and the models capture the timeline and base index, so these must be set before the
        // models are built.
        _priceDecimalPlaces = ResolvePriceDecimalPlaces(dataProvider?.CurrentSecurity);
        _priceIncrement = ResolvePriceIncrement(dataProvider?.CurrentSecurity);
        _timeline = ResolveTimeline(dataProvider, item);
        _selectableDates = _timeline.Select(time => time.Date).ToHashSet();
        _baseTimelineIndex = ResolveBaseTimelineIndex(dataProvider, _timeline);
        _showTime = ShouldShowTime(dataProvider?.CurrentPeriod);
        // The Select index is the anchor's position in KeyPoints and becomes the model's Index,
        // shown as Index + 1 in its label.
        _models = item.KeyPoints
            .Select((anchor, i) => new KeyPointSettingModel(anchor, i, _timeline, _baseTimelineIndex, _onChanged))
            .ToList();

        // With the default selectedIndex of -1, no model index matches, so no section is treated
        // as selected.
        ScrollViewer scrollHost = BuildScrollHost(BuildContent(selectedIndex));
        Content = DrawingSettingsDialog.BuildTabSurface(scrollHost);
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// 创建关键点编辑区。
    /// </summary>
    private Control BuildContent(int selectedIndex)
    {
        FxStackPanel panel = new()
        {
            Spacing = KeyPointGroupSpacing
        };

        // One section per anchor, in KeyPoints order.
        foreach (KeyPointSettingModel model in _models)
        {
            panel.Children.Add(BuildKeyPointEditor(model, model.Index == selectedIndex));
        }

        return panel;
    }

    /// <summary>
    /// 生成单个关键点的编辑区。
    /// </summary>
    private Control BuildKeyPointEditor(KeyPointSettingModel model, bool isSelected)
    {
        FxStackPanel section = new()
        {
            Spacing = KeyPointRowSpacing
        };
        section.Classes.Add(KeyPointSectionClass);
        // An anchor whose display and real times both have year 1 (the DateTime default) has no
        // time position, so it gets only a label header.
        if (model.HasValidDateTime)
        {
            Control dateRow = BuildDateEditor(model, isSelected);
            dateRow.Classes.Add(KeyPointDateRowClass);
            section.Children.Add(dateRow);
        }
        else
        {
            FxTextBlock header = CreateLabelBlock(model.Label, isSelected);
            header.Classes.Add(KeyPointHeaderClass);
            section.Children.Add(header);
        }

        if (ShouldShowPrice(model))
        {
            // NaN or infinite prices start the stepper at 0; the decimal min and max leave the
            // value effectively unbounded.
            FxNumericStepper priceStepper = CreateSettingsStepper(
                double.IsFinite(model.Price) ? (decimal)model.Price : 0m,
                decimal.MinValue,
                decimal.MaxValue,
                _priceIncrement,
                _priceDecimalPlaces);
            priceStepper.Width = PriceEditorWidth;
            priceStepper.MinWidth = PriceEditorWidth;
            priceStepper.MaxWidth = PriceEditorWidth;
            priceStepper.HorizontalAlignment = HorizontalAlignment.Left;
            StabilizeEditorBackground(priceStepper);
            // Stepper values are converted back to double; the model ignores changes smaller than
            // 1e-9 and otherwise notifies and invokes the callback.
            priceStepper.ValueChanged += (_, e) => model.Price = (double)e.NewValue;
            // A null point label leaves the first column empty, so the price field lines up under
            // the date field of the row above.
            Control priceRow = BuildFieldRow(null, "价格", priceStepper);
            priceRow.Classes.Add(KeyPointPriceRowClass);
            section.Children.Add(priceRow);
        }

        return section;
    }

    /// <summary>
    /// 创建日期和时分的左右联动编辑器。
    /// </summary>
    private Control BuildDateEditor(KeyPointSettingModel model, bool isSelected)
    {
        // The time box exists only for intraday periods (see ShouldShowTime).
        FxTextBox? timeField = _showTime ? BuildTimeEditor(model) : null;
        FxDateField dateField = new()
        {
            TriggerWidth = DateEditorWidth,
            TriggerHeight = DateTimeEditorHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            SelectedDate = model.Date.Date,
            DateFilter = date => _selectableDates.Contains(date.Date),
            IsEnabled = _selectableDates.Count > 1
        };
        // A cleared selection is ignored and the anchor is left unchanged.
        dateField.SelectedDateChanged += (_, selectedDate) =>
        {
            if (!selectedDate.HasValue)
            {
                return;
            }

            // The model snaps the picked date plus the current time of day to the latest timeline
            // node not after it. Example: with nodes [Mon 15:00, Tue 09:30] and a time of day of
            // 09:00, picking Tue yields Tue 09:00, which snaps to Mon 15:00. Reassigning
            // SelectedDate makes the picker show the stored date.
            model.Date = selectedDate.Value.Date;
            dateField.SelectedDate = model.Date.Date;
            if (timeField is not null)
            {
                // The snapped node can carry a different time of day, so the time box is refreshed
                // as well.
                RestoreTimeEditor(timeField, model.Time);
            }
        };

        Control dateControl = dateField;
        if (timeField is not null)
        {
            FxStackPanel dateTime = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = KeyPointRowSpacing
            };
            dateTime.Children.Add(dateField);
            dateTime.Children.Add(timeField);
            dateControl = dateTime;
        }

        // The point label goes in column 0 and is tagged with the header class, since this row
        // doubles as the section header.
        return BuildFieldRow(model.Label, "时间", dateControl, isSelected, KeyPointHeaderClass);
    }

    /// <summary>
    /// 创建手动输入的时分编辑框，输入 HH:mm 后写入关键点时间的时分。
    /// </summary>
    private static FxTextBox BuildTimeEditor(KeyPointSettingModel model)
    {
        FxTextBox timeField = new()
        {
            Text = FormatHourMinute(model.Time),
            PlaceholderText = "HH:mm",
            Width = TimeEditorWidth,
            MinWidth = TimeEditorWidth,
            MaxWidth = TimeEditorWidth,
            Height = DateTimeEditorHeight,
            MinHeight = DateTimeEditorHeight,
            MaxHeight = DateTimeEditorHeight,
            Size = GalvaRiaControlSize.Medium,
            Variant = FxTextBoxVariant.Default,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        timeField.Classes.Add(KeyPointTimeEditorClass);
        AutomationProperties.SetName(timeField, "时分（HH:mm）");
        StabilizeEditorBackground(timeField);

        // Invalid text reverts to the model's time. Valid text keeps the current seconds and goes
        // through SetExactTime, which stores the typed time unsnapped while Distance still comes
        // from the nearest node. The text is then rewritten from the stored value.
        void CommitTimeEditor()
        {
            if (!TryParseHourMinute(timeField.Text, out TimeSpan editedTime))
            {
                RestoreTimeEditor(timeField, model.Time);
                return;
            }

            model.SetExactTime(new TimeSpan(editedTime.Hours, editedTime.Minutes, model.Time.Seconds));
            RestoreTimeEditor(timeField, model.Time);
        }

        // Losing focus or pressing Enter commits the text; Escape discards it and restores the
        // stored time.
        timeField.LostFocus += (_, _) => CommitTimeEditor();
        timeField.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitTimeEditor();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                RestoreTimeEditor(timeField, model.Time);
                e.Handled = true;
            }
        };

        return timeField;
    }

    /// <summary>
    /// 解析 HH:mm 文本为时分时差。
    /// </summary>
    internal static bool TryParseHourMinute(string text, out TimeSpan time)
    {
        time = default;
        // Exact 24-hour "HH:mm" parsing with the invariant culture; null or malformed text, or an
        // hour such as 24, returns false.
        if (!DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
        {
            return false;
        }

        // The parsed date part is discarded and seconds are set to zero.
        time = new TimeSpan(value.Hour, value.Minute, 0);
        return true;
    }

    /// <summary>
    /// 格式化关键点时间的时分。
    /// </summary>
    private static string FormatHourMinute(TimeSpan time)
    {
        // In TimeSpan formats "hh" is the 0–23 hour component and the colon must be escaped; for
        // example, 13:05:30 formats as "13:05".
        return time.ToString("hh\\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 按模型当前时间刷新时分编辑框和光标。
    /// </summary>
    private static void RestoreTimeEditor(FxTextBox editor, TimeSpan time)
    {
        string text = FormatHourMinute(time);
        editor.Text = text;
        // The caret is moved to the end of the rewritten text.
        editor.CaretIndex = text.Length;
    }

    /// <summary>
    /// 只有分时周期显示手动时间输入框；日/周线仅调节交易日。
    /// </summary>
    internal static bool ShouldShowTime(Period? period)
    {
        // A null or bad period, or one spanning more than a day, shows only the date picker.
        return period is not null && !period.IsBad && !period.IsOverDay;
    }

    /// <summary>
    /// 统一编辑框和步进器的背景。
    /// </summary>
    private static void StabilizeEditorBackground(Control editor)
    {
        // Steppers take separate brush keys for background, border and button hover; other editors
        // get only a background key.
        if (editor is FxNumericStepper stepper)
        {
            stepper.BackgroundBrushKey = "Brush.SurfaceQuinary";
            stepper.BorderBrushKey = "Brush.Border12";
            stepper.ButtonHoverBackgroundBrushKey = "Brush.SurfaceQuinary";
            return;
        }

        editor.SetBackgroundKey("Brush.SurfaceQuinary");
    }

    /// <summary>
    /// 判断当前填报行是否需要价格编辑框。
    /// </summary>
    private bool ShouldShowPrice(KeyPointSettingModel model)
    {
        // Period and vertical lines never edit a price. Fib period lines and time rulers hide the
        // price only for the second point (Index 1). Every other tool shows a price for every
        // point.
        return _item.ToolType switch
        {
            DrawingToolType.PeriodLine or DrawingToolType.VerticalLine => false,
            DrawingToolType.FibPeriodLine or DrawingToolType.TimeRuler
                => model.Index != 1,
            _ => true
        };
    }

    /// <summary>
    /// 合并行情时间和关键点时间，生成有序的可选时间轴。
    /// </summary>
    private static IReadOnlyList<DateTime> ResolveTimeline(IChartDataProvider? dataProvider, DrawingItem item)
    {
        // Each anchor contributes its display time, falling back to its real time; times still at
        // year 1 are dropped.
        IEnumerable<DateTime> anchorTimes = item.KeyPoints
            .Select(anchor => anchor.CurrentDisplayTime.Year > 1 ? anchor.CurrentDisplayTime : anchor.RealTime)
            .Where(time => time.Year > 1);

        // Candle times are merged with anchor times, de-duplicated and sorted ascending.
        if (dataProvider is ICandleDataProvider candleProvider)
        {
            return candleProvider.Candles
                .Select(c => c.Time)
                .Concat(anchorTimes)
                .Distinct()
                .OrderBy(t => t)
                .ToArray();
        }

        if (dataProvider is ITrendDataProvider trendProvider)
        {
            // Combined multi-day trend items are preferred, with the plain trend items as the
            // fallback when that list is empty.
            IReadOnlyList<TrendItem> trendSource = trendProvider.GetCombinedMultiDayItems();
            if (trendSource.Count == 0)
            {
                trendSource = trendProvider.TrendItems;
            }
            return trendSource
                .Select(t => t.Time)
                .Concat(anchorTimes)
                .Distinct()
                .OrderBy(t => t)
                .ToArray();
        }

        // Any other or absent provider leaves a timeline built only from the anchor times.
        return anchorTimes.Distinct().OrderBy(t => t).ToArray();
    }

    /// <summary>
    /// 历史K线系数1按当前最右侧显示项计算。
    /// </summary>
    private static int ResolveBaseTimelineIndex(IChartDataProvider? dataProvider, IReadOnlyList<DateTime> timeline)
    {
        // An empty timeline gives base 0, which the model clamps to 0 as well.
        if (timeline.Count == 0)
        {
            return 0;
        }

        if (dataProvider is ICandleDataProvider candleProvider)
        {
            IReadOnlyList<CandleItem> candles = candleProvider.Candles;
            // For candles the base is the last (rightmost) candle when there are at least two,
            // otherwise the only candle or the first timeline entry.
            DateTime lastDisplayTime = candles.Count > 1
                ? candles[^1].Time
                : candles.Count == 1
                    ? candles[0].Time
                    : timeline[0];
            // Candle times are all in the timeline, so the lookup finds the last candle; with no
            // candles the first entry is used, giving index 0.
            return FindTimelineIndex(timeline, lastDisplayTime);
        }

        if (dataProvider is ITrendDataProvider trendProvider)
        {
            IReadOnlyList<TrendItem> trendSource = trendProvider.GetCombinedMultiDayItems();
            if (trendSource.Count == 0)
            {
                trendSource = trendProvider.TrendItems;
            }

            // With no trend items the last timeline entry is used, giving the last index.
            DateTime lastDisplayTime = trendSource.Count > 0 ? trendSource[^1].Time : timeline[^1];
            return FindTimelineIndex(timeline, lastDisplayTime);
        }

        // Without a known provider type, the newest anchor time is the base.
        return timeline.Count - 1;
    }

    /// <summary>
    /// 查找当前显示序列中的下标，不存在时退回最新项。
    /// </summary>
    private static int FindTimelineIndex(IReadOnlyList<DateTime> timeline, DateTime time)
    {
        // Linear scan for an exact match; a miss falls back to the last index, or 0 for an empty
        // list.
        for (int i = 0; i < timeline.Count; i++)
        {
            if (timeline[i] == time)
            {
                return i;
            }
        }

        return Math.Max(0, timeline.Count - 1);
    }

    /// <summary>
    /// 使用初始化详情返回的价格最小变化单位。
    /// </summary>
    private static decimal ResolvePriceIncrement(Security? security)
    {
        // The variety's price step is used when positive and finite. Otherwise the step is 10 to
        // the minus display digits, using 2 digits when no valid security is known. For example, 3
        // digits gives 0.001.
        double step = ResolvePriceStep(security);
        if (step <= 0d || double.IsNaN(step) || double.IsInfinity(step))
        {
            uint digits = security is null || Security.IsNullOrBad(security)
                ? 2u
                : CodeDecimalHelper.ResolveDisplayDigits(security);
            step = Math.Pow(10d, -(int)digits);
        }

        return (decimal)step;
    }

    /// <summary>
    /// 绑定面板使用统一的CodeDecimal显示位数。
    /// </summary>
    private static int ResolvePriceDecimalPlaces(Security? security)
    {
        // Uses the same two-digit default as the fallback step in ResolvePriceIncrement.
        return security is null || Security.IsNullOrBad(security)
            ? 2
            : (int)CodeDecimalHelper.ResolveDisplayDigits(security);
    }

    /// <summary>
    /// 创建参数面板专用的步进输入器。
    /// </summary>
    private static FxNumericStepper CreateSettingsStepper(
        decimal value,
        decimal min,
        decimal max,
        decimal step,
        int decimalPlaces)
    {
        return new FxNumericStepper
        {
            Height = PriceEditorHeight,
            MinHeight = PriceEditorHeight,
            MaxHeight = PriceEditorHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = min,
            Maximum = max,
            Step = step,
            DecimalPlaces = decimalPlaces,
            Value = value,
            BackgroundBrushKey = "Brush.SurfaceQuinary",
            BorderBrushKey = "Brush.Border12",
            ButtonHoverBackgroundBrushKey = "Brush.SurfaceQuinary"
        };
    }

    /// <summary>
    /// 从证券初始化详情读取品种的价格最小变化单位。
    /// </summary>
    private static double ResolvePriceStep(Security? security)
    {
        if (security is null || Security.IsNullOrBad(security))
        {
            return 0;
        }

        // The variety code derived from the security's code and market is looked up in
        // VarietyManager.VarietyInfos; a miss returns 0, which triggers the digit-based fallback.
        Code_F code = new(security.Code.ToString(), security.Market);
        return VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo varietyInfo)
            ? varietyInfo.PriceStep
            : 0;
    }

    /// <summary>
    /// 构造左侧标签和右侧编辑框对齐的行。
    /// </summary>
    private static Control BuildFieldRow(string? pointLabel, string fieldLabel, Control content, bool isSelected = false, string? pointLabelClass = null)
    {
        // Columns are a 70-pixel point label, a 44-pixel field label and the remaining width for
        // the editor, separated by 8 pixels.
        FxGrid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions(
                $"{PointLabelColumnWidth},{FieldLabelColumnWidth},*"),
            ColumnSpacing = FieldGap,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // A blank point label leaves column 0 empty, keeping the other columns aligned with
        // labelled rows.
        if (!string.IsNullOrWhiteSpace(pointLabel))
        {
            FxTextBlock pointText = CreateLabelBlock(pointLabel, isSelected);
            if (!string.IsNullOrWhiteSpace(pointLabelClass))
            {
                pointText.Classes.Add(pointLabelClass);
            }
            grid.Children.Add(pointText);
        }

        FxTextBlock label = CreateLabelBlock(fieldLabel, false);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        Grid.SetColumn(content, 2);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// 创建统一样式的字段标签。
    /// </summary>
    private static FxTextBlock CreateLabelBlock(string label, bool isSelected)
    {
        FxTextBlock text = new()
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetForegroundKey("Brush.TextPrimary");
        text.SetFontSizeKey(FontKeys.Normal);
        return text;
    }

}
