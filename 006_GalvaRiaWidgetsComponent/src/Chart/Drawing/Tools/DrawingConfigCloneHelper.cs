/*
 * Builds independent copies of multi-line and two-line configurations, so edits to a copy's lists,
 * nested lines or attribute dictionaries do not reach the source.
 */
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 深拷贝高级图形配置对象。
/// </summary>
internal static class DrawingConfigCloneHelper
{
    /// <summary>
    /// 深拷贝 MultiLineConfig（含 Lines 列表、单条线的 ExtraAttributes）。
    /// </summary>
    internal static MultiLineConfig? CloneMultiLines(MultiLineConfig? source)
    {
        // Null passes through unchanged; each line is cloned on its own into the new config's
        // Lines list, keeping the order.
        if (source == null) return null;
        var clone = new MultiLineConfig();
        foreach (var line in source.Lines)
            clone.Lines.Add(CloneMultiLineItem(line));
        return clone;
    }

    /// <summary>
    /// 深拷贝 TwoConfig（含嵌套的 ProfitLine / LossLine）。
    /// </summary>
    internal static TwoConfig? CloneTwoConfig(TwoConfig? source)
    {
        if (source == null) return null;
        // Both nested lines go through CloneMultiLineItem, which reads their members directly, so
        // they must not be null.
        return new TwoConfig
        {
            ProfitLine = CloneMultiLineItem(source.ProfitLine),
            LossLine = CloneMultiLineItem(source.LossLine),
            ShowText = source.ShowText,
            IsPercentMode = source.IsPercentMode
        };
    }

    /// <summary>
    /// 深拷贝单条多线配置（含 ExtraAttributes 字典）。
    /// </summary>
    internal static MultiLineItem CloneMultiLineItem(MultiLineItem source)
    {
        var clone = new MultiLineItem
        {
            Index = source.Index,
            Value = source.Value,
            IsVisible = source.IsVisible,
            BrushKey = source.BrushKey,
            Opacity = source.Opacity,
            Width = source.Width,
            DashStyle = source.DashStyle,
            Label = source.Label,
            Price = source.Price
        };
        // Entries are copied one by one into the clone's own dictionary, and the values are
        // assigned as they are.
        foreach (var (key, value) in source.ExtraAttributes)
            clone.ExtraAttributes[key] = value;
        return clone;
    }
}
