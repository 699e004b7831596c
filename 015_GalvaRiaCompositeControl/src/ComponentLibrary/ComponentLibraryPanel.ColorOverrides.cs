/*
 * Handles editing and resetting of color tokens and per-tab restore-defaults in the component
 * library panel, and builds the token table cards. Single-token edits and resets follow one path:
 * take a workbench snapshot, clear the color resolution cache, push or remove overrides, rerun the
 * reference cascade so tokens that follow another token's color stay linked, refresh dependency
 * state and the tab, schedule a preview, and commit history. The state they share is
 * `_localColorTokenValues`, `_pendingColorOverrides` and `_boundReferenceTokens`. The snapshot
 * must be taken before any mutation so the history entry spans the whole change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : Border
    {
        /// <summary>
        /// Raw tokens only clear color overrides (expanded through their bindings) and local
        /// values; semantic reference overrides and metrics are left alone.
        /// </summary>
        private void ResetRawColorsTabDefaults()
        {
            ResetEditorPageDefaults(GetAllRawTokenNames(), Enumerable.Empty<string>(), Enumerable.Empty<string>());
        }

        private void ResetSemanticColorsTabDefaults()
        {
            // `OfType` keeps only direct token groups, so tokens in any other group kind are not
            // reset here.
            var tokenNames = ComponentLibraryDefinitionCatalog.BuildSemanticColorGroups()
                .OfType<ComponentLibraryDirectTokenGroupDefinition>()
                .SelectMany(group => group.Tokens)
                .Select(token => token.TokenName)
                .ToArray();
            // The same names go in as both color and semantic sets, so color overrides and
            // semantic reference overrides for these tokens are both cleared.
            ResetEditorPageDefaults(tokenNames, tokenNames, Enumerable.Empty<string>());
        }

        private void ResetBusinessColorsTabDefaults()
        {
            // Same selection as the semantic tab, drawn from the business color groups.
            var tokenNames = ComponentLibraryDefinitionCatalog.BuildBusinessColorGroups()
                .OfType<ComponentLibraryDirectTokenGroupDefinition>()
                .SelectMany(group => group.Tokens)
                .Select(token => token.TokenName)
                .ToArray();
            ResetEditorPageDefaults(tokenNames, tokenNames, Enumerable.Empty<string>());
        }

        private void ResetAppearanceTabDefaults()
        {
            // Appearance reset touches only metric keys; no color state changes.
            ResetEditorPageDefaults(Enumerable.Empty<string>(), Enumerable.Empty<string>(), AppearanceMetricKeys);
        }

        private void ResetLayoutTabDefaults()
        {
            ResetEditorPageDefaults(Enumerable.Empty<string>(), Enumerable.Empty<string>(), LayoutMetricKeys);
        }

        private void ResetTypographyTabDefaults()
        {
            // Typography is the only caller that also restores the default font family, clears
            // font-family token overrides and resets the font scale.
            ResetEditorPageDefaults(
                Enumerable.Empty<string>(),
                Enumerable.Empty<string>(),
                TypographyMetricKeys,
                resetFontFamily: true,
                resetFontScale: true);
        }

        /// <summary>
        /// Works on a copy of the settings and tracks whether anything was actually removed or
        /// reset. If nothing changed, it returns before saving, so resetting an already-default tab
        /// writes no settings and adds no history entry.
        /// </summary>
        private void ResetEditorPageDefaults(
            IEnumerable<string> colorTokenNames,
            IEnumerable<string> semanticTokenNames,
            IEnumerable<string> metricKeys,
            bool resetFontFamily = false,
            bool resetFontScale = false)
        {
            // Skipped while the editor is rebuilding itself, so resets are not triggered by
            // control updates during a refresh.
            if (_isRefreshingEditor)
            {
                return;
            }

            var historyBeforeState = CaptureWorkbenchSnapshot();
            var settings = _appearanceSettingsManager.GetSettingsCopy();
            var changed = false;
            // Names are deduplicated case-insensitively, so "Color.A" and "color.a" count as one
            // token.
            var colorTokenArray = colorTokenNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var semanticTokenArray = semanticTokenNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Token names are expanded to the color keys of their direct and derived bindings,
            // because settings store overrides per color key, not per token.
            var colorOverrideKeys = CollectColorOverrideKeys(colorTokenArray)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Only the current theme's override dictionary is edited; other themes keep their
            // overrides. If the theme has no entry, nothing is removed here.
            if (settings.ThemeColorTokenOverrides.TryGetValue(
                    settings.ThemeId,
                    out var colorOverrides))
            {
                foreach (var key in colorOverrideKeys)
                {
                    changed |= colorOverrides.Remove(key);
                }
            }

            if (settings.ThemeSemanticTokenRefOverrides.TryGetValue(
                    settings.ThemeId,
                    out var semanticOverrides))
            {
                foreach (var key in semanticTokenArray)
                {
                    changed |= semanticOverrides.Remove(key);
                }
            }

            // Each metric key is removed from both the metric overrides and the font size
            // overrides, because a typography key may be stored in either.
            foreach (var key in metricKeys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                changed |= settings.MetricTokenOverrides.Remove(key);
                changed |= settings.FontSizeOverrides.Remove(key);
            }

            // The comparison is ordinal, so a stored value that differs only in letter case still
            // counts as a change and is overwritten.
            if (resetFontFamily &&
                !string.Equals(
                    settings.FontFamily,
                    "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif",
                    StringComparison.Ordinal))
            {
                settings.FontFamily = "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif";
                changed = true;
            }

            if (resetFontFamily && settings.FontFamilyTokenOverrides.Count > 0)
            {
                settings.FontFamilyTokenOverrides.Clear();
                changed = true;
            }

            // A tolerance of 0.0001 means a scale such as 1.00005 counts as already default and
            // does not force a save.
            if (resetFontScale && Math.Abs(settings.FontScale - 1d) > 0.0001d)
            {
                settings.FontScale = 1d;
                changed = true;
            }

            // Local values live outside the settings. Removing one still sets `changed`, so a tab
            // with only local edits is still saved and recorded.
            foreach (var tokenName in colorTokenArray.Concat(semanticTokenArray))
            {
                changed |= _localColorTokenValues.Remove(tokenName);
            }

            if (!changed)
            {
                return;
            }

            // Unsaved edits for the reset keys are dropped along with the saved ones before the
            // new settings are written.
            DiscardPendingColorOverrides(colorOverrideKeys);
            // After saving, semantic references are reloaded and the cascade is reapplied before
            // history is committed, so the after-snapshot includes the re-derived reference
            // colors.
            _appearanceSettingsManager.SaveAndApply(settings);
            LoadSemanticTokenRefs();
            // 重置某个 token 后，依赖它的参考色仍应跟随，重新把配置项参考链路写回外观管理器。
            ReapplyConfiguredReferenceTokenOverrides();
            CommitWorkbenchHistory("恢复当前分组", historyBeforeState);
            RefreshCurrentEditorTab();
            SchedulePreviewRefresh();
        }

        /// <summary>
        /// Lazily yields the color key of every direct binding, then of every derived binding, for
        /// each distinct token. Different tokens can yield the same key, which is why the caller
        /// deduplicates again.
        /// </summary>
        private static IEnumerable<string> CollectColorOverrideKeys(IEnumerable<string> tokenNames)
        {
            foreach (var tokenName in tokenNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(tokenName))
                {
                    yield return binding.ColorKey;
                }

                foreach (var binding in ComponentLibraryColorBindingRegistry.GetDerivedBindings(tokenName))
                {
                    yield return binding.Binding.ColorKey;
                }
            }
        }

        /// <summary>
        /// Has two paths. A token with no bindings is stored only as a local value. A bound token
        /// is broadcast as preview overrides for its direct bindings and all derived bindings.
        /// </summary>
        private void ApplyColorTokenOverride(
            string tokenName,
            IReadOnlyList<ColorOverrideBinding> bindings,
            string normalizedColor)
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            // The snapshot is taken before anything changes. On the no-op return below it is
            // simply discarded and no history entry is written.
            var historyBeforeState = CaptureWorkbenchSnapshot();

            ClearColorResolutionCache();
            // 色块编辑要做细粒度的依赖更新，避免一个 token 修改触发整页重建。
            var dependency = ComponentLibraryTokenDependency.Create(tokenName);
            // For an unbound token, setting the value it already holds returns early; the
            // comparison ignores case, so "#ff0000" over "#FF0000" does nothing.
            if (bindings.Count == 0)
            {
                if (_localColorTokenValues.TryGetValue(tokenName, out var currentValue) &&
                    string.Equals(currentValue, normalizedColor, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The new value is stored before dependency state is refreshed, because the
                // refresh reads the current local values.
                _localColorTokenValues[tokenName] = normalizedColor;
                RefreshTokenDependencyState(dependency);
                // 主题系统负责把 token 编辑映射成真正的 UI 资源更新。
                // 这里只保留非常窄的一层兜底：派生 token 需要重建当前 tab，
                // 让基础控件卡片和选中态按钮能立刻看到效果。
                if (ShouldRefreshEditorTab(dependency))
                {
                    RefreshCurrentEditorTab();
                }
                SchedulePreviewRefresh();
                CommitWorkbenchHistory("修改 " + tokenName, historyBeforeState);
                return;
            }
            // Every direct binding receives the same normalized color.
            var eventOverrides = bindings
                .Select(binding => (binding.ColorKey, binding.BrushKey, normalizedColor))
                .ToList();

            // Each derived binding receives the new color with that binding's `AlphaHex` composed
            // in by the derivation service, so derived shades follow the base token.
            foreach (var derivedBinding in ComponentLibraryColorBindingRegistry.GetDerivedBindings(tokenName))
            {
                var derivedColor = _colorDerivationService.ComposeColorWithAlpha(
                    normalizedColor,
                    derivedBinding.AlphaHex);
                eventOverrides.Add((
                    derivedBinding.Binding.ColorKey,
                    derivedBinding.Binding.BrushKey,
                    derivedColor));
            }

            // 当前配色工作台已经拥有完整 token/binding 信息，统一转换成广播 token 推给全系统。
            ApplyColorOverridesPreview(eventOverrides);
            // 如果这个 token 还被参考色引用，重新把配置的参考关系写回去，避免自己被直接覆盖后断链。
            ReapplyConfiguredReferenceTokenOverrides();
            // Dependency state is refreshed only after the cascade has rewritten
            // reference-following tokens, so it sees their final colors.
            RefreshTokenDependencyState(dependency);
            if (ShouldRefreshEditorTab(dependency))
            {
                RefreshCurrentEditorTab();
            }
            SchedulePreviewRefresh();
            CommitWorkbenchHistory("修改 " + tokenName, historyBeforeState);
        }

        /// <summary>
        /// Mirrors `ApplyColorTokenOverride`. An unbound token just loses its local value; a bound
        /// token loses the overrides of its own bindings, its derived bindings and those of tokens
        /// that reference it.
        /// </summary>
        private void ResetColorTokenOverride(
            string tokenName,
            IReadOnlyList<ColorOverrideBinding> bindings)
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            var historyBeforeState = CaptureWorkbenchSnapshot();

            ClearColorResolutionCache();
            // 重置沿用同一套细粒度依赖更新，让 tab 内容只更新受影响区块。
            var dependency = ComponentLibraryTokenDependency.Create(tokenName);
            if (bindings.Count == 0)
            {
                // `Remove` on a missing key does nothing, yet this path still commits a history
                // entry.
                _localColorTokenValues.Remove(tokenName);
                RefreshTokenDependencyState(dependency);
                if (ShouldRefreshEditorTab(dependency))
                {
                    RefreshCurrentEditorTab();
                }
                SchedulePreviewRefresh();
                CommitWorkbenchHistory("重置 " + tokenName, historyBeforeState);
                return;
            }
            // Includes bindings of dependent reference tokens, so their overrides are cleared too
            // and then rebuilt by the cascade from the reset value.
            var resetBindings = CollectResetBindings(tokenName, bindings);
            // Both color and brush keys are collected; blank keys are dropped, and matching
            // ignores case.
            var colorKeys = resetBindings
                .SelectMany(binding => new[] { binding.ColorKey, binding.BrushKey })
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // 只有真实命中的外观覆盖才需要写设置文件；派生色也按同一个 token 清理。
            var removeOverridesFromSettings = colorKeys.Any(_appearanceSettingsManager.HasColorOverride);

            // 未保存的编辑稿里可能还留着派生色 overrides，需要一并丢弃，避免派生色残留。
            if (colorKeys.Any(_pendingColorOverrides.ContainsKey))
            {
                DiscardPendingColorOverrides(colorKeys);
            }

            if (removeOverridesFromSettings)
            {
                _appearanceSettingsManager.ResetColorOverrides(colorKeys);
            }

            // All removals run inside the scope returned by `DeferNotifications`, which is
            // disposed right after the loop.
            using (ThemeManager.Current.DeferNotifications())
            {
                foreach (var binding in resetBindings)
                {
                    ThemeManager.Current.RemoveColorTokenOverride(binding.ColorKey, binding.BrushKey);
                }
            }
            // 被参考色引用的下游 token 仍保持跟随上游参考，不能因为下游自身没有 override 就退回默认色。
            ReapplyConfiguredReferenceTokenOverrides();
            RefreshTokenDependencyState(dependency);
            if (ShouldRefreshEditorTab(dependency))
            {
                RefreshCurrentEditorTab();
            }
            SchedulePreviewRefresh();
            CommitWorkbenchHistory("重置 " + tokenName, historyBeforeState);
        }

        /// <summary>
        /// Builds the set of bindings to clear when a token is reset, keyed by `ColorKey`. A later
        /// binding with the same key replaces an earlier one. Example: if token B's reference chain
        /// reaches A, resetting A also collects B's direct and derived bindings, and the cascade
        /// afterwards makes B follow A again.
        /// </summary>
        private ColorOverrideBinding[] CollectResetBindings(
            string tokenName,
            IReadOnlyList<ColorOverrideBinding> directBindings)
        {
            var result = new Dictionary<string, ColorOverrideBinding>(StringComparer.OrdinalIgnoreCase);
            void AddBindings(IEnumerable<ColorOverrideBinding> bindings)
            {
                foreach (var binding in bindings)
                {
                    result[binding.ColorKey] = binding;
                }
            }

            AddBindings(directBindings);
            AddBindings(ComponentLibraryColorBindingRegistry.GetDerivedBindings(tokenName).Select(binding => binding.Binding));

            foreach (var dependentToken in _boundReferenceTokens)
            {
                // The token itself is skipped here because its bindings were already added above,
                // and tokens whose chain never reaches it are skipped as well.
                if (string.Equals(dependentToken.TokenName, tokenName, StringComparison.OrdinalIgnoreCase) ||
                    !ReferenceChainContainsToken(dependentToken, tokenName))
                {
                    continue;
                }

                AddBindings(ComponentLibraryColorBindingRegistry.GetBindings(dependentToken.TokenName));
                AddBindings(
                    ComponentLibraryColorBindingRegistry.GetDerivedBindings(dependentToken.TokenName)
                        .Select(binding => binding.Binding));
            }

            return result.Values.ToArray();
        }

        /// <summary>
        /// Gathers the direct and derived bindings of every bound reference token, skipping blank
        /// color keys, with one entry per `ColorKey` regardless of case.
        /// </summary>
        private ColorOverrideBinding[] CollectCascadedReferenceBindings()
        {
            var result = new Dictionary<string, ColorOverrideBinding>(StringComparer.OrdinalIgnoreCase);
            void AddBindings(IEnumerable<ColorOverrideBinding> bindings)
            {
                foreach (var binding in bindings)
                {
                    if (!string.IsNullOrWhiteSpace(binding.ColorKey))
                    {
                        result[binding.ColorKey] = binding;
                    }
                }
            }

            foreach (var token in _boundReferenceTokens)
            {
                AddBindings(ComponentLibraryColorBindingRegistry.GetBindings(token.TokenName));
                AddBindings(
                    ComponentLibraryColorBindingRegistry.GetDerivedBindings(token.TokenName)
                        .Select(binding => binding.Binding));
            }

            return result.Values.ToArray();
        }

        /// <summary>
        /// Follows the reference chain from the token's current reference. At each step it matches
        /// either the target or a token derived from it ("target.x"). It then follows a non-blank
        /// local value first, else the theme-aware default. It stops when none is found, when one
        /// is blank, or when a reference points to itself. The depth cap of 8 ends cycles. Example:
        /// with a reference of "color.a" and a local entry "color.a" to "color.b", target "color.b"
        /// matches on the second step.
        /// </summary>
        private bool ReferenceChainContainsToken(ComponentLibraryTokenDefinition token, string targetTokenName)
        {
            var currentReference = GetCurrentReferenceKey(token);
            for (var depth = 0; depth < 8 && !string.IsNullOrWhiteSpace(currentReference); depth++)
            {
                if (string.Equals(currentReference, targetTokenName, StringComparison.OrdinalIgnoreCase) ||
                    IsDerivedTokenOf(currentReference, targetTokenName))
                {
                    return true;
                }

                if (_localColorTokenValues.TryGetValue(currentReference, out var localReference) &&
                    !string.IsNullOrWhiteSpace(localReference))
                {
                    currentReference = localReference;
                    continue;
                }

                if (!TryGetThemeAwareDefaultReference(currentReference, out var nextReference) ||
                    string.IsNullOrWhiteSpace(nextReference) ||
                    string.Equals(nextReference, currentReference, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                currentReference = nextReference;
            }

            return false;
        }

        /// <summary>
        /// The trailing dot matters: "color.primary.hover" counts as derived from "color.primary",
        /// but "color.primaryAlt" does not.
        /// </summary>
        private static bool IsDerivedTokenOf(string tokenName, string baseTokenName)
        {
            return tokenName.StartsWith(
                baseTokenName + ".",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only tokens named "color." trigger a full rebuild of the current tab; others rely on
        /// dependency-state refresh alone.
        /// </summary>
        private static bool ShouldRefreshEditorTab(ComponentLibraryTokenDependency dependency)
        {
            return dependency.TokenName.StartsWith("color.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-pushes every bound reference token's resolved color to the theme. The flag stops
        /// nested calls, and `finally` clears it even if one throws. A token with an explicit
        /// override, pending or saved, is skipped so a directly chosen color wins over its
        /// reference. A token whose reference does not resolve to a valid color is also skipped.
        /// </summary>
        private void ReapplyConfiguredReferenceTokenOverrides()
        {
            if (_isApplyingReferenceCascade)
            {
                return;
            }

            _isApplyingReferenceCascade = true;
            try
            {
                ClearColorResolutionCache();
                var overrides = new List<(string ColorKey, string BrushKey, string ColorValue)>();
                var passthroughBindings = new List<ColorOverrideBinding>();

                foreach (var token in _boundReferenceTokens)
                {
                    if (HasExplicitColorOverride(token.TokenName))
                    {
                        continue;
                    }

                    // A non-blank local value wins over the theme-aware default, matching
                    // `GetCurrentReferenceKey`.
                    var referenceValue = _localColorTokenValues.TryGetValue(token.TokenName, out var localReference) &&
                        !string.IsNullOrWhiteSpace(localReference)
                            ? localReference
                            : GetThemeAwareDefaultReference(token);
                    if (!TryNormalizeColor(ResolveColorReference(referenceValue), out var normalized))
                    {
                        continue;
                    }

                    foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(token.TokenName))
                    {
                        // Passthrough bindings get their theme override removed instead of set, so
                        // they fall back to the theme's own value. Other bindings receive the
                        // resolved color, with alpha composed for derived ones.
                        if (ComponentLibraryThemeReferenceDefaults.IsPassthroughReference(referenceValue, binding))
                        {
                            passthroughBindings.Add(binding);
                        }
                        else
                        {
                            overrides.Add((binding.ColorKey, binding.BrushKey, normalized));
                        }
                    }

                    foreach (var derivedBinding in ComponentLibraryColorBindingRegistry.GetDerivedBindings(token.TokenName))
                    {
                        if (ComponentLibraryThemeReferenceDefaults.IsPassthroughReference(referenceValue, derivedBinding.Binding))
                        {
                            passthroughBindings.Add(derivedBinding.Binding);
                        }
                        else
                        {
                            overrides.Add((
                                derivedBinding.Binding.ColorKey,
                                derivedBinding.Binding.BrushKey,
                                _colorDerivationService.ComposeColorWithAlpha(normalized, derivedBinding.AlphaHex)));
                        }
                    }
                }

                // Removals are applied before the new overrides are pushed.
                foreach (var binding in passthroughBindings)
                {
                    ThemeManager.Current.RemoveColorTokenOverride(binding.ColorKey, binding.BrushKey);
                }

                // The overrides go through `ApplyColorOverridesTransient` rather than
                // `SaveAndApply`, and the call is skipped when the list is empty.
                if (overrides.Count > 0)
                {
                    _appearanceSettingsManager.ApplyColorOverridesTransient(overrides);
                }
            }
            finally
            {
                _isApplyingReferenceCascade = false;
            }
        }

        /// <summary>
        /// Returns true if any binding's color or brush key has either an unsaved edit or a saved
        /// override. A token with no bindings always returns false.
        /// </summary>
        private bool HasExplicitColorOverride(string tokenName)
        {
            foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(tokenName))
            {
                if (_pendingColorOverrides.ContainsKey(binding.ColorKey) ||
                    _pendingColorOverrides.ContainsKey(binding.BrushKey) ||
                    _appearanceSettingsManager.HasColorOverride(binding.ColorKey) ||
                    _appearanceSettingsManager.HasColorOverride(binding.BrushKey))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A non-blank local edit takes priority; otherwise the token's default reference is used.
        /// </summary>
        private string GetCurrentReferenceKey(ComponentLibraryTokenDefinition token)
        {
            if (_localColorTokenValues.TryGetValue(token.TokenName, out var localReference) &&
                !string.IsNullOrWhiteSpace(localReference))
            {
                return localReference;
            }

            return GetThemeAwareDefaultReference(token);
        }

        private static string GetThemeAwareDefaultReference(ComponentLibraryTokenDefinition token)
        {
            return ComponentLibraryThemeReferenceDefaults.GetThemeAwareDefaultReference(
                token.TokenName,
                token.DefaultValue);
        }

        /// <summary>
        /// Unlike the static overload, this looks the default up by name among
        /// `_boundReferenceTokenDefaults`.
        /// </summary>
        private bool TryGetThemeAwareDefaultReference(string tokenName, out string defaultReference)
        {
            return ComponentLibraryThemeReferenceDefaults.TryGetThemeAwareDefaultReference(
                tokenName,
                _boundReferenceTokenDefaults,
                out defaultReference);
        }

        /// <summary>
        /// Gives null when no default reference exists for the name.
        /// </summary>
        private string ResolveThemeAwareDefaultReference(string tokenName)
        {
            return TryGetThemeAwareDefaultReference(tokenName, out var defaultReference)
                ? defaultReference
                : null;
        }

        /// <summary>
        /// Delegates to the resolver, passing the local values and `HasExplicitColorOverride` as
        /// the callback that decides whether a binding is overridden.
        /// </summary>
        private string ResolveEffectiveColorValue(
            string tokenName,
            string? fallbackValue,
            IReadOnlyList<ColorOverrideBinding> bindings)
        {
            return ComponentLibraryColorTokenResolver.ResolveEffectiveColorValue(
                tokenName,
                fallbackValue,
                bindings,
                _localColorTokenValues,
                HasExplicitColorOverride);
        }

        private static bool TryNormalizeColor(string? text, out string normalized)
        {
            return ComponentLibraryColorTokenResolver.TryNormalizeColor(text, out normalized);
        }

        private static string GetCurrentColorValue(string colorKey, string brushKey)
        {
            return ComponentLibraryColorTokenResolver.GetCurrentColorValue(colorKey, brushKey);
        }

        /// <summary>
        /// Convenience overload with no lead content and the reference column shown.
        /// </summary>
        private Border CreateTokenSectionCard(string title, string count, IEnumerable<Control> rows)
        {
            return CreateTokenSectionCard(title, count, rows, leadContent: null, hideReferenceColumn: false);
        }

        /// <summary>
        /// Stacks a title row, optional lead content and the token table (header plus rows) inside
        /// chrome. Spacing, chrome padding and bottom margin follow the density: 8 when compact, 12
        /// when comfortable, otherwise 10.
        /// </summary>
        private Border CreateTokenSectionCard(
            string title,
            string count,
            IEnumerable<Control> rows,
            Control leadContent,
            bool hideReferenceColumn = false)
        {
            var layout = new FxStackPanel { Spacing = 0 };
            layout.Children.Add(CreateTokenTableHeader(hideReferenceColumn));
            foreach (var row in rows)
            {
                layout.Children.Add(row);
            }

            var header = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            var titleBlock = new FxTextBlock
            {
                Text = title,
                FontWeight = FontWeight.Medium
            };
            titleBlock.SetForegroundKey("Brush.TextPrimary");
            header.Children.Add(titleBlock);

            // The count column is added only for a non-blank count, so the title alone fills the
            // star column.
            if (!string.IsNullOrWhiteSpace(count))
            {
                var countBlock = new FxTextBlock
                {
                    Text = count,
                    VerticalAlignment = VerticalAlignment.Center
                };
                countBlock.SetForegroundKey("Brush.TextTertiary");
                countBlock.SetFontSizeKey(FontKeys.Smaller);
                Grid.SetColumn(countBlock, 1);
                header.Children.Add(countBlock);
            }

            var card = new FxStackPanel
            {
                Spacing = IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10
            };
            card.Children.Add(header);
            if (leadContent != null)
            {
                card.Children.Add(leadContent);
            }

            card.Children.Add(layout);

            var chrome = CreateChrome(card, IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10);
            chrome.HorizontalAlignment = HorizontalAlignment.Stretch;
            chrome.Margin = new Thickness(0, 0, 0, IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10);
            return chrome;
        }

        /// <summary>
        /// With the reference column, six headers fill columns 0 to 5. Without it, "当前引用" is
        /// dropped and the remaining headers shift left into columns 0 to 4, matching the column
        /// definitions chosen above.
        /// </summary>
        private Control CreateTokenTableHeader(bool hideReferenceColumn = false)
        {
            var grid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions(
                    hideReferenceColumn ? NoReferenceTokenTableColumnDefinitions : TokenTableColumnDefinitions),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 2, 0, 4)
            };

            AddTokenTableHeaderCell(grid, "色块", 0);
            AddTokenTableHeaderCell(grid, "Token Key", 1);
            AddTokenTableHeaderCell(grid, "语义名", 2);
            if (!hideReferenceColumn)
            {
                AddTokenTableHeaderCell(grid, "当前引用", 3);
                AddTokenTableHeaderCell(grid, "当前色值", 4);
                AddTokenTableHeaderCell(grid, "操作", 5);
            }
            else
            {
                AddTokenTableHeaderCell(grid, "当前色值", 3);
                AddTokenTableHeaderCell(grid, "操作", 4);
            }
            return grid;
        }

        /// <summary>
        /// Places one tertiary-colored, smaller-font header label in the given grid column.
        /// </summary>
        private void AddTokenTableHeaderCell(Grid header, string text, int column)
        {
            var headerText = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerText.SetForegroundKey("Brush.TextTertiary");
            headerText.SetFontSizeKey(FontKeys.Smaller);
            Grid.SetColumn(headerText, column);
            header.Children.Add(headerText);
        }
    }
}
