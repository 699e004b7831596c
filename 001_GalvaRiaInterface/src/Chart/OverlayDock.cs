namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// JsonOverlay 停靠位置。
    /// 对应安卓 EventCommon.OverlayDock，用于指标层声明信息栏
    /// 停靠在主图区域的哪个角落。
    /// </summary>
    public enum OverlayDock
    {
        /// <summary>主图左上角</summary>
        TopLeft = 0,

        /// <summary>主图右上角</summary>
        TopRight = 1,

        /// <summary>主图居中（用于分钟指数等全屏文字）</summary>
        TopCenter = 2,
    }
}
