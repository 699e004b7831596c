namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// Axis placement: hidden, left, right, or both sides.
    /// </summary>
    public enum AxisPosition
    {
        /// <summary>
        /// 隐藏
        /// </summary>
        Hide,

        /// <summary>
        /// 显示在左边
        /// </summary>
        Left,

        /// <summary>
        /// 显示在右边
        /// </summary>
        Right,
        /// <summary>
        /// 左右都显示
        /// </summary>
        DoubleSide
    }
}
