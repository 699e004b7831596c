/*
 * Overlays one mini trend widget per displayed security on the main grid, aligned with the
 * MiniTrend column, each time the host reports that data has been replotted. Every redraw first
 * detaches the previous overlays and returns their Grid containers and widgets to two queues. It
 * then takes items back out of those queues, creating new ones only when a queue is empty.
 * _activeContainers tracks what is currently on the main grid so the next redraw or
 * RemoveComponent can detach it, and when the column starts inside the frozen area all overlays
 * are removed and the pools emptied.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Component;

internal class MiniTrendFunction : PaintGridFunctionBase
{
    public override PaintGridComponentType ComponentType => PaintGridComponentType.MiniTrend;

    #region Object Pool

    /// <summary>
    /// Container and widget queues are filled in pairs by ReturnToPool but drawn from
    /// independently, so a container may later hold a different widget.
    /// </summary>
    private readonly Queue<Grid> _containerPool = new();
    private readonly Queue<Widget> _miniTrendPool = new();
    private readonly List<Grid> _activeContainers = new();

    #endregion

    public MiniTrendFunction() : base([PaintGridEventType.ReplotDataComplete])
    {

    }

    public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        if (type == PaintGridEventType.ReplotDataComplete)
        {
            LocateMiniTrend();
        }
    }

    /// <summary>
    /// 从对象池获取或创建一个 Grid 容器
    /// </summary>
    private Grid GetPooledContainer(double height, double width)
    {
        // Reused containers keep their alignment and hit-test settings and only take the new size;
        // their margin was already zeroed on return.
        if (_containerPool.Count > 0)
        {
            var pooled = _containerPool.Dequeue();
            pooled.Height = height;
            pooled.Width = width;
            return pooled;
        }

        // Hit testing is off so pointer input goes to the grid beneath the overlay.
        return new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Height = height,
            Width = width
        };
    }

    /// <summary>
    /// 从对象池获取或创建一个 MiniTrendSurface
    /// </summary>
    private Widget GetPooledMiniTrend()
    {
        if (_miniTrendPool.Count > 0)
        {
            // Dequeued widgets have their security cleared; the caller assigns the new one.
            var trend = _miniTrendPool.Dequeue();
            ((ISecuritySettable)trend).security = null; // 重置数据
            return trend;
        }

        var widget = ModuleHost.CreateWidget(WidgetKeys.FuturesMiniTrend);
        widget.HorizontalAlignment = HorizontalAlignment.Stretch;
        widget.VerticalAlignment = VerticalAlignment.Stretch;
        widget.SetBackgroundKey("Brush.Transparent");
        return widget;
    }

    /// <summary>
    /// 将容器和内容归还到对象池
    /// </summary>
    private void ReturnToPool(Grid container, Widget miniTrend)
    {
        // Detaching the widget lets it join a different container later, since an Avalonia control
        // can have only one parent.
        container.Children.Clear();
        container.Margin = new Thickness(0);
        _containerPool.Enqueue(container);
        _miniTrendPool.Enqueue(miniTrend);
    }

    private void LocateMiniTrend()
    {
        // 计算MiniTrend绘制的区域
        if (!Containers.GetMainGrid().IsVisible || !DataProvider.HeadersDrawArea.TryGetValue(QuoteFields.MiniTrend, out var area))
        {
            return;
        }

        // 如果MiniTrend的Left位置在冻结列中，则不绘制
        if (area.Left < Containers.FrozonColumnWidth)
        {
            // The column is at least partly behind the frozen columns, so all overlays are taken
            // down and both pools emptied.
            RemoveComponent(); // 先移除所有已绘制的MiniTrend容器
            return;
        }

        // 移除所有现有的MiniTrend容器
        foreach (var container in _activeContainers)
        {
            // Only containers whose first child is a Widget are detached and recycled.
            if (container.Children.Count > 0 && container.Children[0] is Widget miniTrend)
            {
                Containers.GetMainGrid().Children.Remove(container);
                ReturnToPool(container, miniTrend);
            }
        }
        _activeContainers.Clear();

        // 从对象池获取或创建新容器，并绘制新的MiniTrend
        var nHeaderHeight = DataProvider.HeaderHeight;
        int nIndex = 0;  // 因为原始的SecurityList中可能依然存在空缺，所以这里要自己做个新的索引用于更新绘制的y坐标
        foreach (var x in SecurityGrid.DisplayedSecurities)
        {

            // Null or bad entries get no overlay but still use up a row, keeping later overlays
            // aligned with their rows.
            if (Model.Security.IsNullOrBad(x)) // 暂时不的绘制
            {
                nIndex++;
                continue;
            }


            var container = GetPooledContainer(DataProvider.RowHeight, area.Width);
            var miniTrend = GetPooledMiniTrend();
            // Example: header height 30, row height 24 and nIndex 2 give a top offset of 30 + 24 ×
            // 2 = 78, and nIndex then moves to 3.
            var nY = nHeaderHeight + DataProvider.RowHeight * nIndex++;

            container.Children.Add(miniTrend);
            ((ISecuritySettable)miniTrend).security = x;
            // The left margin follows the column's left edge; the container is already as wide as
            // the column and one row high.
            container.Margin = new Thickness(area.Left, nY, 0, 0);
            Containers.GetMainGrid().Children.Add(container);
            _activeContainers.Add(container);
        }
    }

    public override void RemoveComponent()
    {
        foreach (var container in _activeContainers)
        {
            if (container.Children.Count > 0 && container.Children[0] is Widget miniTrend)
            {
                // 从 Panel.Children 中移除
                Containers.GetMainGrid().Children.Remove(container);

                // 清理内部内容并归还到对象池
                ReturnToPool(container, miniTrend);
            }
        }
        _activeContainers.Clear();
        // Unlike the redraw path, removal empties both pools, so the next draw creates new
        // containers and widgets.
        _containerPool.Clear(); // 清空对象池
        _miniTrendPool.Clear();
    }
}
