/*
 * Turns color token names into concrete color strings for the component library.
 * LoadSemanticTokenRefs and BuildDerivedTokenMap prepare the lookup tables. ResolveColorReference
 * then walks a value through literal parsing, application resources, local references, theme or
 * bound defaults, bindings and derived alpha tokens, recursing until a branch yields a value or
 * depth reaches 8. ResolveDefaultColorReference follows only literals, derived tokens and theme
 * defaults. Callers may share a text cache and a resource-miss set across calls; only the full
 * resolver touches them, and it reports depth-limit hits to ComponentLibraryColorDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal static class ComponentLibraryColorTokenResolver
{
    /// <summary>
    /// Keys match ignoring case, so a later pair differing only in case overwrites an earlier one.
    /// Pairs with a blank name or reference are dropped.
    /// </summary>
    public static Dictionary<string, string> LoadSemanticTokenRefs(
        IEnumerable<KeyValuePair<string, string>> refs)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tokenName, refKey) in refs)
        {
            if (string.IsNullOrWhiteSpace(tokenName) || string.IsNullOrWhiteSpace(refKey))
                continue;

            result[tokenName] = NormalizeReferenceTokenKey(tokenName, refKey);
        }

        return result;
    }

    /// <summary>
    /// Returns refKey untouched when the legacy normalizer leaves it unchanged (ignoring case).
    /// Otherwise, a chart token whose registered actual key equals the canonical key maps to
    /// itself. Any other key becomes its registered display token or, failing that, the canonical
    /// key.
    /// </summary>
    public static string NormalizeReferenceTokenKey(string tokenName, string refKey)
    {
        var canonicalKey = LegacyBrushKeyNormalizer.Normalize(refKey, LegacyBrushUsageContext.Default);
        if (string.Equals(canonicalKey, refKey, StringComparison.OrdinalIgnoreCase))
            return refKey;

        if (tokenName.StartsWith("color.chart.", StringComparison.OrdinalIgnoreCase)
            && ChartColorTokenRegistry.TryGetActualKey(tokenName, out var chartActualKey)
            && string.Equals(chartActualKey, canonicalKey, StringComparison.OrdinalIgnoreCase))
        {
            return tokenName;
        }

        return ChartColorTokenRegistry.TryGetDisplayToken(canonicalKey, out var displayToken)
            ? displayToken
            : canonicalKey;
    }

    /// <summary>
    /// Maps each derived name "{base}.{suffix}" to its base token, the group's fallback value and
    /// the alpha byte. Brand and editable groups use the brand table, neutral groups use the
    /// neutral one, and other modes add nothing. E.g. a neutral group on "color.black" yields
    /// "color.black.84" with alpha "D6". A later group producing the same name overwrites the
    /// earlier entry.
    /// </summary>
    public static Dictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> BuildDerivedTokenMap(
        ComponentLibraryColorDerivationService colorDerivationService)
    {
        var result = new Dictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in ComponentLibraryDefinitionCatalog.BuildRawColorGroups().OfType<ComponentLibraryDerivedTokenGroupDefinition>())
        {
            switch (group.Mode)
            {
                case ComponentLibraryDerivedTokenMode.BrandOpacity:
                case ComponentLibraryDerivedTokenMode.EditableOpacity:
                    foreach (var (suffix, _, alphaHex) in ComponentLibraryColorDerivationService.OpacityDefinitions)
                        result[$"{group.BaseTokenName}.{suffix}"] = (group.BaseTokenName, group.BaseFallbackValue, alphaHex);
                    break;
                case ComponentLibraryDerivedTokenMode.EditableNeutralOpacity:
                    foreach (var (suffix, _, alphaHex) in ComponentLibraryColorDerivationService.NeutralOpacityDefinitions)
                        result[$"{group.BaseTokenName}.{suffix}"] = (group.BaseTokenName, group.BaseFallbackValue, alphaHex);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// This is the public entry at depth 0: only this call invokes onTopLevelResolve and reads or
    /// writes resolveCache, while nested steps pass no callback.
    /// </summary>
    public static string ResolveColorReference(
        string value,
        IReadOnlyDictionary<string, string> localReferences,
        IReadOnlyDictionary<string, string> boundDefaults,
        IReadOnlyDictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> derivedTokenMap,
        ComponentLibraryColorDerivationService colorDerivationService,
        Func<string, string> getThemeAwareDefaultReference,
        Func<string, bool> hasExplicitColorOverride,
        System.Collections.Generic.IDictionary<string, string>? resolveCache = null,
        System.Collections.Generic.ISet<string>? resourceMissCache = null,
        Action? onTopLevelResolve = null)
    {
        return ResolveColorReferenceCore(
            value,
            localReferences,
            boundDefaults,
            derivedTokenMap,
            colorDerivationService,
            getThemeAwareDefaultReference,
            hasExplicitColorOverride,
            resolveCache,
            resourceMissCache,
            onTopLevelResolve,
            depth: 0);
    }

    /// <summary>
    /// Resolves using only literal colors, the derived map and theme defaults; local references,
    /// bindings, overrides and application resources play no part.
    /// </summary>
    public static string ResolveDefaultColorReference(
        string value,
        IReadOnlyDictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> derivedTokenMap,
        ComponentLibraryColorDerivationService colorDerivationService,
        Func<string, string> getThemeAwareDefaultReference)
    {
        return ResolveDefaultColorReferenceCore(
            value,
            derivedTokenMap,
            colorDerivationService,
            getThemeAwareDefaultReference,
            depth: 0);
    }

    /// <summary>
    /// A non-blank local reference wins and is returned raw; ResolveColorReferenceCore and
    /// TryResolveDerivedColorToken resolve the result further. Under an explicit override with no
    /// live binding value, a literal fallback is still returned at the end.
    /// </summary>
    public static string ResolveEffectiveColorValue(
        string tokenName,
        string fallbackValue,
        IReadOnlyList<ColorOverrideBinding> bindings,
        IReadOnlyDictionary<string, string> localReferences,
        Func<string, bool> hasExplicitColorOverride)
    {
        if (localReferences.TryGetValue(tokenName, out var localReference) && !string.IsNullOrWhiteSpace(localReference))
            return localReference;

        // fallback 是快速静态源。显式 override 路径下跳过，直接落到 binding 或最终分支。
        if (TryNormalizeColor(fallbackValue, out var normalizedFallback) && !hasExplicitColorOverride(tokenName))
            return normalizedFallback;

        foreach (var binding in bindings)
        {
            // Each binding is read brush key first, and the loop stops at the first non-blank
            // result, so binding order sets priority.
            var resolved = GetCurrentColorValue(binding.ColorKey, binding.BrushKey);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;
        }

        // 写挂 res-only 值时，保留这份纯 color.* key，交给预览/导出侧当成待解析引用。
        return TryNormalizeColor(fallbackValue, out var normalizedColor) ? normalizedColor : fallbackValue;
    }

    /// <summary>
    /// Accepts only literal colors. Blank text fails, and dotted text without a leading "#" fails
    /// before parsing, so a token name like "color.brand.50" never reaches Color.Parse. Any parse
    /// exception also yields false. The output is the parsed color's string form, uppercased.
    /// </summary>
    public static bool TryNormalizeColor(string text, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var candidate = text.Trim();
        if (candidate.Contains('.') && !candidate.StartsWith("#", StringComparison.Ordinal))
            return false;

        try
        {
            normalized = Avalonia.Media.Color.Parse(candidate).ToString().ToUpperInvariant();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries brushKey as a SolidColorBrush, then colorKey as a Color, then colorKey as a
    /// SolidColorBrush, and returns the first hit's color in uppercase; the result is empty when
    /// all three miss.
    /// </summary>
    public static string GetCurrentColorValue(string colorKey, string brushKey)
    {
        if (ResourceMap.TryFindResourceQuiet<Avalonia.Media.SolidColorBrush>(brushKey, out var brush) && brush != null)
            return brush.Color.ToString().ToUpperInvariant();

        if (ResourceMap.TryFindResourceQuiet<Avalonia.Media.Color>(colorKey, out var color))
            return color.ToString().ToUpperInvariant();

        if (ResourceMap.TryFindResourceQuiet<Avalonia.Media.SolidColorBrush>(colorKey, out brush) && brush != null)
            return brush.Color.ToString().ToUpperInvariant();

        return string.Empty;
    }

    /// <summary>
    /// Branches run in a fixed order and the first that yields a value wins. At depth 0 each
    /// successful branch caches its result under the trimmed input, while the depth-limit and
    /// fall-through returns are never cached.
    /// </summary>
    private static string ResolveColorReferenceCore(
        string value,
        IReadOnlyDictionary<string, string> localReferences,
        IReadOnlyDictionary<string, string> boundDefaults,
        IReadOnlyDictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> derivedTokenMap,
        ComponentLibraryColorDerivationService colorDerivationService,
        Func<string, string> getThemeAwareDefaultReference,
        Func<string, bool> hasExplicitColorOverride,
        System.Collections.Generic.IDictionary<string, string>? resolveCache,
        System.Collections.Generic.ISet<string>? resourceMissCache,
        Action? onTopLevelResolve,
        int depth)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (depth == 0)
            onTopLevelResolve?.Invoke();

        var candidate = value.Trim();

        // depth==0 入口用 dictionary 多一条文本缓存（衍生 token / SemanticPair 5 个 anchor 等会重复命中）。
        // 递归深度 > 0 跳过读写，避免污染文本结果。
        if (depth == 0 && resolveCache != null && resolveCache.TryGetValue(candidate, out var cachedText))
            return cachedText;
        if (TryNormalizeColor(candidate, out var normalizedColor))
        {
            if (depth == 0 && resolveCache != null)
                resolveCache[candidate] = normalizedColor;
            return normalizedColor;
        }

        // 只有非 `color.*` 的值才按资源名直接解析；已确认找不到的 key 记入 miss 缓存（HashSet O(1)），
        // 之后直接跳过，不再重复触发宿主级资源解析失败的 warn。
        if (!candidate.StartsWith("color.", StringComparison.Ordinal)
            && (resourceMissCache == null || !resourceMissCache.Contains(candidate)))
        {
            // The candidate is tried as both color key and brush key. The prefix test above is
            // case-sensitive, so "Color.brand" still gets this lookup. Misses are recorded at any
            // depth.
            var directColorName = GetCurrentColorValue(candidate, candidate);
            if (!string.IsNullOrWhiteSpace(directColorName))
            {
                if (depth == 0 && resolveCache != null)
                    resolveCache[candidate] = directColorName;
                return directColorName;
            }

            resourceMissCache?.Add(candidate);
        }

        // Caps recursion so cyclic references such as a → b → a end, returning the unresolved text
        // and reporting it once per key. A derived hop adds two levels, since
        // TryResolveDerivedColorToken receives depth + 1 and recurses with a further + 1.
        if (depth >= 8)
        {
            ComponentLibraryColorDiagnostics.ReportResolutionFailure(
                "ResolveDepthLimit",
                candidate);
            return candidate;
        }

        // Neutral black/white tokens try the derived map before local references and defaults. A
        // local reference stored under the derived name itself is therefore not consulted when the
        // map holds that name, though the base token's reference is still used inside the
        // derivation.
        if (ComponentLibraryColorDerivationService.IsNeutralOpacityToken(candidate)
            && TryResolveDerivedColorToken(candidate, localReferences, boundDefaults, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, hasExplicitColorOverride, resolveCache, resourceMissCache, depth + 1, out var resolvedNeutral))
        {
            if (depth == 0 && resolveCache != null)
                resolveCache[candidate] = resolvedNeutral;
            return resolvedNeutral;
        }

        // A local reference is resolved recursively rather than returned raw, so a chain like a →
        // b → "#FF112233" ends in the literal.
        if (localReferences.TryGetValue(candidate, out var localReference) && !string.IsNullOrWhiteSpace(localReference))
        {
            var resolvedLocal = ResolveColorReferenceCore(localReference, localReferences, boundDefaults, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, hasExplicitColorOverride, resolveCache, resourceMissCache, onTopLevelResolve: null, depth + 1);
            if (depth == 0 && resolveCache != null)
                resolveCache[candidate] = resolvedLocal;
            return resolvedLocal;
        }

        // The theme-aware default wins, and the bound default is used only when it is blank. A
        // default equal to the token itself, or a token with an explicit override, skips this
        // branch so bindings can supply the value.
        var themeAwareDefault = getThemeAwareDefaultReference(candidate);
        if (string.IsNullOrWhiteSpace(themeAwareDefault) && boundDefaults.TryGetValue(candidate, out var boundDefault))
            themeAwareDefault = boundDefault;
        if (!string.IsNullOrWhiteSpace(themeAwareDefault)
            && !string.Equals(themeAwareDefault, candidate, StringComparison.OrdinalIgnoreCase)
            && !hasExplicitColorOverride(candidate))
        {
            var resolvedDefault = ResolveColorReferenceCore(
                themeAwareDefault,
                localReferences,
                boundDefaults,
                derivedTokenMap,
                colorDerivationService,
                getThemeAwareDefaultReference,
                hasExplicitColorOverride,
                resolveCache,
                resourceMissCache,
                onTopLevelResolve: null,
                depth + 1);
            if (depth == 0 && resolveCache != null)
                resolveCache[candidate] = resolvedDefault;
            return resolvedDefault;
        }

        // Local references already failed above, so with an empty fallback
        // ResolveEffectiveColorValue returns the first binding's live value or empty. A non-blank
        // result is resolved again in case it is itself a token.
        var bindings = ComponentLibraryColorBindingRegistry.GetBindings(candidate);
        if (bindings.Length > 0)
        {
            var effective = ResolveEffectiveColorValue(candidate, fallbackValue: string.Empty, bindings, localReferences, hasExplicitColorOverride);
            if (!string.IsNullOrWhiteSpace(effective))
            {
                var resolvedEffective = ResolveColorReferenceCore(effective, localReferences, boundDefaults, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, hasExplicitColorOverride, resolveCache, resourceMissCache, onTopLevelResolve: null, depth + 1);
                if (depth == 0 && resolveCache != null)
                    resolveCache[candidate] = resolvedEffective;
                return resolvedEffective;
            }
        }

        // Non-neutral derived tokens reach this point, and a neutral name absent from the map
        // fails here too. When nothing matches, the trimmed text comes back unchanged.
        if (TryResolveDerivedColorToken(candidate, localReferences, boundDefaults, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, hasExplicitColorOverride, resolveCache, resourceMissCache, depth + 1, out var resolved))
        {
            if (depth == 0 && resolveCache != null)
                resolveCache[candidate] = resolved;
            return resolved;
        }

        return candidate;
    }

    /// <summary>
    /// Unlike the full resolver, this checks derived tokens before theme defaults and stops at
    /// depth 8 without reporting.
    /// </summary>
    private static string ResolveDefaultColorReferenceCore(
        string value,
        IReadOnlyDictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> derivedTokenMap,
        ComponentLibraryColorDerivationService colorDerivationService,
        Func<string, string> getThemeAwareDefaultReference,
        int depth)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var candidate = value.Trim();
        if (TryNormalizeColor(candidate, out var normalized))
            return normalized;

        if (depth >= 8)
            return candidate;

        // The base is resolved through this same limited path; if it does not end in a literal
        // color, the group's fallback value is used instead. E.g. base "#FF112233" with alpha "80"
        // gives "#80112233".
        if (derivedTokenMap.TryGetValue(candidate, out var metadata))
        {
            var resolvedBase = ResolveDefaultColorReferenceCore(metadata.BaseToken, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, depth + 1);
            var normalizedBase = TryNormalizeColor(resolvedBase, out var normalizedResolvedBase)
                ? normalizedResolvedBase
                : metadata.FallbackValue;

            return colorDerivationService.ComposeColorWithAlpha(normalizedBase, metadata.AlphaHex);
        }

        // Follows a theme default that differs from the candidate; otherwise the trimmed text is
        // returned unresolved.
        var themeAwareDefault = getThemeAwareDefaultReference(candidate);
        if (!string.IsNullOrWhiteSpace(themeAwareDefault) && !string.Equals(themeAwareDefault, candidate, StringComparison.OrdinalIgnoreCase))
            return ResolveDefaultColorReferenceCore(themeAwareDefault, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, depth + 1);

        return candidate;
    }

    /// <summary>
    /// Returns false only when the name is absent from derivedTokenMap. Otherwise it takes the base
    /// token's value from ResolveEffectiveColorValue (local reference, fallback, bindings) and
    /// resolves it fully. It then replaces that value's alpha byte with the entry's, so the base's
    /// own alpha is dropped.
    /// </summary>
    private static bool TryResolveDerivedColorToken(
        string tokenName,
        IReadOnlyDictionary<string, string> localReferences,
        IReadOnlyDictionary<string, string> boundDefaults,
        IReadOnlyDictionary<string, (string BaseToken, string FallbackValue, string AlphaHex)> derivedTokenMap,
        ComponentLibraryColorDerivationService colorDerivationService,
        Func<string, string> getThemeAwareDefaultReference,
        Func<string, bool> hasExplicitColorOverride,
        System.Collections.Generic.IDictionary<string, string>? resolveCache,
        System.Collections.Generic.ISet<string>? resourceMissCache,
        int depth,
        out string resolved)
    {
        if (!derivedTokenMap.TryGetValue(tokenName, out var metadata))
        {
            resolved = string.Empty;
            return false;
        }

        var bindings = ComponentLibraryColorBindingRegistry.GetBindings(metadata.BaseToken);
        var effective = ResolveEffectiveColorValue(metadata.BaseToken, metadata.FallbackValue, bindings, localReferences, hasExplicitColorOverride);
        var resolvedBase = ResolveColorReferenceCore(effective, localReferences, boundDefaults, derivedTokenMap, colorDerivationService, getThemeAwareDefaultReference, hasExplicitColorOverride, resolveCache, resourceMissCache, onTopLevelResolve: null, depth + 1);
        resolved = colorDerivationService.ComposeColorWithAlpha(resolvedBase, metadata.AlphaHex);
        return true;
    }
}
