/*
 * Builds the login account field: a watermark text box with an account icon, plus a trailing
 * button that opens a popup listing earlier accounts under the whole control. Account history is
 * not stored here; it is pulled from a caller-supplied provider function each time the list is
 * needed, then filtered, deduplicated and reversed before rows are built. Choosing a row copies
 * its name into the text box, raises UserSelected, closes the popup and returns focus to the
 * input. A row's delete button only raises UserDeleted; the list changes only when
 * RefreshDropDownState or SetHistoryProvider runs again.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.LoginBox
{
    /// <summary>
    /// 登录账号输入控件。
    /// 输入框主体和历史账号触发按钮保持同一高度，按钮右侧留出 4px 间距。
    /// </summary>
    public class UserNameTextBox : IconInput
    {
        /// <summary>
        /// Theme resource keys resolved by the brush helpers, not colour values, so the popup
        /// follows theme changes.
        /// </summary>
        private const string LoginHistoryPopupBackgroundBrushKey = "LoginBox.FormTabBackground";
        private const string LoginHistoryPopupForegroundBrushKey = "LoginBox.FormPrimaryText";
        private const string LoginHistoryDeleteIconBrushKey = "LoginBox.FormMutedText";
        /// <summary>
        /// With 28px rows, up to 6 rows fit (6 × 28 = 168); a seventh row makes 196, which exceeds
        /// 180 and turns the vertical scroll bar on in RefreshHistoryPopup.
        /// </summary>
        private const double HistoryPopupMaxHeight = 180;
        private const double HistoryPopupBorderThickness = 1;
        private const double HistoryPopupMinWidth = 120;
        private const double HistoryRowHeight = 28;
        /// <summary>
        /// Extra bottom padding of the popup border, 0.3 × 28 = 8.4px, placed outside the scroll
        /// viewer so it never scrolls away.
        /// </summary>
        private const double HistoryPopupBottomGapRatio = 0.3;
        private const double HistoryRowHorizontalPadding = 10;
        private const double HistoryRowRightPadding = 4;
        private const double HistoryRowTextRightMargin = 8;
        private const double HistoryDeleteButtonSize = 24;
        private const double HistoryDeleteIconSize = 16;

        public event Action<UserRecord> UserSelected;
        public event Action<UserRecord> UserDeleted;
        /// <summary>
        /// Stays null until SetHistoryProvider is called; a null provider is read as an empty
        /// history, which keeps the popup closed.
        /// </summary>
        private Func<IReadOnlyList<UserRecord>> _historyProvider;
        /// <summary>
        /// Set in the constructor by CreateHistoryPopup, which also assigns _historyScrollViewer
        /// and _historyPopupBorder, so those two are usable only after construction.
        /// </summary>
        private readonly Popup _historyPopup;
        private FxScrollViewer _historyScrollViewer;
        private FxBorder _historyPopupBorder;
        /// <summary>
        /// Field initializers run before the constructor body, so the icon and button already exist
        /// when the constructor wires them up.
        /// </summary>
        private readonly GalvaRiaIcon _dropDownIcon = CreateDropDownIcon(FigmaIconKeys.CommonArrowDown12);
        private readonly Button _dropDownButton = CreateDropDownButton();
        private readonly StackPanel _historyListPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
        };

        /// <summary>
        /// Public field holding the actual input; the 24-character limit applies to typed text.
        /// </summary>
        public WaterMarkTextBox TextBox = new WaterMarkTextBox
        {
            MaxLength = 24,
            VerticalAlignment = VerticalAlignment.Center,
            // 账号输入框与图标对齐设置
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        public string Text {
            get => TextBox.Text;
            set => TextBox.Text = value;
        }
        /// <summary>
        /// Order matters: _historyPopup must be created before UpdateDropDownState, which writes
        /// IsOpen on it.
        /// </summary>
        public UserNameTextBox()
        {
            TextBox.SetMarkContent("请输入账号");
            GalvaRiaAutomation.SetControl(
                this,
                "登录账号输入框",
                "输入账号，或展开历史账号列表",
                AutomationControlType.Edit);
            GalvaRiaAutomation.SetControl(
                TextBox.TxtMain,
                "账号",
                "请输入登录账号",
                AutomationControlType.Edit);
            Margin = new Thickness(0);
            _dropDownButton.Content = _dropDownIcon;
            GalvaRiaAutomation.SetControl(
                _dropDownButton,
                "历史账号",
                "展开或收起历史登录账号列表",
                AutomationControlType.Button);
            // The drop-down button is handed to the base control as its trailing element, so it
            // sits inside the same box as the input.
            Tail = _dropDownButton;

            RepaintByImageKey(TextBox, FigmaIconKeys.CommonAccount24, "");
            TextBox.ApplyModernLoginStyle();
            ApplyModernLoginStyle();

            _historyPopup = CreateHistoryPopup();
            _dropDownButton.Click += OnDropDownButtonClick;
            // The arrow follows the popup's Opened and Closed events rather than the click, so a
            // light-dismiss close also turns it back to the down arrow.
            _historyPopup.Opened += (_, _) => UpdateDropDownIcon(true);
            _historyPopup.Closed += (_, _) => UpdateDropDownIcon(false);
            UpdateDropDownState("ctor");
        }

        private static GalvaRiaIcon CreateDropDownIcon(string iconKey)
        {
            return new GalvaRiaIcon(iconKey, LoginHistoryDeleteIconBrushKey, "LoginBox.FormLink")
            {
                SizePattern = IconSizePattern.Middle,
            };
        }

        private static Button CreateDropDownButton()
        {
            // The 44px height matches the 44px minimum height set by
            // WaterMarkTextBox.ApplyModernLoginStyle, so button and input line up. Focusable is
            // false, so the button cannot take keyboard focus.
            return new Button
            {
                Width = HistoryRowHeight,
                Height = 44,
                MinWidth = HistoryRowHeight,
                MinHeight = 44,
                Padding = new Thickness(0),
                // 透明背景、透明边框，按钮右侧保留 4px 间距。
                Margin = new Thickness(0, 0, HistoryRowRightPadding, 0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// The provider is stored, not called here. It is invoked again on every refresh and click,
        /// so it should return the current history each time.
        /// </summary>
        public void SetHistoryProvider(Func<IReadOnlyList<UserRecord>> historyProvider)
        {
            _historyProvider = historyProvider;
            UpdateDropDownState(nameof(SetHistoryProvider));
        }

        /// <summary>
        /// Call after the history changes (for example after handling UserDeleted) so an open list
        /// is rebuilt, or closed if nothing remains.
        /// </summary>
        public void RefreshDropDownState()
        {
            UpdateDropDownState(nameof(RefreshDropDownState));
        }

        /// <summary>
        /// With no displayable accounts the click does nothing. Otherwise rows are rebuilt before
        /// IsOpen is toggled, so an opening click always shows fresh data. Errors are logged and
        /// swallowed so a failing provider cannot break the login form.
        /// </summary>
        private void OnDropDownButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var history = GetDisplayUserRecords();
                if (history.Count == 0)
                {
                    return;
                }
                RefreshHistoryPopup(history);
                _historyPopup.IsOpen = !_historyPopup.IsOpen;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"{nameof(UserNameTextBox)}.{nameof(OnDropDownButtonClick)}: 打开账号下拉失败: {ex}");
            }
        }

        private void UpdateDropDownIcon(bool isOpen)
        {
            _dropDownIcon.IconKey = isOpen
                ? FigmaIconKeys.CommonArrowUp12
                : FigmaIconKeys.CommonArrowDown12;
        }

        /// <summary>
        /// Drops null, guest and blank-name records, then groups by name with trailing spaces
        /// removed and case-sensitive comparison, keeping the last record of each group, and
        /// reverses the result. Example: provider order [a, b, "a "] gives groups a:[a, "a "] and
        /// b:[b], so the selection is ["a ", b], reversed to [b, "a "]. The shown name keeps its
        /// trailing spaces because only the grouping key is trimmed.
        /// </summary>
        private IReadOnlyList<UserRecord> GetDisplayUserRecords()
        {
            var records = _historyProvider?.Invoke() ?? Array.Empty<UserRecord>();
            return records
                .Where(record => record != null
                    && !record.IsGuest()
                    && !string.IsNullOrWhiteSpace(record.InputedUserName))
                .GroupBy(record => record.InputedUserName.TrimEnd(), StringComparer.Ordinal)
                .Select(group => group.Last())
                .Reverse()
                .ToList();
        }

        /// <summary>
        /// The button is always left enabled and opaque; an empty history closes the popup, and an
        /// open popup is rebuilt in place, while a closed one is left alone until the next click.
        /// </summary>
        private void UpdateDropDownState(string source)
        {
            var history = GetDisplayUserRecords();
            _dropDownButton.IsEnabled = true;
            _dropDownButton.Opacity = 1;
            if (history.Count == 0)
            {
                _historyPopup.IsOpen = false;
                return;
            }
            if (_historyPopup.IsOpen)
            {
                RefreshHistoryPopup(history);
            }
        }

        private Popup CreateHistoryPopup()
        {
            // Scroll bars start disabled; RefreshHistoryPopup turns the vertical one on only when
            // the rows exceed the maximum height.
            _historyScrollViewer = new FxScrollViewer
            {
                MaxHeight = HistoryPopupMaxHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _historyListPanel,
            };
            ScrollViewerExtension.SetBackgroundKey(_historyScrollViewer, "Brush.Transparent");
            _historyPopupBorder = new FxBorder
            {
                BorderThickness = new Thickness(HistoryPopupBorderThickness),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Padding = new Thickness(0, 0, 0, HistoryRowHeight * HistoryPopupBottomGapRatio),
                Child = _historyScrollViewer,
            };
            BorderExtension.SetBackgroundKey(_historyPopupBorder, LoginHistoryPopupBackgroundBrushKey);
            BorderExtension.SetBorderBrushKey(_historyPopupBorder, "Brush.Border12");
            // Anchored under the whole control with a 4px gap; light dismiss closes it on an
            // outside click, which fires Closed and resets the arrow.
            return new FxPopup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 4,
                IsLightDismissEnabled = true,
                Child = _historyPopupBorder,
            };
        }

        /// <summary>
        /// Rows are cleared and rebuilt each time, so nothing from an earlier list survives.
        /// </summary>
        private void RefreshHistoryPopup(IReadOnlyList<UserRecord> userRecords)
        {
            _historyListPanel.Children.Clear();
            // Popup 的 PlacementTarget 指向整个 UserNameTextBox（输入框+按钮）→ Bounds.Width 已等于输入框+按钮总宽。
            var popupWidth = Math.Max(Bounds.Width, HistoryPopupMinWidth);
            _historyPopupBorder.Width = popupWidth;
            var rowCount = userRecords.Count;
            var contentHeight = rowCount * HistoryRowHeight;
            _historyScrollViewer.VerticalScrollBarVisibility = contentHeight > HistoryPopupMaxHeight
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;

            foreach (var userRecord in userRecords)
            {
                _historyListPanel.Children.Add(BuildHistoryRow(userRecord));
            }
        }

        /// <summary>
        /// Each row is a fixed 28px border whose grid gives the name the remaining width, trimmed
        /// with an ellipsis, and the delete button its own 24px auto column.
        /// </summary>
        private Control BuildHistoryRow(UserRecord userRecord)
        {
            var row = new FxBorder
            {
                Height = HistoryRowHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(HistoryRowHorizontalPadding, 0, HistoryRowRightPadding, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            GalvaRiaAutomation.SetControl(
                row,
                $"历史账号 {userRecord.InputedUserName}",
                "选择该账号并回到登录密码输入",
                AutomationControlType.ListItem);

            var contentGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };

            var accountText = new FxTextBlock { Text = userRecord.InputedUserName };
            accountText.SetForegroundKey(LoginHistoryPopupForegroundBrushKey);
            accountText.VerticalAlignment = VerticalAlignment.Center;
            accountText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            accountText.Margin = new Thickness(0, 0, HistoryRowTextRightMargin, 0);
            Grid.SetColumn(accountText, 0);
            contentGrid.Children.Add(accountText);

            var deleteButton = CreateHistoryDeleteButton(userRecord);
            Grid.SetColumn(deleteButton, 1);
            contentGrid.Children.Add(deleteButton);
            row.Child = contentGrid;

            // 鼠标悬停高亮
            BorderExtension.SetBackgroundKey(row, "Brush.Transparent");
            // Hover only swaps the resource key; the row background returns to transparent on
            // exit.
            row.PointerEntered += (_, _) => BorderExtension.SetBackgroundKey(row, "Brush.Black8");
            row.PointerExited += (_, _) => BorderExtension.SetBackgroundKey(row, "Brush.Transparent");

            // Text is set before UserSelected fires, so handlers read the chosen name. Focus is
            // restored before the caret is moved to the end of that name.
            row.Tapped += (_, _) =>
            {
                Text = userRecord.InputedUserName;
                UserSelected?.Invoke(userRecord);
                _historyPopup.IsOpen = false;
                TextBox.TxtMain.Focus();
                TextBox.TxtMain.CaretIndex = this.Text.Length;
            };
            return row;
        }

        private FxButton CreateHistoryDeleteButton(UserRecord userRecord)
        {
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.TextPrimary,
                // 按钮样式保持中性，避免删除入口抢走卡片视觉权重。
                Size = GalvaRiaControlSize.Small,
                IconKey = FigmaIconKeys.CommonClose24,
                IconSize = HistoryDeleteIconSize,
                IconFillColorKey = LoginHistoryDeleteIconBrushKey,
                Width = HistoryDeleteButtonSize,
                Height = HistoryDeleteButtonSize,
                MinWidth = HistoryDeleteButtonSize,
                MinHeight = HistoryDeleteButtonSize,
                Padding = new Thickness(0),
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            GalvaRiaAutomation.SetControl(
                button,
                $"删除历史账号 {userRecord.InputedUserName}",
                "删除该账号的登录历史和本地凭据",
                AutomationControlType.Button);

            // Marking Tapped handled stops the event from bubbling to the row, so pressing delete
            // does not also select the account. The popup stays open and the row stays listed
            // until the caller refreshes.
            button.Tapped += (_, e) => e.Handled = true;
            button.Click += (_, e) =>
            {
                e.Handled = true;
                UserDeleted?.Invoke(userRecord);
            };
            return button;
        }
    }
}
