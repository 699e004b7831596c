/*
 * Builds a modal dialog that asks for a start and end date and reports the chosen range to
 * subscribers of CandleTimeSelected. The outer window creates a private content object and passes
 * it a callback that forwards to the event. The content lays out a hint, two labelled date fields
 * and a checkbox inside a padded border. When the user confirms, ConfirmAsync reads both fields,
 * normalises them into a whole-day range and invokes the callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// K线定位弹窗，支持选择起始和终止日期以定位 Chart 的显示区间
    /// </summary>
    public class LocateCandleDialog : GalvaRiaModalDialogWindow
    {
        /// <summary>
        /// These sizes are the initial size passed to the base constructor and are also set as the
        /// minimum size, so the window cannot shrink below its layout.
        /// </summary>
        private const double DialogWidth = 320.0;
        private const double DialogHeight = 278.0;

        /// <summary>
        /// 用户确认选择后触发，传出选择的起始和终止日期
        /// </summary>
        public event Action<DateTime, DateTime>? CandleTimeSelected;

        private sealed class LocateCandleDialogContent : GalvaRiaModalDialogContentBase
        {
            /// <summary>
            /// The callback passed in by the outer dialog is the only path from confirmation back
            /// to CandleTimeSelected.
            /// </summary>
            private readonly Action<DateTime, DateTime>? _onCandleTimeSelected;
            private FxDateField? _dateStart;
            private FxDateField? _dateEnd;
            private FxCheckBox? _chkAllChart;

            public LocateCandleDialogContent(Action<DateTime, DateTime>? onCandleTimeSelected)
            {
                _onCandleTimeSelected = onCandleTimeSelected;
                Content = BuildContent();
            }

            private Control BuildContent()
            {
                var contentPanel = new FxStackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                contentPanel.SetSpacingMetric(ComponentMetricKeys.GapSm);

                var hintText = new FxTextBlock
                {
                    Text = "选择需要定位的K线日期区间",
                    TextWrapping = TextWrapping.Wrap
                };
                hintText.SetForegroundKey("Brush.TextSecondary");
                hintText.SetFontSizeKey(FontKeys.Smaller);
                contentPanel.Children.Add(hintText);

                // The out arguments assign the created fields to _dateStart and _dateEnd. The
                // defaults are yesterday for the start and today for the end.
                contentPanel.Children.Add(BuildDateFieldGroup("开始时间", out _dateStart, DateTime.Today.AddDays(-1)));
                contentPanel.Children.Add(BuildDateFieldGroup("结束时间", out _dateEnd, DateTime.Today));

                _chkAllChart = new FxCheckBox
                {
                    Content = "定位所有K线",
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                _chkAllChart.SetForegroundKey("Brush.TextSecondary");
                _chkAllChart.SetFontSizeKey(FontKeys.Smaller);
                contentPanel.Children.Add(_chkAllChart);

                var contentBorder = new FxBorder
                {
                    Child = contentPanel,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                contentBorder.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs);

                return contentBorder;
            }

            private Control BuildDateFieldGroup(string labelText, out FxDateField field, DateTime defaultDate)
            {
                var groupPanel = new FxStackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                groupPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);

                var label = new FxTextBlock
                {
                    Text = labelText,
                    FontWeight = FontWeight.Medium,
                    VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = Themes.Fonts[LineHeightKeys.Height18]
                };
                label.SetForegroundKey("Brush.TextPrimary");
                label.SetFontSizeKey(FontKeys.Smaller);
                groupPanel.Children.Add(label);

                // The field is created inside the group and handed back through the out parameter,
                // so the caller keeps a reference for ConfirmAsync.
                field = new FxDateField
                {
                    SelectedDate = defaultDate,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // The date field is wrapped in a border that provides the themed background, the
                // one-pixel outline, the rounded corners and the inner padding.
                var dateHost = new FxBorder
                {
                    Child = field,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                dateHost.SetBackgroundKey("Brush.SurfaceQuaternary");
                dateHost.SetBorderBrushKey("Brush.Border04");
                dateHost.BorderThickness = new Thickness(1);
                dateHost.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
                dateHost.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingSm,
                    ComponentMetricKeys.PaddingSm,
                    ComponentMetricKeys.PaddingSm,
                    ComponentMetricKeys.PaddingSm);
                groupPanel.Children.Add(dateHost);

                return groupPanel;
            }

            public override Task<bool> ConfirmAsync()
            {
                // If one field has no date, the other field's date is used for both ends; if
                // neither has a date, today is used.
                DateTime startDate = _dateStart?.SelectedDate ?? _dateEnd?.SelectedDate ?? DateTime.Today;
                DateTime endDate = _dateEnd?.SelectedDate ?? _dateStart?.SelectedDate ?? DateTime.Today;

                startDate = startDate.Date;
                endDate = endDate.Date;

                // Reversed input is swapped rather than rejected. Example: start on the 3rd and
                // end on the 1st becomes start on the 1st and end on the 3rd.
                if (endDate < startDate)
                {
                    (startDate, endDate) = (endDate, startDate);
                }

                // The end is extended to the last tick of its day. An end date of the 3rd
                // therefore becomes 23:59:59.9999999 on the 3rd, so candles during that day fall
                // inside the range.
                DateTime endDateTime = endDate.AddDays(1).AddTicks(-1);

                _onCandleTimeSelected?.Invoke(startDate, endDateTime);
                // The callback is invoked synchronously, and a completed task of true is returned
                // without awaiting anything.
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public LocateCandleDialog()
            : base("K线定位", null, DialogWidth, DialogHeight)
        {
            MinWidth = DialogWidth;
            MinHeight = DialogHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The lambda reads CandleTimeSelected each time it runs, not when it is created.
            // Handlers attached after construction therefore still receive the confirmed range.
            var dialogContent = new LocateCandleDialogContent(
                (start, end) => CandleTimeSelected?.Invoke(start, end));

            ConfigureStandardDialogContent(
                dialogContent,
                GalvaRiaModalDialogFooterConfig.CreateCancelConfirm("取消", "确定", 80));
        }
    }
}
