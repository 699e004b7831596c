namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// Layer order for overlays, where a higher value draws on top. Base chrome is 1000, foreground
    /// text is 1100, the crosshair is 1900 and interaction is 2000. Any new layer must fit within
    /// these gaps to keep the same order.
    /// </summary>
    public static class ChartOverlayZOrder
    {
        // ==========================================
        // 1. 基础布局层 (引导线、面板装饰)
        // 永远在最底层，不允许挡住任何 K 线或股票信息
        // ==========================================
        public const int Chrome = 1000;

        // ==========================================
        // 2. 常驻文本层 (股票行情、无画布的普通指标)
        // ！！！重要：承载股票名称、价格、指标线条的文本及绘图。
        // 它的优先级必须高于 Chrome，确保这些关键信息永远不会被遮挡！
        // ==========================================
        public const int ForegroundChrome = 1100;


        // ==========================================
        // 3. 十字光标 (拦截悬停交互)
        // 悬停时必须高于 K 线和普通文本，以便显示悬停数据
        // ==========================================
        public const int Crosshair = 1900;


        // ==========================================
        // 4. 交互绘图层 (画线工具、遮罩)
        // 当前正在操作的层。为了不影响画线操作，
        // 它的优先级依然得保持在最顶端 (2000)。
        // ==========================================
        public const int Interaction = 2000;
    }
}
