using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// One level entry of a drawing, such as a Fibonacci ratio line. A new entry is shown at full
/// opacity, has no brush and no text, and has a Scale of 0 until set.
/// </summary>
public class DrawLineCustomConfig
{/// <summary>
 /// 配置项的唯一索引，便于和层级、锚点建立映射。
 /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// 配置项对应的比例值，例如 0.618、1.0。
    /// </summary>
    public double Scale { get; set; }

    /// <summary>
    /// 当层级文本为价格驱动时，对应原始价格值。
    /// </summary>
    public double? Price { get; set; }

    /// <summary>
    /// 该层级是否启用显示。
    /// </summary>
    public bool IsChecked { get; set; } = true;

    /// <summary>
    /// 线条画刷键值 BrushKey如 sample://brush/solid-yellow。
    /// </summary>
    public string BrushKey { get; set; } = string.Empty;

    /// <summary>
    /// 线条透明度。
    /// </summary>
    public double Opacity { get; set; } = 1d;

    /// <summary>
    /// 前台可直接显示的层级文本。
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 通用扩展属性。
    /// </summary>
    public Dictionary<string, string> ExtraAttributes { get; set; } = new(StringComparer.Ordinal);
}
