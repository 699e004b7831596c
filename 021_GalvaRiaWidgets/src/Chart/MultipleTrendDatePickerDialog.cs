/*
 * Shows a dialog where the user picks one historical trading day to overlay on the intraday chart.
 * The constructor builds a hint and a date picker as the content and a cancel/confirm footer. It
 * exposes the result through SelectedDate. Confirming copies the picker's date into SelectedDate
 * and closes the window. Cancelling closes the window without touching SelectedDate, so callers
 * read null when nothing was confirmed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 多重分时日期选择弹窗。
    /// </summary>
    public class MultipleTrendDatePickerDialog : GalvaRiaDialogWindow
    {
        private FxDatePicker? _datePicker;
        /// <summary>
        /// This stays null until the user confirms while the picker holds a date.
        /// </summary>
        public DateTime? SelectedDate { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public MultipleTrendDatePickerDialog()
        {
            HeaderText = "选择日期";
            DialogContent = CreateContent();
            FooterContent = CreateFooter();
            Tone = GalvaRiaOverlayTone.Neutral;
            MinWidth = 320;
        }

        /// <summary>
        /// 创建对话框内容。
        /// </summary>
        /// <returns>提示文本和日期选择器组成的内容面板。</returns>
        private Control CreateContent()
        {
            // The default is yesterday, taken from the current moment, so it carries the current
            // time of day and offset unless the picker removes them.
            _datePicker = new FxDatePicker
            {
                SelectedDate = DateTimeOffset.Now.AddDays(-1),
                MinWidth = 200
            };

            var hintText = new FxTextBlock
            {
                Text = "选择要叠加的历史交易日",
                Margin = new Thickness(0, 0, 0, 8)
            };
            hintText.SetFontSizeKey(FontKeys.Smaller);
            hintText.SetForegroundKey("Brush.TextSecondary");

            var panel = new FxStackPanel { Spacing = 16 };
            panel.Children.Add(hintText);
            panel.Children.Add(_datePicker);

            return panel;
        }

        /// <summary>
        /// 创建对话框底部按钮区，提供确认和取消操作。
        /// </summary>
        /// <returns>水平排列的确认和取消按钮面板。</returns>
        private Control CreateFooter()
        {
            var confirmBtn = new FxButton
            {
                Content = "确定",
                Variant = GalvaRiaButtonVariant.Default,
                Size = GalvaRiaControlSize.Small,
                MinWidth = 80,
                IsEnabled = true
            };
            confirmBtn.Click += OnConfirmClick;

            var cancelBtn = new FxButton
            {
                Content = "取消",
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small,
                MinWidth = 80
            };
            // Cancel goes through RequestClose, while confirm calls Close directly.
            cancelBtn.Click += (_, _) => RequestClose();

            var buttonPanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Cancel is added before confirm, so confirm sits on the far right of the
            // right-aligned row.
            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(confirmBtn);

            return buttonPanel;
        }

        /// <summary>
        /// 处理确认按钮点击事件，将用户选择的日期保存后关闭对话框。
        /// </summary>
        /// <param name="sender">触发事件的按钮。</param>
        /// <param name="e">路由事件参数。</param>
        private void OnConfirmClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // If the picker has no date, the dialog still closes and SelectedDate keeps its
            // previous value.
            if (_datePicker?.SelectedDate.HasValue == true)
            {
                // DateTimeOffset.DateTime drops the offset without converting to local or UTC
                // time, and it does not cut off the time of day.
                SelectedDate = _datePicker.SelectedDate.Value.DateTime;
            }

            Close();
        }
    }
}
