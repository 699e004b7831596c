/*
 * Keeps a layer of theme resource overrides in one Avalonia ResourceDictionary and re-derives
 * component defaults whenever a source token changes. Each public setter checks the key and
 * initialization state, then under one lock records the key as an explicit override, writes it and
 * any aliases, and recomputes the component color, metric, font family and composite padding
 * defaults that depend on it. Hub refresh and change notifications are sent after the lock is
 * released. Brushes found outside the host are recolored in place so existing bindings follow the
 * change, and their first color is snapshotted so removal or clearing can put it back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 负责主题 Token 写入、颜色刷新与替换通知。
/// </summary>
internal sealed class TokenService
{
    /// <summary>
    /// Composite name that gets a definition from Padding.X and Padding.Y alone; any other
    /// composite name also needs at least one of its own side metrics.
    /// </summary>
    private const string CompositePaddingPropertyName = "Padding";
    /// <summary>
    /// Receives RequestRefresh and RaiseTokenChanged calls, which are made only after _sync is
    /// released.
    /// </summary>
    private readonly NotificationHub _hub;
    /// <summary>
    /// Override layer exposed through Host. Every read and write of it in this class happens under
    /// _sync.
    /// </summary>
    private readonly ResourceDictionary _host = new();
    /// <summary>
    /// Guards _host, the three explicit-override sets and the snapshot map. Hub calls stay outside
    /// it, so handlers never run while it is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// First color of each shared brush that was recolored in place, keyed ordinally. An entry is
    /// added only when the key has none, so later edits keep the true baseline for restore.
    /// </summary>
    private readonly Dictionary<string, OriginalBrushSnapshot> _originalBrushSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Color and brush keys the caller set directly. Component color refresh and alias propagation
    /// skip these, so a caller's value is never replaced by a derived one.
    /// </summary>
    private readonly HashSet<string> _explicitColorOverrideKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Metric keys the caller set directly. Refresh skips writing them, but radius metrics still
    /// have their CornerRadius rebuilt from the stored override.
    /// </summary>
    private readonly HashSet<string> _explicitMetricOverrideKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Font family keys the caller set directly. The font family refresh pass skips them entirely.
    /// </summary>
    private readonly HashSet<string> _explicitFontFamilyOverrideKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checked by EnsureInitialized before each setter and before RefreshComponentDefaults. The
    /// remove and clear methods do not check it.
    /// </summary>
    private readonly Func<bool> _isInitialized;

    /// <summary>
    /// Built once during type initialization from FxComponentThemeTokens.MetricTokens, so metric
    /// definitions added later at run time get no composite padding.
    /// </summary>
    private static readonly IReadOnlyList<CompositePaddingDefinition> CompositePaddingDefinitions =
        BuildCompositePaddingDefinitions();

    /// <summary>
    /// Metric keys in this set are stored as TimeSpan rather than double, and they skip aliases,
    /// corner radius updates and component refresh.
    /// </summary>
    private static readonly HashSet<string> DurationMetricKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "duration.fast",
        "duration.normal",
        "duration.moderate",
        "duration.overlay",
        "duration.slow",
        "duration.pulse"
    };

    /// <summary>
    /// Maps each raw brush key to every semantic key that shares that brush, so recoloring one key
    /// can reach its siblings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> AliasKeysBySourceBrushKey =
        BuildAliasKeysBySourceBrushKey();

    /// <summary>
    /// 初始化 <see cref="TokenService"/> 的新实例。
    /// </summary>
    /// <param name="hub">通知中心，用于在 Token 更新后触发资源刷新与变更广播。</param>
    /// <param name="isInitialized">指示 ThemeManager 是否已完成初始化的探测委托。未初始化时拒绝对 Token 的写入操作，
    /// 以避免无主题上下文下的部分写入。</param>
    public TokenService(NotificationHub hub, Func<bool> isInitialized)
    {
        _hub = hub;
        _isInitialized = isInitialized;
    }

    /// <summary>
    /// Two-way mapping between font-size tokens and FontKeys constants. Setting "font-size.md" also
    /// writes FontKeys.Small and FontKeys.Normal, but setting FontKeys.Small writes only
    /// "font-size.md", not FontKeys.Normal.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> MetricAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["font-size.xxs"] = [FontKeys.Xxs],
        ["font-size.xs"] = [FontKeys.Smallest],
        ["font-size.sm"] = [FontKeys.Smaller],
        ["font-size.md"] = [FontKeys.Small, FontKeys.Normal],
        ["font-size.lg"] = [FontKeys.Big, FontKeys.Bigger],
        ["font-size.display"] = [FontKeys.Biggest],
        [FontKeys.Xxs] = ["font-size.xxs"],
        [FontKeys.Smallest] = ["font-size.xs"],
        [FontKeys.Smaller] = ["font-size.sm"],
        [FontKeys.Small] = ["font-size.md"],
        [FontKeys.Normal] = ["font-size.md"],
        [FontKeys.Big] = ["font-size.lg"],
        [FontKeys.Bigger] = ["font-size.lg"],
        [FontKeys.Biggest] = ["font-size.display"],
    };

    /// <summary>
    /// Returns the live dictionary itself, so whoever merges it sees every later write.
    /// </summary>
    public ResourceDictionary Host => _host;

    /// <summary>
    /// 设置度量型 Token。
    /// </summary>
    /// <param name="resourceKey">资源键。</param>
    /// <param name="value">数值。</param>
    public void SetMetricToken(string resourceKey, double value)
    {
        // Checked before EnsureInitialized, so a blank key gives ArgumentException even before the
        // theme is initialized.
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            throw new ArgumentException("资源键不能为空。", nameof(resourceKey));
        }

        EnsureInitialized();
        // Duration keys take a separate path that validates the range and stores a TimeSpan
        // instead of a double.
        if (DurationMetricKeys.Contains(resourceKey))
        {
            SetDurationMetricToken(resourceKey, value);
            return;
        }

        // Collects every key touched by this call. It seeds the component refresh below and
        // becomes the payload of the change event.
        var changedKeys = new List<string> { resourceKey };
        lock (_sync)
        {
            _explicitMetricOverrideKeys.Add(resourceKey);
            // Written directly instead of through SetResourceIfChanged, so an event is raised even
            // when the value is the same.
            _host[resourceKey] = value;
            // Alias keys get the same value and are reported as changed, but they are not recorded
            // as explicit overrides.
            if (MetricAliases.TryGetValue(resourceKey, out var aliases))
            {
                foreach (var alias in aliases)
                {
                    _host[alias] = value;
                    changedKeys.Add(alias);
                }
            }

            // Must run before the refresh so that any CornerRadius keys it changes also count as
            // sources for padding recomputation.
            UpdateComponentCornerRadiusForMetric(resourceKey, value, changedKeys);
            // The array is a snapshot used as the source filter, while the list keeps growing as
            // refresh writes derived defaults, so one event covers everything changed.
            RefreshComponentMetricDefaultsCore(changedKeys.ToArray(), changedKeys);
        }

        _hub.RequestRefresh();
        _hub.RaiseTokenChanged(changedKeys);
    }

    public void SetFontFamilyToken(string resourceKey, string fontFamily)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            throw new ArgumentException("资源键不能为空。", nameof(resourceKey));
        }

        EnsureInitialized();
        // A blank family falls back to the same CJK-first font list that ResolveFallbackFontFamily
        // uses.
        var resolvedFontFamily = string.IsNullOrWhiteSpace(fontFamily)
            ? "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif"
            : fontFamily;
        bool changed;
        lock (_sync)
        {
            _explicitFontFamilyOverrideKeys.Add(resourceKey);
            // Returns false when the host already holds an equal FontFamily, in which case no
            // refresh or event follows. The key is still marked explicit.
            changed = SetResourceIfChanged(resourceKey, new FontFamily(resolvedFontFamily));
        }

        if (!changed)
        {
            return;
        }

        _hub.RequestRefresh();
        _hub.RaiseTokenChanged([resourceKey]);
    }

    private void SetDurationMetricToken(string resourceKey, double milliseconds)
    {
        // Rejects NaN, infinities and negative values. Zero is allowed; for example, 150 becomes a
        // 150 ms TimeSpan.
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(milliseconds), "动效时长必须大于等于 0。");
        }

        var changedKeys = new List<string> { resourceKey };
        lock (_sync)
        {
            _explicitMetricOverrideKeys.Add(resourceKey);
            // The return value is ignored, so refresh and the event happen even when the stored
            // TimeSpan is unchanged.
            SetResourceIfChanged(resourceKey, TimeSpan.FromMilliseconds(milliseconds));
        }

        _hub.RequestRefresh();
        _hub.RaiseTokenChanged(changedKeys);
    }

    /// <summary>
    /// 设置字符串型 Token。
    /// </summary>
    /// <param name="resourceKey">资源键。</param>
    /// <param name="value">字符串值。</param>
    public void SetStringToken(string resourceKey, string value)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            throw new ArgumentException("resourceKey cannot be empty.", nameof(resourceKey));
        }

        EnsureInitialized();
        bool changed;
        lock (_sync)
        {
            // Null is stored as an empty string. String keys are not tracked as explicit overrides
            // and trigger no component refresh.
            changed = SetResourceIfChanged(resourceKey, value ?? string.Empty);
        }

        if (!changed)
        {
            return;
        }

        _hub.RequestRefresh();
        _hub.RaiseTokenChanged([resourceKey]);
    }

    /// <summary>
    /// 设置颜色 Token。
    /// </summary>
    /// <param name="colorResourceKey">颜色键。</param>
    /// <param name="color">颜色值。</param>
    /// <param name="brushResourceKey">可选兼容 Brush 键。</param>
    /// <param name="refreshResources">是否立即刷新资源与组件库。</param>
    public void SetColorToken(string colorResourceKey, Color color, string? brushResourceKey = null, bool refreshResources = true)
    {
        if (string.IsNullOrWhiteSpace(colorResourceKey))
        {
            throw new ArgumentException("颜色资源键不能为空。", nameof(colorResourceKey));
        }

        EnsureInitialized();
        var changedKeys = new List<string> { colorResourceKey };
        lock (_sync)
        {
            _explicitColorOverrideKeys.Add(colorResourceKey);
            // Written unconditionally, so the color key is always reported as changed.
            _host[colorResourceKey] = color;
            if (!string.IsNullOrWhiteSpace(brushResourceKey))
            {
                _explicitColorOverrideKeys.Add(brushResourceKey);
                // Reports the brush key only if its color actually differed, or if a new brush had
                // to be created.
                if (SetExplicitBrushResource(brushResourceKey, color))
                {
                    changedKeys.Add(brushResourceKey);
                }

                // Recolors sibling semantic keys that share this raw brush and appends those that
                // changed.
                PropagateAliasBrushes(brushResourceKey, color, changedKeys);
            }

            // Re-derives component color defaults whose color, brush or fallback brush key is
            // among the keys changed so far.
            RefreshComponentColorDefaultsCore(changedKeys.ToArray(), changedKeys);
        }

        // With refreshResources false, only the change event is raised. This lets a caller batch
        // several colors and refresh once.
        if (refreshResources)
        {
            _hub.RequestRefresh();
        }

        _hub.RaiseTokenChanged(changedKeys);
    }

    /// <summary>
    /// 移除单个 Token 自定义覆盖。
    /// </summary>
    public bool RemoveOverride(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        bool removed;
        var changedKeys = new List<string> { resourceKey };
        // Baseline count. Growth beyond it means aliases or refreshed defaults were added, which
        // forces a notification even when nothing was removed.
        var originalChangedCount = changedKeys.Count;
        lock (_sync)
        {
            _explicitMetricOverrideKeys.Remove(resourceKey);
            // Dictionary.Remove returns false when the key was absent, so removed reflects only
            // keys the host actually held.
            removed = _host.Remove(resourceKey);
            if (MetricAliases.TryGetValue(resourceKey, out var aliases))
            {
                foreach (var alias in aliases)
                {
                    // Aliases are removed along with the key, mirroring how SetMetricToken wrote
                    // them.
                    removed |= _host.Remove(alias);
                    changedKeys.Add(alias);
                }
            }

            // The same key may be a metric or a font family override, so both marks are cleared
            // before both refresh passes run.
            _explicitFontFamilyOverrideKeys.Remove(resourceKey);
            // Once the explicit mark is gone, refresh writes the fallback-derived default back
            // under the key, which is how a removed override reverts.
            RefreshComponentMetricDefaultsCore(changedKeys.ToArray(), changedKeys);
            RefreshComponentFontFamilyDefaultsCore(changedKeys.ToArray(), changedKeys);
        }

        // Aliases always grow the list, so keys with aliases notify even when the host had none of
        // them.
        if (removed || changedKeys.Count > originalChangedCount)
        {
            _hub.RequestRefresh();
            _hub.RaiseTokenChanged(changedKeys);
        }

        return removed;
    }

    /// <summary>
    /// 移除单个颜色 Token 覆盖。
    /// </summary>
    public bool RemoveColorOverride(string colorResourceKey, string? brushResourceKey = null)
    {
        if (string.IsNullOrWhiteSpace(colorResourceKey))
        {
            return false;
        }

        bool removed;
        var changedKeys = new List<string> { colorResourceKey };
        var originalChangedCount = changedKeys.Count;
        lock (_sync)
        {
            _explicitColorOverrideKeys.Remove(colorResourceKey);
            // Only the color mark and entry are cleared here. Metric and font family marks are
            // left untouched.
            removed = _host.Remove(colorResourceKey);
            if (!string.IsNullOrWhiteSpace(brushResourceKey))
            {
                _explicitColorOverrideKeys.Remove(brushResourceKey);
                removed |= _host.Remove(brushResourceKey);
                changedKeys.Add(brushResourceKey);
                // Restores the snapshotted baseline color of a brush that lived outside the host.
                // Keys never recolored in place have no snapshot and are skipped.
                RestoreExistingBrush(brushResourceKey);
                // Restores sibling aliases that are not explicit overrides themselves and reports
                // each one restored.
                RestoreAliasBrushes(brushResourceKey, changedKeys);
            }

            RefreshComponentColorDefaultsCore(changedKeys.ToArray(), changedKeys);
        }

        if (removed || changedKeys.Count > originalChangedCount)
        {
            _hub.RequestRefresh();
            _hub.RaiseTokenChanged(changedKeys);
        }

        return removed;
    }

    /// <summary>
    /// 清空全部 Token 覆盖。
    /// </summary>
    public void ClearOverrides()
    {
        bool removed;
        lock (_sync)
        {
            // An empty host means nothing to clear, so the refresh and the event are skipped.
            removed = _host.Count > 0;
            if (removed)
            {
                _host.Clear();
                _explicitColorOverrideKeys.Clear();
                _explicitMetricOverrideKeys.Clear();
                _explicitFontFamilyOverrideKeys.Clear();
                // Must run after the explicit sets are cleared and before refresh, so shared
                // brushes return to their baseline before defaults are re-derived.
                RestoreExistingBrushes();
                var changedKeys = new List<string>();
                // Null sources make every definition qualify, which repopulates the host with
                // freshly derived component defaults.
                RefreshComponentColorDefaultsCore(null, changedKeys);
                RefreshComponentMetricDefaultsCore(null, changedKeys);
                RefreshComponentFontFamilyDefaultsCore(null, changedKeys);
            }
        }

        if (removed)
        {
            _hub.RequestRefresh();
            // A null payload is passed, and the cast selects the IEnumerable overload.
            _hub.RaiseTokenChanged((IEnumerable<string>?)null);
        }
    }

    /// <summary>
    /// 按组件 SDK 静态映射刷新组件默认值。
    /// </summary>
    /// <param name="sourceKeys">
    /// 可选的来源资源 key 集合。为空时全量扫描所有已知组件默认值映射；
    /// 传入后仅当映射中的 colorKey/brushKey 命中任一来源 key 时才刷新该默认值。
    /// </param>
    /// <param name="refreshResources">是否立即刷新资源字典与组件库。</param>
    public void RefreshComponentDefaults(IEnumerable<string>? sourceKeys = null, bool refreshResources = false)
    {
        EnsureInitialized();
        // Blank keys are dropped, others trimmed and de-duplicated. A null input stays null and
        // means a full scan, while an empty collection matches no definition and changes nothing.
        var normalizedSourceKeys = NormalizeSourceKeys(sourceKeys);
        var changedKeys = new List<string>();
        lock (_sync)
        {
            RefreshComponentColorDefaultsCore(normalizedSourceKeys, changedKeys);
            RefreshComponentMetricDefaultsCore(normalizedSourceKeys, changedKeys);
            RefreshComponentFontFamilyDefaultsCore(normalizedSourceKeys, changedKeys);
        }

        // Neither refresh nor event happens when no derived value actually changed.
        if (changedKeys.Count == 0)
        {
            return;
        }

        if (refreshResources)
        {
            _hub.RequestRefresh();
        }

        _hub.RaiseTokenChanged(changedKeys);
    }

    private void EnsureInitialized()
    {
        if (!_isInitialized())
        {
            throw new InvalidOperationException("ThemeManager 尚未初始化，请先调用 Initialize。");
        }
    }

    /// <summary>
    /// 直接在 Host 资源字典中设置（或修改）显式业务颜色键及其兼容画刷键。
    /// 该方法**不会**重建或替换被写入的 Brush，因此直接绑定到该画刷的控件在样式重载后能跟随变化。
    /// </summary>
    private bool SetExplicitBrushResource(string brushResourceKey, Color color)
    {
        // First case: the host already holds a SolidColorBrush under this key, so only its color
        // is changed.
        var value = _host.TryGetValue(brushResourceKey, out var existing) ? existing : null;
        if (value is SolidColorBrush solidBrush)
        {
            if (solidBrush.Color == color)
            {
                return false;
            }

            solidBrush.Color = color;
            return true;
        }

        // Second case: the brush lives elsewhere in the resource tree. It is recolored in place so
        // controls bound to that instance update without a lookup.
        var resource = ResourceMap.FindResourceAs<SolidColorBrush>(brushResourceKey);
        if (resource is not null)
        {
            // The baseline is recorded only on the first in-place change, so repeated edits can
            // still be undone to the original color.
            if (!_originalBrushSnapshots.ContainsKey(brushResourceKey))
            {
                _originalBrushSnapshots[brushResourceKey] = new OriginalBrushSnapshot(resource, resource.Color);
            }

            var changed = resource.Color != color;
            resource.Color = color; // 就地修改，保留对象标识
            _host[brushResourceKey] = resource; // 仅 Host 层指向原对象；baseline 交由快照负责统一还原
            return changed;
        }

        // Third case: no brush exists anywhere, so a new one is created and reported as changed.
        _host[brushResourceKey] = new SolidColorBrush(color);
        return true;
    }

    private void RestoreExistingBrush(string brushResourceKey)
    {
        // Removing the snapshot as it is used lets a later SetExplicitBrushResource capture a
        // fresh baseline.
        if (!_originalBrushSnapshots.Remove(brushResourceKey, out var snapshot))
        {
            return;
        }

        RestoreOriginalBrushSnapshot(snapshot);
    }

    private static IReadOnlyDictionary<string, string[]> BuildAliasKeysBySourceBrushKey()
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Inverts BusinessToRawMap. For example, semantic keys A and B that both map to raw R give
        // R → [A, B].
        foreach (var (semanticKey, rawBrushKey) in BrushKeys.BusinessToRawMap)
        {
            if (!result.TryGetValue(rawBrushKey, out var aliases))
            {
                result[rawBrushKey] = aliases = [];
            }

            aliases.Add(semanticKey);
        }

        return result.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// 当业务 key 是共享原始 Brush 的别名时，
    /// 改写其中一个别名后需要把同一 Brush 实例的新 Color 同步到其余别名，否则它们会显示旧色。
    /// </summary>
    private void PropagateAliasBrushes(string sourceBrushKey, Color color, List<string> changedKeys)
    {
        if (!AliasKeysBySourceBrushKey.TryGetValue(sourceBrushKey, out var aliasKeys))
        {
            return;
        }

        foreach (var aliasKey in aliasKeys)
        {
            // Siblings the caller colored on purpose keep their own value.
            if (_explicitColorOverrideKeys.Contains(aliasKey))
            {
                continue;
            }

            var aliasBrush = ResourceMap.FindResourceAs<SolidColorBrush>(aliasKey);
            if (aliasBrush is null)
            {
                continue;
            }

            // Baseline captured before the first change, the same way as for the source brush.
            if (!_originalBrushSnapshots.ContainsKey(aliasKey))
            {
                _originalBrushSnapshots[aliasKey] = new OriginalBrushSnapshot(aliasBrush, aliasBrush.Color);
            }

            if (aliasBrush.Color != color)
            {
                aliasBrush.Color = color;
                changedKeys.Add(aliasKey);
            }
        }
    }

    private void RestoreAliasBrushes(string sourceBrushKey, List<string> changedKeys)
    {
        if (!AliasKeysBySourceBrushKey.TryGetValue(sourceBrushKey, out var aliasKeys))
        {
            return;
        }

        foreach (var aliasKey in aliasKeys)
        {
            if (_explicitColorOverrideKeys.Contains(aliasKey))
            {
                continue;
            }

            // Only aliases that were recolored in place have a snapshot. The rest were never
            // changed and need no restore.
            if (!_originalBrushSnapshots.Remove(aliasKey, out var snapshot))
            {
                continue;
            }

            RestoreOriginalBrushSnapshot(snapshot);
            changedKeys.Add(aliasKey);
        }
    }

    private void RefreshComponentColorDefaultsCore(IReadOnlyCollection<string>? sourceKeys, List<string> changedKeys)
    {
        foreach (var definition in FxComponentThemeTokens.ColorTokens)
        {
            if (!ShouldRefreshColorDefault(definition, sourceKeys))
            {
                continue;
            }

            // The color is resolved once per definition and used for both the Color key and the
            // brush key.
            var color = ResolveFallbackColor(definition.FallbackBrushKey);
            // Each of the two keys is skipped separately, so an explicit brush override can
            // coexist with a derived color, and the reverse.
            if (!_explicitColorOverrideKeys.Contains(definition.ColorKey)
                && SetResourceIfChanged(definition.ColorKey, color))
            {
                changedKeys.Add(definition.ColorKey);
            }

            if (!_explicitColorOverrideKeys.Contains(definition.BrushKey)
                && SetBrushResourceIfChanged(definition.BrushKey, color))
            {
                changedKeys.Add(definition.BrushKey);
            }
        }
    }

    private void RefreshComponentMetricDefaultsCore(IReadOnlyCollection<string>? sourceKeys, List<string> changedKeys)
    {
        foreach (var definition in FxComponentThemeTokens.MetricTokens)
        {
            if (!ShouldRefreshMetricDefault(definition, sourceKeys))
            {
                continue;
            }

            // Non-radius explicit metrics are left alone. Radius ones go on so their CornerRadius
            // follows the override value.
            if (_explicitMetricOverrideKeys.Contains(definition.ResourceKey)
                && !FxComponentThemeTokens.IsRadiusMetric(definition.PropertyName))
            {
                continue;
            }

            // For an explicit radius, the override stored in the host drives the CornerRadius.
            // Otherwise the fallback key or FallbackValue supplies the metric.
            var metric = _explicitMetricOverrideKeys.Contains(definition.ResourceKey)
                && _host.TryGetValue(definition.ResourceKey, out var overrideValue)
                && overrideValue is double existingMetric
                    ? existingMetric
                    : ResolveFallbackMetric(definition);
            // The metric key itself is written only when it is not explicit, so an override is
            // never replaced by its fallback.
            if (!_explicitMetricOverrideKeys.Contains(definition.ResourceKey) && SetResourceIfChanged(definition.ResourceKey, metric))
            {
                changedKeys.Add(definition.ResourceKey);
            }

            // For example, a radius metric of 6 yields a uniform CornerRadius of 6 under the
            // component's corner radius key.
            if (FxComponentThemeTokens.IsRadiusMetric(definition.PropertyName)
                && SetResourceIfChanged(
                    FxComponentThemeTokens.CornerRadiusKey(definition.ComponentKey, definition.PropertyName),
                    new CornerRadius(metric)))
            {
                changedKeys.Add(FxComponentThemeTokens.CornerRadiusKey(definition.ComponentKey, definition.PropertyName));
            }
        }

        // Runs last so the padding check can see metric keys this pass just changed.
        RefreshCompositePaddingDefaultsCore(sourceKeys, changedKeys);
    }

    private void RefreshComponentFontFamilyDefaultsCore(IReadOnlyCollection<string>? sourceKeys, List<string> changedKeys)
    {
        foreach (var definition in FxComponentThemeTokens.FontFamilyTokens)
        {
            if (!ShouldRefreshFontFamilyDefault(definition, sourceKeys)
                || _explicitFontFamilyOverrideKeys.Contains(definition.ResourceKey))
            {
                continue;
            }

            var fontFamily = ResolveFallbackFontFamily(definition.FallbackFontFamilyKey);
            if (SetResourceIfChanged(definition.ResourceKey, fontFamily))
            {
                changedKeys.Add(definition.ResourceKey);
            }
        }
    }

    private void RefreshCompositePaddingDefaultsCore(IReadOnlyCollection<string>? sourceKeys, List<string> changedKeys)
    {
        // Case-insensitive sets make the many membership checks below fast. A null source set
        // keeps the meaning of a full scan.
        var sourceKeySet = sourceKeys is null
            ? null
            : new HashSet<string>(sourceKeys, StringComparer.OrdinalIgnoreCase);
        // Taken from keys changed before this point. When there are none, the set stays null and
        // padding depends only on source keys.
        var changedKeySet = changedKeys.Count == 0
            ? null
            : new HashSet<string>(changedKeys, StringComparer.OrdinalIgnoreCase);

        foreach (var definition in CompositePaddingDefinitions)
        {
            if (!ShouldRefreshCompositePadding(definition, sourceKeySet, changedKeySet))
            {
                continue;
            }

            // Resolution order is host override, then resource lookup, then 0.
            var paddingX = ResolveMetricValue(definition.PaddingXKey);
            var paddingY = ResolveMetricValue(definition.PaddingYKey);
            // Side keys override the X and Y base. With X=12, Y=4 and only Left defined at 16, the
            // result is Thickness(16,4,12,4). A side key that is defined but cannot be resolved
            // gives 0, not the base.
            var padding = new Thickness(
                ResolveMetricValue(definition.PaddingLeftKey, paddingX),
                ResolveMetricValue(definition.PaddingTopKey, paddingY),
                ResolveMetricValue(definition.PaddingRightKey, paddingX),
                ResolveMetricValue(definition.PaddingBottomKey, paddingY));
            if (SetResourceIfChanged(definition.PaddingKey, padding))
            {
                changedKeys.Add(definition.PaddingKey);
                // Tracked so later definitions in the same pass see this composite as changed.
                changedKeySet?.Add(definition.PaddingKey);
            }
        }
    }

    private static bool ShouldRefreshCompositePadding(
        CompositePaddingDefinition definition,
        HashSet<string>? sourceKeys,
        HashSet<string>? changedKeys)
    {
        // A full scan recomputes every composite padding.
        if (sourceKeys is null)
        {
            return true;
        }

        // Matches on the composite itself, any input metric, or the fallback keys of X and Y. Also
        // matches inputs that an earlier refresh step in the same call has just changed.
        return ContainsKey(sourceKeys, definition.PaddingKey)
            || ContainsKey(sourceKeys, definition.PaddingXKey)
            || ContainsKey(sourceKeys, definition.PaddingYKey)
            || ContainsKey(sourceKeys, definition.PaddingLeftKey)
            || ContainsKey(sourceKeys, definition.PaddingTopKey)
            || ContainsKey(sourceKeys, definition.PaddingRightKey)
            || ContainsKey(sourceKeys, definition.PaddingBottomKey)
            || ContainsKey(sourceKeys, definition.PaddingXFallbackKey)
            || ContainsKey(sourceKeys, definition.PaddingYFallbackKey)
            || ContainsKey(changedKeys, definition.PaddingXKey)
            || ContainsKey(changedKeys, definition.PaddingYKey)
            || ContainsKey(changedKeys, definition.PaddingLeftKey)
            || ContainsKey(changedKeys, definition.PaddingTopKey)
            || ContainsKey(changedKeys, definition.PaddingRightKey)
            || ContainsKey(changedKeys, definition.PaddingBottomKey);
    }

    private static IReadOnlyList<CompositePaddingDefinition> BuildCompositePaddingDefinitions()
    {
        var definitions = new List<CompositePaddingDefinition>();
        // Components are grouped case-insensitively by key, and each group may produce a Padding
        // and a ContentPadding composite.
        foreach (var group in FxComponentThemeTokens.MetricTokens.GroupBy(
                     static token => token.ComponentKey,
                     StringComparer.OrdinalIgnoreCase))
        {
            AddCompositePaddingDefinition(
                definitions,
                group,
                CompositePaddingPropertyName,
                "Padding.X",
                "Padding.Y",
                "Padding.Left",
                "Padding.Top",
                "Padding.Right",
                "Padding.Bottom");
            // ContentPadding reuses Padding.X and Padding.Y as its base, but is created only if at
            // least one ContentPadding side metric exists.
            AddCompositePaddingDefinition(
                definitions,
                group,
                "ContentPadding",
                "Padding.X",
                "Padding.Y",
                "ContentPadding.Left",
                "ContentPadding.Top",
                "ContentPadding.Right",
                "ContentPadding.Bottom");
        }

        return definitions;
    }

    private static void AddCompositePaddingDefinition(
        List<CompositePaddingDefinition> definitions,
        IGrouping<string, FxComponentMetricTokenDefinition> group,
        string compositePropertyName,
        string paddingXPropertyName,
        string paddingYPropertyName,
        string paddingLeftPropertyName,
        string paddingTopPropertyName,
        string paddingRightPropertyName,
        string paddingBottomPropertyName)
    {
        var paddingX = FindMetric(group, paddingXPropertyName);
        var paddingY = FindMetric(group, paddingYPropertyName);
        // Without both base metrics no composite can be built, whatever sides exist.
        if (paddingX is null || paddingY is null)
        {
            return;
        }

        var paddingLeft = FindMetric(group, paddingLeftPropertyName);
        var paddingTop = FindMetric(group, paddingTopPropertyName);
        var paddingRight = FindMetric(group, paddingRightPropertyName);
        var paddingBottom = FindMetric(group, paddingBottomPropertyName);
        // The Padding composite is allowed with no sides. Any other composite needs at least one
        // side metric.
        if (!string.Equals(compositePropertyName, CompositePaddingPropertyName, StringComparison.Ordinal)
            && paddingLeft is null
            && paddingTop is null
            && paddingRight is null
            && paddingBottom is null)
        {
            return;
        }

        // Fallback keys are kept only for source matching, since the computation itself resolves
        // the X and Y resource keys.
        definitions.Add(new CompositePaddingDefinition(
            PaddingKey: FxComponentThemeTokens.MetricKey(group.Key, compositePropertyName),
            PaddingXKey: paddingX.Value.ResourceKey,
            PaddingYKey: paddingY.Value.ResourceKey,
            PaddingXFallbackKey: paddingX.Value.FallbackMetricKey,
            PaddingYFallbackKey: paddingY.Value.FallbackMetricKey,
            PaddingLeftKey: paddingLeft?.ResourceKey,
            PaddingTopKey: paddingTop?.ResourceKey,
            PaddingRightKey: paddingRight?.ResourceKey,
            PaddingBottomKey: paddingBottom?.ResourceKey));
    }

    private static FxComponentMetricTokenDefinition? FindMetric(
        IEnumerable<FxComponentMetricTokenDefinition> metrics,
        string propertyName)
    {
        foreach (var metric in metrics)
        {
            if (string.Equals(metric.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return metric;
            }
        }

        // The first metric whose property name matches case-insensitively wins. No match gives
        // null, which callers test before using .Value.
        return default(FxComponentMetricTokenDefinition?);
    }

    private static bool ContainsKey(IReadOnlySet<string>? keys, string? key)
    {
        // Null sets and blank keys count as not contained, so optional side keys never match.
        return !string.IsNullOrWhiteSpace(key) && keys?.Contains(key) == true;
    }

    /// <summary>
    /// 当更新的 Token 是组件的圆角度量时，
    /// 同步更新对应的组件级 CornerRadius。
    /// </summary>
    private void UpdateComponentCornerRadiusForMetric(string resourceKey, double value, List<string> changedKeys)
    {
        foreach (var definition in FxComponentThemeTokens.MetricTokens)
        {
            // Every radius definition whose resource key equals the updated key, compared
            // case-insensitively, gets a uniform CornerRadius.
            if (string.Equals(definition.ResourceKey, resourceKey, StringComparison.OrdinalIgnoreCase)
                && FxComponentThemeTokens.IsRadiusMetric(definition.PropertyName))
            {
                var radiusKey = FxComponentThemeTokens.CornerRadiusKey(definition.ComponentKey, definition.PropertyName);
                if (SetResourceIfChanged(radiusKey, new CornerRadius(value)))
                {
                    changedKeys.Add(radiusKey);
                }
            }
        }
    }

    private static bool ShouldRefreshColorDefault(
        FxComponentColorTokenDefinition definition,
        IReadOnlyCollection<string>? sourceKeys)
    {
        // A null source list selects every definition. Otherwise the color key, brush key or
        // fallback brush key must appear, ignoring case.
        return sourceKeys is null
            || sourceKeys.Contains(definition.ColorKey, StringComparer.OrdinalIgnoreCase)
            || sourceKeys.Contains(definition.BrushKey, StringComparer.OrdinalIgnoreCase)
            || sourceKeys.Contains(definition.FallbackBrushKey, StringComparer.OrdinalIgnoreCase);
    }

    private static bool ShouldRefreshMetricDefault(
        FxComponentMetricTokenDefinition definition,
        IReadOnlyCollection<string>? sourceKeys)
    {
        // A blank fallback key is never used for matching, so only the resource key can select
        // such a definition.
        return sourceKeys is null
            || sourceKeys.Contains(definition.ResourceKey, StringComparer.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(definition.FallbackMetricKey)
                && sourceKeys.Contains(definition.FallbackMetricKey, StringComparer.OrdinalIgnoreCase));
    }

    private static bool ShouldRefreshFontFamilyDefault(
        FxComponentFontFamilyTokenDefinition definition,
        IReadOnlyCollection<string>? sourceKeys)
    {
        // Same rule as for metrics, applied to the font family fallback key.
        return sourceKeys is null
            || sourceKeys.Contains(definition.ResourceKey, StringComparer.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(definition.FallbackFontFamilyKey)
                && sourceKeys.Contains(definition.FallbackFontFamilyKey, StringComparer.OrdinalIgnoreCase));
    }

    private static string[]? NormalizeSourceKeys(IEnumerable<string>? sourceKeys)
    {
        // Trimming comes after the blank filter, so whitespace-only keys are dropped rather than
        // turned into empty strings.
        return sourceKeys?.Where(static key => !string.IsNullOrWhiteSpace(key))
            .Select(static key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static Color ResolveFallbackColor(string? fallbackBrushKey)
    {
        // A solid brush under the fallback key gives its color. Other brush types fall through to
        // the Color lookup.
        if (!string.IsNullOrWhiteSpace(fallbackBrushKey)
            && ResourceMap.TryFindResourceQuiet<IBrush>(fallbackBrushKey, out var fallbackBrush)
            && fallbackBrush is ISolidColorBrush solidColorBrush)
        {
            return solidColorBrush.Color;
        }

        // Second try: the fallback key may name a Color resource directly. If neither lookup
        // succeeds, the result is Transparent.
        if (!string.IsNullOrWhiteSpace(fallbackBrushKey)
            && ResourceMap.TryFindResourceQuiet<Color>(fallbackBrushKey, out var color))
        {
            return color;
        }

        return Colors.Transparent;
    }

    private static double ResolveFallbackMetric(FxComponentMetricTokenDefinition definition)
    {
        // A resolvable fallback key wins. Otherwise the definition's built-in FallbackValue is
        // used.
        return !string.IsNullOrWhiteSpace(definition.FallbackMetricKey)
               && ResourceMap.TryFindResourceQuiet<double>(definition.FallbackMetricKey, out var fallbackMetric)
            ? fallbackMetric
            : definition.FallbackValue;
    }

    private static FontFamily ResolveFallbackFontFamily(string? fallbackFontFamilyKey)
    {
        // A found but null FontFamily is treated as missing, and the default CJK-first list is
        // built instead.
        if (!string.IsNullOrWhiteSpace(fallbackFontFamilyKey)
            && ResourceMap.TryFindResourceQuiet<FontFamily>(fallbackFontFamilyKey, out var fallbackFontFamily)
            && fallbackFontFamily is not null)
        {
            return fallbackFontFamily;
        }

        return new FontFamily("PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif");
    }

    private double ResolveMetricValue(string resourceKey)
    {
        // Only a double in the host counts as an override. Any other type falls through to the
        // resource lookup.
        return _host.TryGetValue(resourceKey, out var value) && value is double metric
            ? metric
            : ResourceMap.TryFindResource<double>(resourceKey, out var fallback)
                ? fallback
                : 0;
    }

    private double ResolveMetricValue(string? resourceKey, double fallback)
    {
        // Blank keys return the supplied fallback. Defined keys never use it, even when they
        // cannot be resolved.
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return fallback;
        }

        return ResolveMetricValue(resourceKey);
    }

    private bool SetResourceIfChanged<T>(string resourceKey, T value)
    {
        // Treated as unchanged only when the host holds a value of the same type that compares
        // equal. A different type or a missing key causes a write.
        if (_host.TryGetValue(resourceKey, out var existing)
            && existing is T typedValue
            && EqualityComparer<T>.Default.Equals(typedValue, value))
        {
            return false;
        }

        _host[resourceKey] = value;
        return true;
    }

    private bool SetBrushResourceIfChanged(string resourceKey, Color color)
    {
        // Unlike SetExplicitBrushResource, only the host is searched, so brushes elsewhere in the
        // resource tree are never mutated or snapshotted here.
        if (_host.TryGetValue(resourceKey, out var existing)
            && existing is SolidColorBrush solidBrush)
        {
            if (solidBrush.Color == color)
            {
                return false;
            }

            solidBrush.Color = color;
            return true;
        }

        // A non-brush value under this key is replaced by a new brush.
        _host[resourceKey] = new SolidColorBrush(color);
        return true;
    }

    private void RestoreExistingBrushes()
    {
        // Each in-place brush is set back to its captured color, then the map is emptied so the
        // next change records fresh baselines.
        foreach (var snapshot in _originalBrushSnapshots.Values)
        {
            RestoreOriginalBrushSnapshot(snapshot);
        }

        _originalBrushSnapshots.Clear();
    }

    private static void RestoreOriginalBrushSnapshot(OriginalBrushSnapshot snapshot)
    {
        // Mutates the existing brush instance, so controls bound to it update without a resource
        // lookup.
        snapshot.Brush.Color = snapshot.Color;
    }

    /// <summary>
    /// Pairs a shared brush instance with the color it had before this service first changed it.
    /// </summary>
    private readonly record struct OriginalBrushSnapshot(SolidColorBrush Brush, Color Color);

    /// <summary>
    /// Resource keys for one composite Thickness: the X and Y bases, their fallback keys used only
    /// for matching, and optional per-side overrides.
    /// </summary>
    private readonly record struct CompositePaddingDefinition(
        string PaddingKey,
        string PaddingXKey,
        string PaddingYKey,
        string? PaddingXFallbackKey,
        string? PaddingYFallbackKey,
        string? PaddingLeftKey,
        string? PaddingTopKey,
        string? PaddingRightKey,
        string? PaddingBottomKey);

}
