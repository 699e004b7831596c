/*
 * Shows a small clickable restore label over the top row of the main grid once a header area for
 * QuoteFields.zero exists, and lets the user put the grid back to its default sort. Paint events
 * from the host position the label. Sort events also reveal it and send a ColumnRestoreState
 * notice back to the host, and restore-state events set its text and visibility. The single
 * _txtRestore instance is created lazily, reused across events and dropped by RemoveComponent,
 * after which the next positioning call builds a new one.
 */
using System.Collections.Generic;
using GalvaRia.Business.BasicData;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// 数据表中恢复列信息的控件响应：主要用于表格中所有列的排序，以及根据条件需要恢复其中的一列的关系绘制
/// </summary>
internal class ColumnSortRestoreFunction : PaintGridFunctionBase
{
    /// <summary>
    /// Shown whenever a restore-state event supplies blank or whitespace-only text, and restored
    /// after every click.
    /// </summary>
    private const string DefaultRestoreText = "恢复";
    /// <summary>
    /// Null until LocateIcon first runs with the grid visible and the QuoteFields.zero area
    /// present; every handler checks for null because events can arrive before that.
    /// </summary>
    private TextBlock _txtRestore;

    public override PaintGridComponentType ComponentType => PaintGridComponentType.ColumnSortRestore;

    /// <summary>
    /// Declares the three event types this function reacts to; OnNotifyCustomizedEvent ignores any
    /// other type.
    /// </summary>
    public ColumnSortRestoreFunction() : base([PaintGridEventType.PaintBorder, PaintGridEventType.SortColumn, PaintGridEventType.ColumnRestoreState])
    {
    }

    public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        switch (type)
        {
            case PaintGridEventType.PaintBorder:
                LocateIcon();
                break;
            case PaintGridEventType.SortColumn:
                HandleColumnSort();
                break;
            case PaintGridEventType.ColumnRestoreState:
                HandleRestoreState(e);
                break;
        }
    }

    private void HandleColumnSort()
    {
        LocateIcon();
        // The label is shown only if LocateIcon could create it; the host is then told the label
        // is visible with empty text, which HandleRestoreState turns into the default text.
        if (DataProvider.HeadersDrawArea.ContainsKey(QuoteFields.zero) && _txtRestore != null)
        {
            _txtRestore.Text = DefaultRestoreText;
            _txtRestore.IsVisible = true;
            NotifyHost(PaintGridEventType.ColumnRestoreState, new ColumnRestoreStateArgs(true, ""));
        }
    }

    /// <summary>
    /// 处理恢复状态及其显示文字。
    /// </summary>
    /// <param name="e">事件参数</param>
    private void HandleRestoreState(DataGridBaseEventArgs e)
    {
        if (_txtRestore == null)
        {
            return;
        }

        // A typed payload takes this branch and so never loops back into HandleColumnSort; any
        // other argument, including null, falls back to the sort path so the label is positioned
        // and shown.
        if (e is ColumnRestoreStateArgs stateArgs)
        {
            _txtRestore.Text = string.IsNullOrWhiteSpace(stateArgs.DisplayText) ? DefaultRestoreText : stateArgs.DisplayText;
            _txtRestore.IsVisible = stateArgs.IsVisible;
        }
        else
        {
            HandleColumnSort();
        }
    }

    private void LocateIcon()
    {
        // Both conditions must hold or nothing is created or moved, so a hidden grid leaves an
        // existing label where it was.
        if (Containers.GetMainGrid().IsVisible && DataProvider.HeadersDrawArea.ContainsKey(QuoteFields.zero))
        {
            if (_txtRestore == null)
            {
                _txtRestore = new FxTextBlock
                {
                    Text = DefaultRestoreText,
                    IsVisible = false,
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                _txtRestore.SetForegroundKey("Brush.TextSecondary");
                _txtRestore.SetFontSizeKey(FontKeys.Smallest);
                // Tunnel routing runs this handler on pointer press while the event travels down
                // to the label, ahead of bubbling handlers.
                _txtRestore.AddHandler(InputElement.PointerPressedEvent, _txtRestore_PreviewMouseLeftButtonUp, RoutingStrategies.Tunnel);

                Containers.GetMainGrid().Children.Add(_txtRestore);
                Grid.SetRow(_txtRestore, 0);
                Grid.SetRowSpan(_txtRestore, 1);
                Grid.SetColumnSpan(_txtRestore, 1);
                _txtRestore.ZIndex = 10;
            }  
            
            // Applied on every call, replacing the creation-time margin, so the label always sits
            // 25 pixels in and 5 down from the cell's top-left corner.
            _txtRestore.Margin = new Thickness(25, 5, 0, 0);
        }
    }

    private void _txtRestore_PreviewMouseLeftButtonUp(object sender, PointerPressedEventArgs e)
    {
        // 恢复默认排序
        if (SecurityGrid is GalvaRia.Business.SecurityGrid.Definitions.IBoardTypeSettable settable)
        {
            // Defaults are applied only when the grid supports them; the label is hidden and the
            // click announced either way.
            settable.SetDefaultFields(DataProvider.DefaultSortField, DataProvider.DefaultSortOrderType);
            NotifyHost(PaintGridEventType.RestoreDefaultSort);
        }
        
        if (_txtRestore != null)
        {
            _txtRestore.Text = DefaultRestoreText;
            _txtRestore.IsVisible = false;
        }

        // Raised after the label is hidden, whether or not default fields could be applied.
        NotifyHost(PaintGridEventType.ColumnRestoreButtonClicked);
    }

    public override void RemoveComponent()
    {
        // 从父容器中移除控件
        var parent = _txtRestore?.Parent as Panel;
        // Covers a label never created or already detached; the field is cleared anyway so
        // LocateIcon builds a fresh label next time.
        if (parent != null)
        {
            parent.Children.Remove(_txtRestore);
        }
        _txtRestore = null;
    }
}
