/*
 * Keeps component-library color tokens in step with the theme. Initialize hooks the theme
 * manager's component-rebuild and theme-change events once, applies immediately, and applies again
 * at Loaded priority on the UI thread. Each apply resolves the bound reference tokens into colors,
 * taking the user's semantic references or else theme-aware defaults. When component resources
 * rebuild, only tokens with Component.* brushes are processed. The result either removes overrides
 * for passthrough bindings or pushes transient color overrides through AppearanceSettingsManager.
 * Applies run only on the UI thread, and a request arriving during one sets a pending flag so the
 * loop repeats instead of nesting.
 */
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.ComponentLibrary;

public static class ComponentLibraryTokenRuntimeInitializer
{
    private static readonly object SyncRoot = new();
    private static readonly ComponentLibraryColorDerivationService ColorDerivationService = new();
    /// <summary>
    /// These tables are built once when the type initializes, and every apply shares them.
    /// </summary>
    private static readonly IReadOnlyList<ComponentLibraryTokenDefinition> BoundReferenceTokens =
        ComponentLibraryBoundReferenceCatalog.Build();
    private static readonly IReadOnlyDictionary<string, string> BoundReferenceTokenDefaults =
        ComponentLibraryDefinitionCatalog.BuildDefaultTokenMap(BoundReferenceTokens);
    private static readonly IReadOnlyDictionary<string, (string BaseColorKey, string Transform, string Parameter)> DerivedTokenMap =
        ComponentLibraryColorTokenResolver.BuildDerivedTokenMap(ColorDerivationService);
    /// <summary>
    /// _initialized prevents the events from being subscribed twice. _applying and _applyPending,
    /// always read and written under SyncRoot, merge overlapping apply requests into repeats.
    /// </summary>
    private static bool _initialized;
    private static bool _applying;
    private static bool _applyPending;

    private enum ApplyScope
    {
        All,
        ComponentOnly
    }

    public static void Initialize()
    {
        lock (SyncRoot)
        {
            if (_initialized)
            {
                return;
            }

            // The flag is set under the lock before subscribing, so a second caller returns at
            // once even while the first is still hooking the events.
            _initialized = true;
        }

        ThemeManager.Current.ComponentResourcesRebuilding += ApplyComponentScope;
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        Apply();
        Dispatcher.UIThread.Post(Apply, DispatcherPriority.Loaded);
    }

    private static void OnThemeChanged(object? sender, EventArgs e)
    {
        Apply();
    }

    public static void Apply()
    {
        Apply(ApplyScope.All);
    }

    private static void ApplyComponentScope()
    {
        Apply(ApplyScope.ComponentOnly);
    }

    private static void Apply(ApplyScope scope)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // An off-thread call is re-posted with the same scope, and the caller returns before
            // any work is done.
            Dispatcher.UIThread.Post(() => Apply(scope));
            return;
        }

        // If an apply is already running, BeginApply marks it pending and returns false. The
        // running loop then repeats, using its own scope and not the scope of the request it
        // absorbed.
        while (BeginApply())
        {
            bool shouldRunAgain;
            try
            {
                ApplyCore(scope);
            }
            finally
            {
                // This runs in finally so an exception from ApplyCore still clears _applying. The
                // exception then leaves the loop.
                shouldRunAgain = EndApplyAndShouldRunAgain();
            }

            if (!shouldRunAgain)
            {
                break;
            }
        }
    }

    private static bool BeginApply()
    {
        lock (SyncRoot)
        {
            if (_applying)
            {
                _applyPending = true;
                return false;
            }

            _applying = true;
            _applyPending = false;
            return true;
        }
    }

    private static bool EndApplyAndShouldRunAgain()
    {
        lock (SyncRoot)
        {
            var shouldRunAgain = _applyPending;
            _applying = false;
            _applyPending = false;
            return shouldRunAgain;
        }
    }

    private static void ApplyCore(ApplyScope scope)
    {
        var appearanceSettingsManager = AppearanceSettingsManager.Instance;
        var semanticTokenRefs = ComponentLibraryColorTokenResolver.LoadSemanticTokenRefs(
            appearanceSettingsManager.GetSemanticTokenRefs());
        Dictionary<string, string> resolvedTokenRefs = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> resolvingTokenRefs = new(StringComparer.OrdinalIgnoreCase);
        List<(string Key, string BrushKey, string ColorValue)> overrides =
            new(BoundReferenceTokens.Count);
        List<ColorOverrideBinding> themeAwareBindings = new();

        foreach (var token in BoundReferenceTokens)
        {
            // A token is skipped when any of its bound color or brush keys already has a user
            // override, so those overrides are never replaced here.
            if (HasExplicitColorOverride(appearanceSettingsManager, token.TokenName))
            {
                continue;
            }

            if (scope == ApplyScope.ComponentOnly && !HasComponentBinding(token.TokenName))
            {
                continue;
            }

            // A non-blank semantic reference wins. Otherwise the theme-aware default built from
            // the token's default value is used.
            var reference = semanticTokenRefs.TryGetValue(token.TokenName, out var semanticReference)
                && !string.IsNullOrWhiteSpace(semanticReference)
                ? semanticReference
                : ComponentLibraryThemeReferenceDefaults.GetThemeAwareDefaultReference(
                    token.TokenName,
                    token.DefaultValue);
            string resolvedColor;
            try
            {
                // resolvedTokenRefs and resolvingTokenRefs are created once per apply and passed
                // to every token's resolution, so whatever they collect is reused across the
                // tokens of that apply.
                resolvedColor = ComponentLibraryColorTokenResolver.ResolveColorReference(
                    reference,
                    semanticTokenRefs,
                    BoundReferenceTokenDefaults,
                    DerivedTokenMap,
                    ColorDerivationService,
                    ResolveThemeAwareDefaultReference,
                    tokenName => HasExplicitColorOverride(appearanceSettingsManager, tokenName),
                    resolvedTokenRefs,
                    resolvingTokenRefs);
            }
            catch (Exception ex)
            {
                // A failure is reported and only this token is skipped; the remaining tokens still
                // resolve.
                ComponentLibraryColorDiagnostics.ReportResolutionFailure(
                    "ResolveException",
                    token.TokenName,
                    ex.Message);
                continue;
            }

            if (!ComponentLibraryColorTokenResolver.TryNormalizeColor(resolvedColor, out var colorValue))
            {
                ComponentLibraryColorDiagnostics.ReportResolutionFailure(
                    "UnresolvedToken",
                    token.TokenName,
                    $"reference={reference}, resolved={resolvedColor}");
                continue;
            }

            foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(token.TokenName))
            {
                if (scope == ApplyScope.ComponentOnly && !IsComponentBrushKey(binding.BrushKey))
                {
                    continue;
                }

                // Passthrough bindings get no fixed color. They are collected so their overrides
                // can be removed and the theme's own value shows.
                if (ComponentLibraryThemeReferenceDefaults.IsPassthroughReference(reference, binding))
                {
                    themeAwareBindings.Add(binding);
                    continue;
                }

                overrides.Add((binding.ColorKey, binding.BrushKey, colorValue));
            }
        }

        // The removals run before the batch of new overrides is applied.
        foreach (var binding in themeAwareBindings)
        {
            ThemeManager.Current.RemoveColorTokenOverride(binding.ColorKey, binding.BrushKey);
        }

        if (overrides.Count > 0)
        {
            appearanceSettingsManager.ApplyColorOverridesTransient(overrides);
        }
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive.
    /// </summary>
    private static bool IsComponentBrushKey(string brushKey)
    {
        return brushKey.StartsWith("Component.", StringComparison.Ordinal);
    }

    private static bool HasComponentBinding(string tokenName)
    {
        foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(tokenName))
        {
            if (IsComponentBrushKey(binding.BrushKey))
            {
                return true;
            }
        }

        return false;
    }

    private static string? ResolveThemeAwareDefaultReference(string tokenName)
    {
        return ComponentLibraryThemeReferenceDefaults.TryGetThemeAwareDefaultReference(
                tokenName,
                BoundReferenceTokenDefaults,
                out var reference)
            ? reference
            : null;
    }

    /// <summary>
    /// A token counts as overridden if any binding has an override on either its color key or its
    /// brush key.
    /// </summary>
    private static bool HasExplicitColorOverride(AppearanceSettingsManager appearanceSettingsManager, string tokenName)
    {
        foreach (var binding in ComponentLibraryColorBindingRegistry.GetBindings(tokenName))
        {
            if (appearanceSettingsManager.HasColorOverride(binding.ColorKey)
                || appearanceSettingsManager.HasColorOverride(binding.BrushKey))
            {
                return true;
            }
        }

        return false;
    }
}
