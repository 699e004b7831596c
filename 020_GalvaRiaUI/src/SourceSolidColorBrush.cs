/*
 * Produces solid brushes, opacity variants of theme brushes, and temporary brushes parsed from
 * color strings. Opacity variants of a named brush are registered as resources under generated
 * OpacityBrush.N keys in a target ResourceDictionary. Two maps track them: (source key, opacity)
 * to generated key, and generated key to brush. On ThemeChanged, TokenChanged,
 * RefreshDerivedBrushes or Reset, their colors are recomputed from the current source brush and
 * updated in place. Variants made from a raw Color are shared from static caches with no resource
 * entry. Creation and refresh of named variants share one lock, while temporary keys are tracked
 * under a second lock so Reset can remove them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

public class SourceSolidColorBrush
{
    public static SourceSolidColorBrush Current { get; set; } = new SourceSolidColorBrush();

    /// <summary>
    /// Process-wide counter behind the generated keys; Interlocked keeps each id unique even across
    /// instances, e.g. the first variant gets OpacityBrush.1.
    /// </summary>
    private static long _instanceId;
    /// <summary>
    /// Dictionary that receives generated resources; at first, the one holding
    /// Brush.SurfacePrimary.
    /// </summary>
    private ResourceDictionary? _targetRd;
    public ResourceDictionary? BrushesResources => _targetRd;

    public SolidColorBrush? this[string brushkey]
    {
        get
        {
            if (string.IsNullOrEmpty(brushkey))
                return new SolidColorBrush(Colors.Gray);

            // Not cached: each call goes back to ResourceMap.
            return ResourceMap.FindResourceAs<SolidColorBrush>(brushkey);
        }
    }

    /// <summary>
    /// Static, so color-value brushes are shared across all instances and are never re-colored by
    /// theme refreshes.
    /// </summary>
    private static readonly ConcurrentDictionary<Color, SolidColorBrush> _brushCache = new();
    private static readonly ConcurrentDictionary<(Color, double), SolidColorBrush> _opacityColorBrushCache = new();
    /// <summary>
    /// Entries are never removed, so every named variant created so far is refreshed on each theme
    /// or token change.
    /// </summary>
    private readonly ConcurrentDictionary<(string, double), string> _opacityKeyCache = new();
    private readonly ConcurrentDictionary<string, SolidColorBrush> _opacityBrushCache = new();
    private readonly object _opacityCreationLock = new();
    
    // Temp brush management
    private readonly HashSet<string> _tempBrushKeys = new();
    private readonly object _tempLock = new();

    private SourceSolidColorBrush()
    {
        _targetRd = Themes.FindResourceDictionary("Brush.SurfacePrimary");
        ThemeManager.Current.ThemeChanged += OnThemeOrTokenChanged;
        ThemeManager.Current.TokenChanged += OnThemeOrTokenChanged;
    }

    private void OnThemeOrTokenChanged(object? sender, System.EventArgs e)
    {
        RefreshDerivedBrushes();
    }

    private ResourceDictionary? EnsureTargetResourceDictionary()
    {
        // Fallback order is the cached dictionary, then the one holding Brush.SurfacePrimary, then
        // the application resources; the result is null only when none exists.
        _targetRd ??= Themes.FindResourceDictionary("Brush.SurfacePrimary");

        if (_targetRd is null && Application.Current?.Resources is ResourceDictionary appResources)
        {
            _targetRd = appResources;
        }

        return _targetRd;
    }

    private static long NextInstanceId() => Interlocked.Increment(ref _instanceId);

    public SolidColorBrush CreateSolidColorBrushByColor(Color color)
    {
        // The same Color value returns the same instance for the life of the process.
        return _brushCache.GetOrAdd(color, static c => new SolidColorBrush(c));
    }

    /// <summary>
    /// Creates an opacity variant by Color VALUE (shared brush — no resource entry)
    /// </summary>
    public SolidColorBrush CreateOpacityBrushByColor(Color color, double opacity)
    {
        ValidateOpacity(opacity);
        // Keyed by exact color and opacity, so 0.5 and 0.50001 produce separate brushes.
        return _opacityColorBrushCache.GetOrAdd((color, opacity),
            static k => new SolidColorBrush(k.Item1, k.Item2));
    }

    /// <summary>
    /// Gets or creates a brush from a color string like "#00B4FF80"
    /// </summary>
    public string GetTempBrushKeyFromColorStr(string colorStr)
    {
        // E.g. "#00B4FF80" becomes the key TempBrushKey.#00B4FF80. A brush already resolving under
        // that key is reused, and an unparsable string still returns the key with nothing
        // registered.
        var tempKey = $"TempBrushKey.{colorStr}";
        if (ResourceMap.FindResourceAs<SolidColorBrush>(tempKey) is null)
        {
            if (Color.TryParse(colorStr, out var color))
            {
                var targetRd = EnsureTargetResourceDictionary();
                if (targetRd is not null)
                {
                    targetRd[tempKey] = new SolidColorBrush(color);
                    // Recorded so Reset can remove the entry from the dictionary it was written
                    // to.
                    lock (_tempLock) { _tempBrushKeys.Add(tempKey); }
                }
            }
        }
        return tempKey;
    }

    /// <summary>
    /// Gets or creates the OpacityBrush.* resource key of an opacity variant of a theme brush.
    /// Returns the original key when the brush cannot be found.
    /// </summary>
    public string MakeOpacityBrushKey(string brushkey, double opacity)
    {
        ValidateOpacity(opacity);
        var cacheKey = (brushkey, opacity);

        if (_opacityKeyCache.TryGetValue(cacheKey, out var existingKey))
            return existingKey;

        lock (_opacityCreationLock)
        {
            // Checked again under the lock so two racing callers do not create two resources for
            // one pair.
            if (_opacityKeyCache.TryGetValue(cacheKey, out existingKey))
                return existingKey;

            // Falls back to the unmodified key, so the caller still binds to the full-opacity
            // brush; nothing is cached, so a later call retries.
            if (ResourceMap.FindResourceAs<SolidColorBrush>(brushkey) is not { } sourceBrush)
                return brushkey;

            var targetRd = EnsureTargetResourceDictionary();
            if (targetRd is null)
                return brushkey;

            // 把 opacity 烧进 Color，生成全新独立 brush，避免共享实例导致循环依赖
            var newData = $"OpacityBrush.{NextInstanceId()}";
            // The source alpha is replaced, not multiplied: the opacity becomes the new alpha
            // byte.
            var localBrush = new SolidColorBrush(CreateOpacityColor(sourceBrush.Color, opacity));
            _opacityBrushCache[newData] = localBrush;
            targetRd[newData] = localBrush;
            // Written last, after the brush map, so a lock-free reader that finds this key also
            // finds its brush.
            _opacityKeyCache[cacheKey] = newData;
            return newData;
        }
    }

    /// <summary>
    /// Gets or creates an opacity brush from a source brush.
    /// </summary>
    public SolidColorBrush MakeOpacityBrush(string brushkey, double opacity)
    {
        ValidateOpacity(opacity);
        var cacheKey = (brushkey, opacity);

        // Fast path
        if (_opacityKeyCache.TryGetValue(cacheKey, out var bkey) &&
            _opacityBrushCache.TryGetValue(bkey, out var cachedBrush))
        {
            return cachedBrush;
        }

        lock (_opacityCreationLock)
        {
            // Double-check
            if (_opacityKeyCache.TryGetValue(cacheKey, out bkey) &&
                _opacityBrushCache.TryGetValue(bkey, out cachedBrush))
            {
                return cachedBrush;
            }

            if (ResourceMap.FindResourceAs<SolidColorBrush>(brushkey) is not { } sourceBrush)
                return new SolidColorBrush(Colors.Transparent);

            var newBrush = new SolidColorBrush(CreateOpacityColor(sourceBrush.Color, opacity));
            var targetRd = EnsureTargetResourceDictionary();
            // Without a target dictionary the brush is returned untracked and does not follow
            // theme changes.
            if (targetRd is null)
                return newBrush;

            bkey = $"OpacityBrush.{NextInstanceId()}";
            _opacityBrushCache[bkey] = newBrush;
            targetRd[bkey] = newBrush;
            _opacityKeyCache[cacheKey] = bkey;
            
            return newBrush;
        }
    }

    /// <summary>
    /// Refreshes all derived opacity brushes
    /// </summary>
    public void RefreshDerivedBrushes()
    {
        lock (_opacityCreationLock)
        {
            RefreshDerivedBrushesCore();
        }
    }
    
    /// <summary>
    /// Resets the brush manager. Enters lock internally.
    /// </summary>
    public void Reset()
    {
        // The old dictionary is captured first: derived brushes are rewritten into the newly
        // resolved one, while temp brushes are removed from the old one.
        ResourceDictionary? targetRd;
        lock (_opacityCreationLock)
        {
            targetRd = _targetRd;
            _targetRd = Themes.FindResourceDictionary("Brush.SurfacePrimary");
            RefreshDerivedBrushesCore();
        }

        lock (_tempLock)
        {
            if (targetRd is not null)
            {
                foreach (var t in _tempBrushKeys)
                    targetRd.Remove(t);
            }
            _tempBrushKeys.Clear();
        }
    }

    private void RefreshDerivedBrushesCore()
    {
        var targetRd = EnsureTargetResourceDictionary();
        foreach (var (cacheKey, resourceKey) in _opacityKeyCache)
        {
            RefreshOpacityBrushResource(cacheKey, resourceKey, targetRd);
        }
    }
    
    private SolidColorBrush? RefreshOpacityBrushResource(
        (string, double) cacheKey,
        string resourceKey,
        ResourceDictionary? targetRd)
    {
        var (originalKey, opacity) = cacheKey;
        // If the source key no longer resolves, the existing variant is left unchanged.
        if (ResourceMap.FindResourceAs<SolidColorBrush>(originalKey) is not { } originalBrush)
        {
            return _opacityBrushCache.TryGetValue(resourceKey, out var cached) ? cached : null;
        }

        var updatedBrush = CreateOpacityColor(originalBrush.Color, opacity);

        // Recreated if missing, so the resource entry below always has a brush.
        var opacityBrush = _opacityBrushCache.GetOrAdd(resourceKey,
            _ => new SolidColorBrush(updatedBrush));

        // Mutated in place, so anyone holding this brush or binding its key sees the new color.
        if (opacityBrush.Color != updatedBrush)
            opacityBrush.Color = updatedBrush;

        // Re-registering lets a dictionary swapped in by Reset receive every existing variant.
        if (targetRd is not null)
            targetRd[resourceKey] = opacityBrush;

        return opacityBrush;
    }

    private static void ValidateOpacity(double opacity)
    {
        // Both ends are allowed: 0 gives alpha 0 and 1 gives alpha 255.
        if (opacity < 0 || opacity > 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(opacity),
                "opacity must be a value between 0.0 and 1.0");
        }
    }

    /// <summary>
    /// Truncates rather than rounds: opacity 0.5 gives 127.5, stored as alpha 127; 0.3 gives about
    /// 76.5, stored as 76.
    /// </summary>
    private static Color CreateOpacityColor(Color sourceColor, double opacity) =>
        Color.FromArgb((byte)(opacity * 255), sourceColor.R, sourceColor.G, sourceColor.B);
}
