/*
 * Listens to routed events on a root control and reports user interactions inside it through
 * TradeActionLog.ReportControlAction, without logging any entered values. Handlers are registered
 * with handledEventsToo, so they also see events that inner controls have already handled. Pointer
 * and key presses record a user-intent time. Selection, toggle and text changes are reported only
 * within two seconds of that time, which filters out changes made by code. Instances come from
 * Attach and stay attached until the caller disposes them.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 交易页面控件行为日志探针。
    /// 只附加路由事件监听器，不修改页面控件，也不记录输入值或控件业务内容。
    /// </summary>
    internal sealed class TradeControlActionTracker : IDisposable
    {
        /// <summary>
        /// For example, after a key press at time t, a selection change at t+1.5s is logged and one
        /// at t+3s is not.
        /// </summary>
        private static readonly TimeSpan UserIntentWindow = TimeSpan.FromSeconds(2);

        private readonly Control _root;
        private readonly string _pageName;
        /// <summary>
        /// Text boxes with an open edit session: each is added on its first user text change and
        /// removed when it loses focus.
        /// </summary>
        private readonly HashSet<TextBox> _editingTextBoxes = new();
        /// <summary>
        /// Starts at DateTime.MinValue, so HasRecentUserIntent is false until the first press.
        /// </summary>
        private DateTime _lastUserIntentAtUtc;
        private bool _disposed;

        private TradeControlActionTracker(Control root, string pageName)
        {
            _root = root;
            _pageName = pageName;

            // Pointer and key events use Tunnel routing so the intent time is set before child
            // controls react and raise the change events checked against it.
            _root.AddHandler(InputElement.PointerPressedEvent,
                OnPointerPressed, RoutingStrategies.Tunnel, true);
            _root.AddHandler(InputElement.TappedEvent,
                OnTapped, RoutingStrategies.Bubble, true);
            _root.AddHandler(InputElement.RightTappedEvent,
                OnRightTapped, RoutingStrategies.Bubble, true);
            _root.AddHandler(InputElement.DoubleTappedEvent,
                OnDoubleTapped, RoutingStrategies.Bubble, true);
            _root.AddHandler(InputElement.KeyDownEvent,
                OnKeyDown, RoutingStrategies.Tunnel, true);
            _root.AddHandler(Button.ClickEvent,
                OnButtonClick, RoutingStrategies.Bubble, true);
            _root.AddHandler(MenuItem.ClickEvent,
                OnMenuItemClick, RoutingStrategies.Bubble, true);
            _root.AddHandler(SelectingItemsControl.SelectionChangedEvent,
                OnSelectionChanged, RoutingStrategies.Bubble, true);
            _root.AddHandler(ToggleButton.IsCheckedChangedEvent,
                OnToggleChanged, RoutingStrategies.Bubble, true);
            _root.AddHandler(TextBox.TextChangedEvent,
                OnTextChanged, RoutingStrategies.Bubble, true);
            _root.AddHandler(InputElement.LostFocusEvent,
                OnLostFocus, RoutingStrategies.Bubble, true);
        }

        /// <summary>
        /// A null root throws. pageName is not checked; null is logged as empty after
        /// normalization.
        /// </summary>
        internal static IDisposable Attach(Control root, string pageName)
        {
            ArgumentNullException.ThrowIfNull(root);
            return new TradeControlActionTracker(root, pageName);
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return;
            _disposed = true;

            _root.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            _root.RemoveHandler(InputElement.TappedEvent, OnTapped);
            _root.RemoveHandler(InputElement.RightTappedEvent, OnRightTapped);
            _root.RemoveHandler(InputElement.DoubleTappedEvent, OnDoubleTapped);
            _root.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            _root.RemoveHandler(Button.ClickEvent, OnButtonClick);
            _root.RemoveHandler(MenuItem.ClickEvent, OnMenuItemClick);
            _root.RemoveHandler(SelectingItemsControl.SelectionChangedEvent, OnSelectionChanged);
            _root.RemoveHandler(ToggleButton.IsCheckedChangedEvent, OnToggleChanged);
            _root.RemoveHandler(TextBox.TextChangedEvent, OnTextChanged);
            _root.RemoveHandler(InputElement.LostFocusEvent, OnLostFocus);

            // Clearing the set releases the references to text boxes that were still mid-edit.
            _editingTextBoxes.Clear();
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _lastUserIntentAtUtc = DateTime.UtcNow;
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            _lastUserIntentAtUtc = DateTime.UtcNow;

            // Every key refreshes the intent time, but only Tab, Enter, Escape and Space are
            // logged, for example as "key-enter".
            var control = FindControl(e.Source);
            if (control != null
                && e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Space)
            {
                TradeActionLog.ReportControlAction(
                    _pageName,
                    "key-" + e.Key.ToString().ToLowerInvariant(),
                    control);
            }
        }

        private void OnTapped(object? sender, TappedEventArgs e)
        {
            var control = FindControl(e.Source);
            if (control == null) return;

            // Taps anywhere inside a DataGrid, including the grid itself, are reported against the
            // grid with its SelectedIndex.
            var grid = FindAncestor<DataGrid>(control);
            if (grid != null)
            {
                TradeActionLog.ReportControlAction(
                    _pageName,
                    "data-grid-single-click",
                    grid,
                    $"selected-index:{grid.SelectedIndex}");
                return;
            }

            // Controls covered by the click, selection or text handlers are skipped to avoid
            // reporting one tap twice.
            if (IsHandledBySpecificEvent(control)) return;

            TradeActionLog.ReportControlAction(
                _pageName,
                "single-click",
                control);
        }

        private void OnRightTapped(object? sender, TappedEventArgs e)
        {
            var control = FindControl(e.Source);
            if (control == null) return;

            // A right-click inside a grid is attributed to the grid; elsewhere it goes to the
            // tapped control.
            var actionTarget = FindAncestor<DataGrid>(control) as Control ?? control;
            TradeActionLog.ReportControlAction(_pageName, "right-click", actionTarget);
        }

        private void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            var control = FindControl(e.Source);
            if (control == null) return;

            var grid = FindAncestor<DataGrid>(control);
            if (grid != null)
            {
                TradeActionLog.ReportControlAction(
                    _pageName,
                    "data-grid-double-click",
                    grid,
                    $"selected-index:{grid.SelectedIndex}");
                return;
            }

            TradeActionLog.ReportControlAction(_pageName, "double-click", control);
        }

        private void OnButtonClick(object? sender, RoutedEventArgs e)
        {
            // Only reported when the routed source is the Button itself.
            if (e.Source is not Button button) return;
            TradeActionLog.ReportControlAction(_pageName, "button-click", button);
        }

        private void OnMenuItemClick(object? sender, RoutedEventArgs e)
        {
            if (e.Source is not MenuItem menuItem) return;
            TradeActionLog.ReportControlAction(_pageName, "menu-item-click", menuItem);
        }

        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!HasRecentUserIntent()) return;
            if (e.Source is not Control control) return;

            // The first matching arm wins. ComboBox, TabControl and ListBox derive from
            // SelectingItemsControl, so they must precede the generic arm to get their own action
            // names.
            var (action, index) = control switch
            {
                ComboBox comboBox => ("combo-box-selection", comboBox.SelectedIndex),
                DataGrid grid => ("data-grid-selection", grid.SelectedIndex),
                TabControl tabControl => ("tab-selection", tabControl.SelectedIndex),
                ListBox listBox => ("list-selection", listBox.SelectedIndex),
                SelectingItemsControl selector => ("selection-changed", selector.SelectedIndex),
                _ => (string.Empty, -1)
            };
            if (action.Length == 0) return;

            TradeActionLog.ReportControlAction(
                _pageName, action, control, $"selected-index:{index}");
        }

        private void OnToggleChanged(object? sender, RoutedEventArgs e)
        {
            if (!HasRecentUserIntent()) return;
            if (e.Source is not ToggleButton toggle) return;

            // A null IsChecked (indeterminate) is reported as unchecked.
            var state = toggle.IsChecked == true ? "checked" : "unchecked";
            TradeActionLog.ReportControlAction(
                _pageName, "toggle-changed", toggle, state);
        }

        private void OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!HasRecentUserIntent()) return;
            if (e.Source is not TextBox textBox || textBox.IsReadOnly) return;
            // Add returns false while a session is already open, so only the first change of each
            // session is logged.
            if (!_editingTextBoxes.Add(textBox)) return;

            // Only whether the field is masked is logged: a PasswordChar of '\0' means plain text;
            // any other character means password.
            var fieldKind = textBox.PasswordChar == '\0' ? "text" : "password";
            TradeActionLog.ReportControlAction(
                _pageName, "text-edit-started", textBox, "field-kind:" + fieldKind);
        }

        private void OnLostFocus(object? sender, RoutedEventArgs e)
        {
            if (e.Source is not TextBox textBox) return;
            // Losing focus without an open session logs nothing, so each logged finish pairs with
            // a logged start.
            if (!_editingTextBoxes.Remove(textBox)) return;

            var fieldKind = textBox.PasswordChar == '\0' ? "text" : "password";
            TradeActionLog.ReportControlAction(
                _pageName, "text-edit-finished", textBox, "field-kind:" + fieldKind);
        }

        private bool HasRecentUserIntent()
        {
            return DateTime.UtcNow - _lastUserIntentAtUtc <= UserIntentWindow;
        }

        private static bool IsHandledBySpecificEvent(Control control)
        {
            // Mirrors the types that the specific handlers report, plus anything inside a
            // DataGrid.
            return control is Button
                or MenuItem
                or ComboBox
                or TabItem
                or ListBoxItem
                or TextBox
                || FindAncestor<DataGrid>(control) != null;
        }

        private static Control? FindControl(object? source)
        {
            return source as Control;
        }

        /// <summary>
        /// Checks the control itself before its ancestors, so a tap on the grid itself also finds
        /// the grid.
        /// </summary>
        private static T? FindAncestor<T>(Control control) where T : Control
        {
            if (control is T typed) return typed;
            return control.FindAncestorOfType<T>();
        }
    }
}
