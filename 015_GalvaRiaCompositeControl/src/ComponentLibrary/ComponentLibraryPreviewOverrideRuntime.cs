/*
 * Queues preview color overrides by token name and ends them in one of two ways: saving them, or
 * rolling the theme back to the saved configuration. Previewing pushes valid entries to a
 * transient callback and records them. Flushing hands a snapshot to a save callback. Restoring
 * re-applies saved bindings or removes overrides through ThemeManager. When the queue is not
 * empty, both flush and restore empty it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 컴포넌트 라이브러리의 임시 색상 override 큐와 그 적용/저장/복원 동작을 소유한다.
/// </summary>
internal sealed class ComponentLibraryPreviewOverrideRuntime
{
    private readonly Dictionary<string, (string ColorValue, string ResourceKey)> _pendingColorOverrides;
    private readonly System.Action<IEnumerable<(string TokenName, string ColorValue, string ResourceKey)>> _applyTransientOverrides;
    private readonly System.Action<IEnumerable<(string TokenName, string ColorValue, string ResourceKey)>> _saveOverrides;

    public ComponentLibraryPreviewOverrideRuntime(
        Dictionary<string, (string ColorValue, string ResourceKey)> pendingColorOverrides,
        System.Action<IEnumerable<(string TokenName, string ColorValue, string ResourceKey)>> applyTransientOverrides,
        System.Action<IEnumerable<(string TokenName, string ColorValue, string ResourceKey)>> saveOverrides)
    {
        _pendingColorOverrides = pendingColorOverrides;
        _applyTransientOverrides = applyTransientOverrides;
        _saveOverrides = saveOverrides;
    }

    public bool HasPendingOverrides => _pendingColorOverrides.Count > 0;

    public void ApplyPreviewOverrides(IEnumerable<(string TokenName, string ColorValue, string ResourceKey)> overrides)
    {
        // Entries with a blank token name or resource key are dropped; the color value itself is
        // not checked here.
        var normalizedOverrides = overrides
            .Where(item => !string.IsNullOrWhiteSpace(item.TokenName) && !string.IsNullOrWhiteSpace(item.ResourceKey))
            .ToArray();

        if (normalizedOverrides.Length == 0)
        {
            return;
        }

        // The callback runs before recording, so an exception from it leaves the queue unchanged.
        _applyTransientOverrides(normalizedOverrides);

        foreach (var (tokenName, colorValue, resourceKey) in normalizedOverrides)
        {
            // Repeated tokens overwrite, so only the latest color and resource key per token is
            // kept, including duplicates within one call.
            _pendingColorOverrides[tokenName] = (colorValue, resourceKey);
        }
    }

    public void DiscardPendingOverrides(IEnumerable<string> colorKeys)
    {
        // Blank keys and case-insensitive duplicates are skipped; keys not in the queue are
        // ignored by Remove.
        foreach (var colorKey in colorKeys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _pendingColorOverrides.Remove(colorKey);
        }
    }

    public bool FlushPendingOverrides()
    {
        if (_pendingColorOverrides.Count == 0)
        {
            return false;
        }

        var overrides = _pendingColorOverrides
            .Select(item => (item.Key, item.Value.ColorValue, item.Value.ResourceKey))
            .ToArray();
        // The queue is cleared before saving, so an exception from the save callback does not
        // bring the entries back.
        _pendingColorOverrides.Clear();
        _saveOverrides(overrides);
        return true;
    }

    public bool RestorePendingOverrides(AppearanceSettingsConfig config)
    {
        if (_pendingColorOverrides.Count == 0)
        {
            return false;
        }

        // themeRefs stays null when the configuration holds no bindings for its ThemeId, which
        // sends every queued token to the removal branch.
        config.ThemeColorTokenOverrides.TryGetValue(config.ThemeId, out var themeRefs);

        using (ThemeManager.Current.DeferNotifications())
        {
            foreach (var (tokenName, binding) in _pendingColorOverrides)
            {
                var bindingColor = binding.ColorValue;
                if (themeRefs != null && themeRefs.TryGetValue(tokenName, out var savedBinding))
                {
                    // A blank saved BrushKey falls back to the queued ColorValue as the brush key.
                    var brushKey = string.IsNullOrWhiteSpace(savedBinding.BrushKey) ? bindingColor : savedBinding.BrushKey;
                    // A saved color that fails to normalize leaves the token untouched, neither
                    // set nor removed.
                    if (ComponentLibraryColorTokenResolver.TryNormalizeColor(savedBinding.ColorValue, out var normalized))
                    {
                        ThemeManager.Current.SetColorToken(tokenName, Avalonia.Media.Color.Parse(normalized), brushKey);
                    }
                }
                else
                {
                    ThemeManager.Current.RemoveColorTokenOverride(tokenName, bindingColor);
                }
            }
        }

        // The queue is cleared only after the loop, so a throw inside it leaves the queue filled.
        _pendingColorOverrides.Clear();
        return true;
    }
}
