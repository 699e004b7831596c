using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Page-specific bridge facet. It supplies only allowed origins and handlers;
/// the framework owns navigation, dispatch, and disposal. Protocol
/// <c>GalvaRia.*</c> is protected and cannot be overridden.
/// </summary>
public abstract class GalvaRiaWebPageBridge : IDisposable
{
    /// <summary>Base name for per-document JavaScript objects, for example <c>Browser</c>.</summary>
    public abstract string Name { get; }

    /// <summary>Returns true only for a normalized absolute domain allowed by this page protocol.</summary>
    public abstract bool IsAllowed(Uri uri);

    /// <summary>Command -> handler. Handler parameters are already normalized and size-limited JSON object data.</summary>
    public abstract IReadOnlyDictionary<string, Func<JsonElement?, Task<object?>>> BuildHandlers();

    /// <summary>Additional page-specific compatibility patches. Theme patch remains framework-owned.</summary>
    public virtual IEnumerable<CalreVioWebPagePatch> PagePatches => Array.Empty<CalreVioWebPagePatch>();

    /// <summary>Navigation-local teardown hook; Dispose() is the final object lifetime hook.</summary>
    public virtual void OnNavigationStarted() { }

    /// <summary>Default no-op: plugins whose bridges hold no resources are unaffected.</summary>
    public virtual void Dispose() { }
}

/// <summary>
/// Framework-owned facet over a page bridge. The page bridge remains a restricted
/// callback provider; it cannot install lower-level bridge implementations.
/// </summary>
internal sealed class GalvaRiaWebPageBridgeAdapter : GalvaRiaWebBridgeObjectBase, CalreVioWebDocumentLifetime, IDisposable
{
    private readonly GalvaRiaWebPageBridge _page;
    private readonly bool _enableThemePalette;

    public GalvaRiaWebPageBridgeAdapter(GalvaRiaWebPageBridge page, bool enableThemePalette)
    {
        _page = page;
        _enableThemePalette = enableThemePalette;
    }

    public override string Name => _page.Name;
    /// <summary>
    /// This adapter supplies no root hosts and no legacy protocol; origin checks come only from the
    /// page bridge.
    /// </summary>
    protected override bool IsLegacyProtocolEnabled => false;
    protected override IReadOnlyCollection<string> AllowedRootHosts => Array.Empty<string>();
    internal override bool IsAllowed(Uri uri) => _page.IsAllowed(uri);

    /// <summary>
    /// The theme palette patch comes first in the sequence and uses the page's own origin check.
    /// </summary>
    protected override IEnumerable<CalreVioWebPagePatch> Patches => _enableThemePalette
        ? _page.PagePatches.Prepend(new GalvaRiaWebThemePalettePatch(_page.IsAllowed))
        : _page.PagePatches;

    internal override IReadOnlyDictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>> BuildHandlers()
    {
        // Framework commands are added first, and Dictionary.Add throws on a duplicate key, so a
        // page command named GalvaRia.getTheme fails instead of replacing it.
        var result = new Dictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(StringComparer.Ordinal)
        {
            ["GalvaRia.getTheme"] = (_, _) => Task.FromResult<object?>(GalvaRiaWebThemeProtocol.GetCurrent()),
        };

        if (_enableThemePalette)
        {
            // The palette is read on the UI thread, whatever thread the bridge call arrives on.
            result.Add("GalvaRia.getThemePalette", async (_, _) => await Dispatcher.UIThread.InvokeAsync(GalvaRiaWebThemePaletteProtocol.GetCurrent));
        }

        foreach (var handler in _page.BuildHandlers())
            result.Add(handler.Key, (request, _) => handler.Value(request.Parameters));

        return result;
    }

    public void OnNavigationStarted() => _page.OnNavigationStarted();

    public void Dispose() => _page.Dispose();
}
