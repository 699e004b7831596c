using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Persistence
{
    /// <summary>
    /// Serialized with System.Text.Json under the name "toggleButtons"; renaming that attribute
    /// would lose saved states.
    /// </summary>
    public sealed class WidgetUiStateSnapshot
    {
        // ToggleButton 等按钮类控件的选中态字典：每个 Widget 按 key 写入 bool 值。
        // key 由各 Widget 在 AbstractDIYWidget.ToggleStateKeys 中自行做静态编译期常量。
        [JsonPropertyName("toggleButtons")]
        public Dictionary<string, bool> ToggleButtons { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// 显式写入指定 key 的按钮选中态；同一 key 的二次写入会覆盖前一次的值。
        /// </summary>
        public void SetToggleState(string key, bool isSelected)
        {
            // Null, empty or whitespace keys throw instead of being stored.
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            ToggleButtons[key] = isSelected;
        }

        /// <summary>
        /// 读取指定 key 的按钮选中态；key 不存在时返回调用方提供的默认值。
        /// </summary>
        public bool GetToggleStateOrDefault(string key, bool defaultValue)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            // A missing key falls back to the caller's default without writing it, so reads never
            // add entries.
            return ToggleButtons.TryGetValue(key, out bool isSelected) ? isSelected : defaultValue;
        }
    }
}
