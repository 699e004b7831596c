/*
 * Field attribute declaring which candle parts (body, border, wick) a layer style can edit; each
 * defaults to true.
 */
namespace GalvaRia.Interface.Chart;

/// <summary>
/// 标记“软件-显示-单K风格设置”中可编辑的图层 K 线样式支持能力。
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class CandleStyleSupportAttribute : Attribute
{
    public bool HasBody { get; init; } = true;

    public bool HasBorder { get; init; } = true;

    public bool HasWick { get; init; } = true;
}
