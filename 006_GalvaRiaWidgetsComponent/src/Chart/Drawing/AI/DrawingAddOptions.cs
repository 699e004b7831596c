using System;
using System.Linq;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.Drawing.AI;

/// <summary>
/// AI 添加画线时传入的可选样式参数。
/// </summary>
/// <remarks>
/// 字段全部可空：未提及的字段表示沿用默认样式。
/// <para>
/// 颜色使用 <c>"Brush.</c> 加 ASCII 字母数字的画刷名，或 <c>"#D4956A"</c> 等 Avalonia 可解析的颜色字符串；
/// 不透明度为 0.0–1.0；线宽为 1–4；字号为 10–32。<see cref="DashStyle"/> 为 0 实线 / 1 虚线 / 2 点线。
/// </para>
/// </remarks>
internal class DrawingAddOptions
{
    /// <summary>线条颜色。</summary>
    public string? Color { get; set; }

    /// <summary>附加文本（文本类工具的正文；空则沿用默认）。</summary>
    public string? Text { get; set; }

    /// <summary>线不透明度（0.0–1.0）。</summary>
    public double? LineOpacity { get; set; }

    /// <summary>线宽（1–4）。</summary>
    public double? Width { get; set; }

    /// <summary>线条样式（0 实线 / 1 虚线 / 2 点线）。</summary>
    public int? DashStyle { get; set; }

    /// <summary>文本颜色（标签 / 文本类工具）。</summary>
    public string? TextColor { get; set; }

    /// <summary>文本大小（10–32）。</summary>
    public double? TextSize { get; set; }

    /// <summary>填充颜色（矩形 / 圆形 / 箭头线等）。</summary>
    public string? FillColor { get; set; }

    /// <summary>填充不透明度（0.0–1.0）。</summary>
    public double? FillOpacity { get; set; }

    /// <summary>校验载荷中的样式字段取值范围；不合法的字段会导致整体拒绝。</summary>
    public static bool IsValid(DrawingAddOptions value) =>
        ValidColor(value.Color) && ValidColor(value.TextColor) && ValidColor(value.FillColor) &&
        ValidNumber(value.LineOpacity, 0, 1) && ValidNumber(value.FillOpacity, 0, 1) &&
        ValidNumber(value.Width, 1, 4) && ValidNumber(value.TextSize, 10, 32) &&
        value.DashStyle is null or >= 0 and <= 2;

    /// <summary>
    /// Null means unset and passes; infinities and NaN fail. Bounds are inclusive: width 4 passes,
    /// 4.5 fails.
    /// </summary>
    private static bool ValidNumber(double? value, double min, double max) =>
        !value.HasValue || double.IsFinite(value.Value) && value.Value >= min && value.Value <= max;

    /// <summary>
    /// The brush form needs "Brush." plus 1 to 26 ASCII letters or digits (total length 7 to 32).
    /// Anything else must parse as an Avalonia colour, e.g. "#D4956A". Null passes.
    /// </summary>
    private static bool ValidColor(string? value) =>
        value is null ||
        (value.Length > 6 && value.Length <= 32 && value.StartsWith("Brush.", StringComparison.Ordinal) &&
         value.Skip(6).All(char.IsAsciiLetterOrDigit)) ||
        Avalonia.Media.Color.TryParse(value, out _);
}
