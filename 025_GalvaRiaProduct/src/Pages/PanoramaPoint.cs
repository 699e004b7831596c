namespace GalvaRia.Product.Pages;


/// <summary>时间序列的一个点。<see cref="Value"/> 为 null 时表示数据源此刻没有该时间的值。</summary>
/// <param name="Time">时间。</param>
/// <param name="Value">数值，null 表示无数据。</param>
internal sealed record PanoramaPoint(DateTime Time, double? Value);
