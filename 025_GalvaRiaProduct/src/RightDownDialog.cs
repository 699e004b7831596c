/*
 * Shows a fixed-size modal notice listing each paid permission being downgraded and its target
 * level, and reports whether the user confirmed it. ShowAsync builds the dialog, which wraps a
 * private content class. That content renders a wrapped notice above a two-column table built from
 * the RightDown message map. On confirm, it runs a callback that sets the dialog's _confirmed
 * flag. The flag is read only after the window closes: either by awaiting ShowDialog on an owner,
 * or, without one, through a TaskCompletionSource completed from the Closed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.ServiceBase;
using GalvaRia.UI;

namespace GalvaRia.Product
{
    /// <summary>
    /// 降档提示模态窗口
    /// </summary>
    internal sealed class RightDownDialog : GalvaRiaModalDialogWindow
    {
        /// <summary>
        /// 弹窗宽度
        /// </summary>
        private const double DialogWidth = 800d;

        private const double DialogHeight = 404d;
        private const double TableTopGap = 12d;
        private const double TableRowHeight = 36d;

        /// <summary>
        /// Starts false and is set only by the confirm callback handed to the content, so closing
        /// the dialog any other way makes ShowAsync return false.
        /// </summary>
        private bool _confirmed;

        /// <summary>
        /// 初始化降档提示窗口
        /// </summary>
        /// <param name="rightDownInfo">降档提示消息</param>
        public RightDownDialog(RightDown rightDownInfo)
            : base("降档提示", null!, DialogWidth, DialogHeight)
        {
            ArgumentNullException.ThrowIfNull(rightDownInfo);

            // Equal min and max bounds pin the window at 800 by 404 so it cannot be resized.
            MinWidth = DialogWidth;
            MaxWidth = DialogWidth;
            MinHeight = DialogHeight;
            MaxHeight = DialogHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            GalvaRiaAutomation.SetControl(this, "降档提示", "展示 Level 2 权限降为 Level 1 的市场明细", AutomationControlType.Window);

            // The lambda captures this dialog, which lets the nested content report confirmation
            // by writing the flag directly.
            RightDownDialogContent content = new(rightDownInfo, () => _confirmed = true);
            ConfigureStandardDialogContent(
                content,
                GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly("确定", footerText:
 "点击确定后，客户端会自动重启，并按上述降权信息重新完成认证。"),
                content);
        }

        /// <summary>
        /// 显示降档提示模态窗口
        /// </summary>
        /// <param name="owner">所有者窗口</param>
        /// <param name="rightDownInfo">降档提示消息</param>
        /// <returns>是否已确认</returns>
        public static async Task<bool> ShowAsync(Window? owner, RightDown rightDownInfo)
        {
            RightDownDialog dialog = new(rightDownInfo);

            // With an owner, the dialog is shown modally and ShowDialog's task finishes when it
            // closes, so the flag can be read right afterwards.
            if (owner is not null)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                await dialog.ShowDialog(owner);
                return dialog._confirmed;
            }

            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Without an owner, Show returns at once, so completion has to come from the Closed
            // event. RunContinuationsAsynchronously keeps the awaiting caller's continuation from
            // running inline inside the Closed handler, and TrySetResult tolerates a repeated
            // event.
            TaskCompletionSource<bool> closeTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            dialog.Closed += (_, _) => closeTcs.TrySetResult(dialog._confirmed);
            dialog.Show();
            return await closeTcs.Task;
        }

        /// <summary>
        /// 降档提示模态弹窗内容
        /// </summary>
        private sealed class RightDownDialogContent : GalvaRiaModalDialogContentBase
        {
            /// <summary>
            /// 确认回调
            /// </summary>
            private readonly Action _onConfirm;

            /// <summary>
            /// 初始化降档提示模态弹窗内容
            /// </summary>
            /// <param name="rightDownInfo">降档提示消息</param>
            /// <param name="onConfirm">确认回调</param>
            public RightDownDialogContent(RightDown rightDownInfo, Action onConfirm)
            {
                _onConfirm = onConfirm;
                Content = BuildContent(rightDownInfo);
            }

            /// <inheritdoc />
            public override Task<bool> ConfirmAsync()
            {
                // Runs the callback that sets the dialog's flag and always reports true, with no
                // asynchronous work.
                _onConfirm();
                return Task.FromResult(true);
            }

            private static Control BuildContent(RightDown rightDownInfo)
            {
                FxTextBlock noticeText = new()
                {
                    Text = "根据监管规定，Level 2账号权益只能在一个终端上使用。当前终端需要按以下市场明细降为Level 1 使用。",
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = Themes.Fonts[LineHeightKeys.Height18],
                };
                noticeText.SetForegroundKey("Brush.TextPrimary");
                noticeText.SetFontSizeKey(FontKeys.Normal);

                Control table = BuildMessageTable(rightDownInfo.RightDownMessage);
                GalvaRiaAutomation.SetControl(table, "降档明细", "展示付费权限和降档目标", AutomationControlType.Table);

                // Auto gives the notice its wrapped text height, and * hands the remaining space
                // to the table host. The host's top alignment keeps a short table directly under
                // the notice instead of stretching it.
                FxGrid layout = new()
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                };
                layout.SetRowSpacingMetric(ComponentMetricKeys.PaddingSm);

                FxBorder tableHost = new()
                {
                    Child = table,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0d, TableTopGap, 0d, 0d),
                };

                Grid.SetRow(noticeText, 0);
                Grid.SetRow(tableHost, 1);
                layout.Children.Add(noticeText);
                layout.Children.Add(tableHost);

                FxBorder root = new()
                {
                    Child = layout,
                };
                root.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm);
                return root;
            }

            private static Control BuildMessageTable(IReadOnlyDictionary<string, string> messageMap)
            {
                // Keys and Values are copied separately and paired by index, which relies on the
                // dictionary enumerating both in the same order, as Dictionary does.
                string[] rightLevels = messageMap.Keys.ToArray();
                string[] downgradeTargets = messageMap.Values.ToArray();

                FxGrid table = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                table.RowDefinitions.Add(new RowDefinition(TableRowHeight, GridUnitType.Pixel));
                // The header's isLastRow argument is true only for an empty map, so a header with
                // no data rows drops its bottom divider just as a final data row would.
                table.Children.Add(CreateCell("付费权限", isHeader: true, row: 0, column: 0, rightLevels.Length == 0));
                table.Children.Add(CreateCell("降档至", isHeader: true, row: 0, column: 1, rightLevels.Length == 0));

                // Each entry adds one fixed 36-pixel row below the header. With two entries, the
                // rows are 0 (header), 1 and 2; row 2 counts as the last row, and the table is 3 ×
                // 36 = 108 pixels tall.
                for (int index = 0; index < rightLevels.Length; index++)
                {
                    int rowIndex = index + 1;
                    bool isLastRow = index == rightLevels.Length - 1;
                    table.RowDefinitions.Add(new RowDefinition(TableRowHeight, GridUnitType.Pixel));
                    table.Children.Add(CreateCell(rightLevels[index], isHeader: false, row: rowIndex, column: 0, isLastRow));
                    table.Children.Add(CreateCell(downgradeTargets[index], isHeader: false, row: rowIndex, column: 1, isLastRow));
                }

                // The outer border supplies the one-pixel frame and the rounded corners, which is
                // why cells leave out their own edge on the last row and in the right column.
                FxBorder host = new()
                {
                    Child = table,
                };
                host.SetBackgroundKey("Brush.SurfaceQuaternary2");
                host.SetBorderBrushKey("Brush.Border12");
                host.BorderThickness = new Thickness(1d);
                host.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
                GalvaRiaAutomation.SetControl(host, "降档明细表", $"共 {messageMap.Count} 条降档明细", AutomationControlType.Table);
                return host;
            }

            private static Border CreateCell(string text, bool isHeader, int row, int column, bool isLastRow)
            {
                FxTextBlock textBlock = new()
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = Themes.Fonts[LineHeightKeys.Height18],
                };
                textBlock.SetForegroundKey(isHeader ? "Brush.TextSecondary" : "Brush.TextPrimary");
                textBlock.SetFontSizeKey(FontKeys.Normal);

                FxBorder border = new()
                {
                    Height = TableRowHeight,
                    Padding = new Thickness(8d, 0d),
                    BorderThickness = new Thickness(0d, 0d, column == 0 ? 1d : 0d, isLastRow ? 0d : 1d),
                    Child = textBlock,
                };
                border.SetBackgroundKey("Brush.SurfaceQuaternary2");
                border.SetBorderBrushKey("Brush.Border12");
                // Header cells get a 表头 prefix in their automation name and data cells a 降档明细
                // prefix, so assistive tools can tell them apart, while the content value stays
                // the plain cell text.
                GalvaRiaAutomation.SetContent(border, isHeader ? $"表头 {text}" : $"降档明细 {text}", text, AutomationControlType.Text);
                Grid.SetRow(border, row);
                Grid.SetColumn(border, column);
                return border;
            }
        }
    }
}
