/*
 * Keeps a restore button in the main grid's header row that is shown only while the current sort
 * field or sort order differs from the provider's defaults, and that puts the defaults back when
 * clicked. When data caching or a replot completes, HandleColumnSort runs: it first has LocateIcon
 * create the button if needed, then recomputes whether it should be visible. An incoming
 * ShowColumnRestore event with a ColumnRestoreStateArgs payload sets the button's text and
 * visibility directly; any other payload leads to the same recomputation. RemoveComponent detaches
 * the button, so a later LocateIcon builds a fresh one.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using System;
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    /// 列排序恢复组件。
    /// 在表头区域显示一个「恢复」按钮，点击后将列排序恢复到默认状态，
    /// 并通知上层排序字段已变更、需要重绘。
    /// </summary>
    internal class ColumnSortRestoreFunction : PaintGridFunctionBase
    {
        private const string DefaultRestoreText = "恢复";
        private FxButton? _restoreButton;

        /// <summary>
        /// The base constructor stores these three event types as the set this component asks the
        /// host to forward to OnNotifyCustomizedEvent.
        /// </summary>
        public ColumnSortRestoreFunction()
            : base([PaintGridEventType.RequestDataCachedComplete, PaintGridEventType.ReplotDataComplete, PaintGridEventType.ShowColumnRestore])
        {
        }

        public override PaintGridComponentType ComponentType =>PaintGridComponentType.ColumnSortRestore;

        public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs? e)
        {
            switch (type)
            {
                case PaintGridEventType.RequestDataCachedComplete:
                case PaintGridEventType.ReplotDataComplete:
                    HandleColumnSort();
                    break;
                case PaintGridEventType.ShowColumnRestore:
                    HandleRestoreState(e);
                    break;
            }
        }

        private void HandleColumnSort()
        {
            LocateIcon();
            // The button is touched only when the header draw area has a QuoteFields.zero entry
            // and LocateIcon actually created the button, which needs the main grid to be visible.
            if (DataProvider.HeadersDrawArea.ContainsKey(QuoteFields.zero) && _restoreButton != null)
            {
                // The button is visible when either the field or the order is off its default,
                // e.g. default field with a non-default order still shows it.
                var shouldShow = !DataProvider.SortField.Equals(DataProvider.DefaultSortField)
                    || DataProvider.SortOrderType != DataProvider.DefaultSortOrderType;
                // This is read before IsVisible is reassigned, so it compares against the old
                // state. If the grid is sorted on a non-default field and the button was hidden,
                // the host is notified once; later replots with no change send nothing.
                var stateChanged = _restoreButton.IsVisible != shouldShow;
                _restoreButton.Content = DefaultRestoreText;
                _restoreButton.IsVisible = shouldShow;
                if (stateChanged)
                {
                    NotifyHost(
                        PaintGridEventType.ShowColumnRestore,
                        new ColumnRestoreStateArgs(shouldShow, string.Empty));
                }
            }
        }

        private void HandleRestoreState(DataGridBaseEventArgs? e)
        {
            if (_restoreButton == null)
                return;

            // A null payload or any other args type falls through and recomputes visibility from
            // the sort state.
            if (e is ColumnRestoreStateArgs restoreState)
            {
                _restoreButton.Content = string.IsNullOrWhiteSpace(restoreState.DisplayText)
                    ? DefaultRestoreText
                    : restoreState.DisplayText;
                _restoreButton.IsVisible = restoreState.IsVisible;
                return;
            }

            HandleColumnSort();
        }

        private void LocateIcon()
        {
            // If the main grid is hidden, nothing is created and HandleColumnSort then skips its
            // work.
            if (Containers.GetMainGrid().IsVisible && DataProvider.HeadersDrawArea.ContainsKey(QuoteFields.zero))
            {
                if (_restoreButton == null)
                {
                    _restoreButton = new FxButton()
                    {
                        Content = DefaultRestoreText,
                        Variant = GalvaRiaButtonVariant.TextPrimary,
                        Height = 23,
                        MinHeight = 0,
                        MinWidth = 0,
                        Padding = new Thickness(0),
                        IsVisible = false,
                        Margin = new Thickness(0, 0, 10, 0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };
                    _restoreButton.SetForegroundKey("Brush.TextBrand");
                    _restoreButton.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextBrand"));
                    _restoreButton.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextBrand"));
                    _restoreButton.SetFontSizeKey(GalvaRia.UI.FontKeys.Smallest);
                    // The Click handler is attached once per created button; after RemoveComponent
                    // a new button gets its own handler.
                    _restoreButton.Click += RestoreDefaultSort;
                    Containers.GetMainGrid().Children.Add(_restoreButton);
                    Grid.SetRow(_restoreButton, 0);
                    Grid.SetRowSpan(_restoreButton, 1);
                    Grid.SetColumnSpan(_restoreButton, 1);
                    _restoreButton.ZIndex = 10;
                }

                // This runs on every call and replaces the right-side margin from the initializer
                // with a left offset of 25.
                _restoreButton.Margin = new Thickness(25, 0, 0, 0);
            }
        }

        private void RestoreDefaultSort(object? sender, RoutedEventArgs e)
        {
            // When SecurityGrid does not implement IBoardTypeSettable, the sort is left unchanged
            // and no ColumnSort event is raised, but the button is still hidden and a full replot
            // is still requested.
            if (SecurityGrid is IBoardTypeSettable boardTypeSettable)
            {
                boardTypeSettable.SetDefaultFields(DataProvider.DefaultSortField, DataProvider.DefaultSortOrderType);
                NotifyHost(PaintGridEventType.ColumnSort);
            }

            if (_restoreButton != null)
            {
                _restoreButton.Content = DefaultRestoreText;
                _restoreButton.IsVisible = false;
            }

            NotifyHost(PaintGridEventType.ReplotAllGrid);
        }

        public override void RemoveComponent()
        {
            if (_restoreButton?.Parent is Panel parent)
            {
                parent.Children.Remove(_restoreButton);
            }

            // Clearing the field lets the next LocateIcon build and attach a new button.
            _restoreButton = null;
        }
    }
}
