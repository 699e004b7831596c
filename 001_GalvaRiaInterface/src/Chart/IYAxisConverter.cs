using Avalonia;

namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 纵坐标转换接口（对应 Kotlin: IYAxisConverter）。
    /// 所有图表图元通过此接口将数据值/价格转换为屏幕像素坐标，
    /// 替代硬编码的线性映射，支持普通模式和涨跌停模式的统一转换。
    /// </summary>
    public interface IYAxisConverter
    {
        /// <summary>纵坐标下限对应的价格/数值</summary>
        double MinPrice { get; }

        /// <summary>纵坐标上限对应的价格/数值</summary>
        double MaxPrice { get; }

        /// <summary>绘图区高度（像素）</summary>
        double PlotHeight { get; }

        /// <summary>
        /// 将价格/数值转换为屏幕 Y 坐标。
        /// 对应 Kotlin: zero + (1 - res) * max（普通模式）
        ///              或 (上限 - price) / 范围 × height（涨跌停模式）
        /// </summary>
        double PriceToY(double price);

        /// <summary>
        /// 将屏幕 Y 坐标转换回价格/数值（PriceToY 的逆操作）。
        /// 用于拖拽滚动图表时将像素偏移转换为价格单位偏移。
        /// Logarithmic 模式下返回原始数据空间数值（非对数变换后的纵坐标）。
        /// </summary>
        double YToPrice(double y);
    }
}
