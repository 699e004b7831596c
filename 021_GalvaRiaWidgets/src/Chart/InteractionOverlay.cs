using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 独立的 Avalonia Control，渲染到自己的 DrawingContext 中
    /// IsHitTestVisible=false 让所有鼠标事件穿透到底层 ChartControl
    /// 摆在 Canvas 最上层，避免被 K 线绘制层的 Clear 操作干扰
    /// </summary>
    public class InteractionOverlay : Control
    {
        private readonly IInteractionOverLayerHost _host;

        public InteractionOverlay(Control chartControl, IInteractionOverLayerHost host)
        {
            _host = host;

            // 关键：让所有鼠标事件穿透到 ChartControl，不消费它们
            IsHitTestVisible = false;
            // 裁剪后的浮标文字不会绘制到 Canvas 外导致的视图工具栏顶部或底部图表上面
            ClipToBounds = true;

            // 尺寸变化时重绘
            chartControl.SizeChanged += (_, _) => InvalidateVisual();

            // Any change on the host's interaction layer only invalidates this control, so the
            // candle layer underneath is not redrawn for crosshair or marker updates.
            _host.InteractionLayerChanged += (_, _) => InvalidateVisual();
        }

        /// <summary>
        /// Drawing is delegated entirely to the host; this control holds no state of its own beyond
        /// the host reference.
        /// </summary>
        public override void Render(DrawingContext dc)
        {
            _host.RenderInteractionLayer(dc);
        }
    }
}
