using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Persistence;

/// <summary>
/// Common UI-state envelope for generic widget controls such as toggle buttons.
/// </summary>
public sealed class WidgetUiStateSnapshot {
  /// <summary>
  /// Gets or sets control-key to selected-state values.
  /// </summary>
  [JsonPropertyName("toggleButtons")]
  public Dictionary<string, bool> ToggleButtons { get; set; } = new(StringComparer.Ordinal);

  /// <summary>
  /// Stores the selected state for one stable UI control key.
  /// </summary>
  public void SetToggleState(string key, bool isSelected) {
    // Null, empty or whitespace keys throw ArgumentException, and an existing key is overwritten.
    ArgumentException.ThrowIfNullOrWhiteSpace(key);
    ToggleButtons[key] = isSelected;
  }

  /// <summary>
  /// Reads the selected state for one stable UI control key.
  /// </summary>
  public bool GetToggleStateOrDefault(string key, bool defaultValue) {
    // Keys match ordinally, so case matters, and a missing key returns defaultValue.
    ArgumentException.ThrowIfNullOrWhiteSpace(key);
    return ToggleButtons.TryGetValue(key, out bool isSelected) ? isSelected : defaultValue;
  }
}
