/*
 * Reads the workspace's custom pages from the host's layout snapshot JSON, and activates, creates,
 * renames and closes them through the workspace custom page port. Listing and activation both go
 * through ReadPages, which ReadPagesAsync runs on the thread pool with cancellation and staleness
 * checks. AddressablePages then gives duplicate names an id suffix. Host and port are resolved
 * through the delegates on each call, and a null port makes the port-based operations report
 * host_page_unavailable.
 */
using System.Text.Json;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// DSH 自定义页桌面源实现：从工作区布局 JSON 中读取自定义页，并通过工作区端口激活、创建、重命名和关闭。
/// </summary>
internal sealed class DshCustomPageSource : IDshCustomPageSource, IDshCustomPageNavigator
{
    /// <summary>
    /// The host must list this page key, compared ordinally, among its available page keys for
    /// IsAvailable to be true.
    /// </summary>
    private const string CustomPageKey = "自定义";
    /// <summary>
    /// Upper bound on a disambiguated name's length: with a 38-character suffix (a 36-character
    /// GUID plus two brackets), the name part keeps at most 26 characters.
    /// </summary>
    private const int MaxLookupNameLength = 64;
    private readonly Func<IAIWorkspaceHost?> _resolveHost;
    private readonly Func<IWorkspaceCustomPagePort?> _resolvePort;

    public DshCustomPageSource(Func<IAIWorkspaceHost?> resolveHost, Func<IWorkspaceCustomPagePort?> resolvePort)
    {
        _resolveHost = resolveHost;
        _resolvePort = resolvePort;
    }

    public bool IsAvailable
    {
        get
        {
            // Any exception from the resolvers or the host is reported as unavailable instead of
            // being propagated.
            try
            {
                return _resolvePort() is not null
                    && _resolveHost() is { } host
                    && host.GetAvailablePageKeys().Any(key => string.Equals(key, CustomPageKey, StringComparison.Ordinal));
            }
            catch
            {
                return false;
            }
        }
    }

    public async Task<IReadOnlyList<DshCustomPage>?> ListAsync(
        Func<bool> isCurrent,
        CancellationToken token)
    {
        var pages = await ReadPagesAsync(isCurrent, token).ConfigureAwait(false);
        // A null from ReadPagesAsync means there is no host, no tabs array or a stale request, and
        // it is passed on as null, not as an empty list.
        return pages is null ? null : AddressablePages(pages);
    }

    private Task<IReadOnlyList<DshCustomPage>?> ReadPagesAsync(
        Func<bool> isCurrent,
        CancellationToken token)
    {
        // The token is checked before and after the read, and isCurrent is checked again after it.
        // A request that went stale during the JSON parse therefore returns null instead of
        // outdated pages, and cancellation surfaces as a cancelled task.
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            if (!isCurrent())
            {
                return null;
            }

            var pages = ReadPages();
            token.ThrowIfCancellationRequested();
            return isCurrent() ? pages : null;
        }, token);
    }

    public IReadOnlyList<string> PageNames()
    {
        try
        {
            // Unlike ListAsync, failures here, such as malformed layout JSON, are swallowed and
            // yield an empty array; the names returned are the disambiguated ones.
            var pages = ReadPages();
            return pages is null
                ? Array.Empty<string>()
                : AddressablePages(pages).Select(p => p.Name).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public async Task<DshCustomPageOutcome> ActivateAsync(
        string key,
        Func<bool> isCurrent,
        CancellationToken token)
    {
        if (!isCurrent() || _resolvePort() is not { } port)
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }

        var pages = await ReadPagesAsync(isCurrent, token).ConfigureAwait(false);
        if (pages is null)
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }

        // Lookup runs in up to three passes, each only when the previous one found nothing: the id
        // ignoring case, then the raw name exactly, then the disambiguated name such as Trend（id）.
        // A page whose raw name is shared can still be reached this way.
        var matches = pages
            .Where(p => string.Equals(p.Id, key, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            matches = pages
                .Where(p => string.Equals(p.Name, key, StringComparison.Ordinal))
                .ToArray();
        }
        if (matches.Length == 0)
        {
            matches = AddressablePages(pages)
                .Where(p => string.Equals(p.Name, key, StringComparison.Ordinal))
                .ToArray();
        }

        if (matches.Length == 0)
        {
            return new DshCustomPageOutcome("host_page_not_found", null);
        }
        // A raw name shared by several pages ends here, because the suffixed-name pass only runs
        // when the raw-name pass found nothing.
        if (matches.Length > 1)
        {
            return new DshCustomPageOutcome("host_page_ambiguous", null);
        }
        // isCurrent is checked again after the async read, so a superseded request does not switch
        // the page.
        if (!isCurrent())
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }

        var result = await port.ActivateCustomPageAsync(Guid.Parse(matches[0].Id), token)
            .ConfigureAwait(false);
        return result.Success
            ? new DshCustomPageOutcome(null, matches[0].Id)
            : new DshCustomPageOutcome("host_page_activate_failed", null);
    }

    private static IReadOnlyList<DshCustomPage> AddressablePages(IReadOnlyList<DshCustomPage> pages)
    {
        // Names are grouped ordinally, so names that differ only in case are not duplicates; when
        // no name repeats, the input list is returned as it is.
        var duplicates = pages.GroupBy(p => p.Name, StringComparer.Ordinal)
            .Where(group => group.Skip(1).Any())
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        if (duplicates.Count == 0)
        {
            return pages;
        }

        return pages.Select(page =>
        {
            if (!duplicates.Contains(page.Name))
            {
                return page;
            }
            var suffix = "（" + page.Id + "）";
            // Example: two pages named Trend each become Trend followed by their bracketed id. A
            // 40-character duplicate name is cut to 26 characters before the 38-character suffix
            // is added, giving 64.
            var itemNameLength = Math.Min(page.Name.Length, MaxLookupNameLength - suffix.Length);
            var itemName = page.Name[..itemNameLength];
            return page with { Name = itemName + suffix };
        }).ToArray();
    }

    private IReadOnlyList<DshCustomPage>? ReadPages()
    {
        var host = _resolveHost();
        if (host is null)
        {
            return null;
        }

        // A parse failure throws to the caller, while a document without a tabs array makes the
        // whole read return null.
        using var document = JsonDocument.Parse(host.GetLayoutSnapshot("custom-pages"));
        if (!document.RootElement.TryGetProperty("tabs", out var tabs)
            || tabs.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var pages = new List<DshCustomPage>();
        foreach (var tab in tabs.EnumerateArray())
        {
            // Tabs are skipped when they are not objects, are flagged as template selectors, lack
            // a workspacePageId or a name, hold an id that is not a non-empty GUID, or have an
            // empty name.
            if (tab.ValueKind != JsonValueKind.Object
                || (tab.TryGetProperty("isTemplateSelector", out var selector)
                    && selector.ValueKind == JsonValueKind.True)
                || !tab.TryGetProperty("workspacePageId", out var idValue))
            {
                continue;
            }

            var rawId = idValue.GetString();
            if (rawId is null || !Guid.TryParse(rawId, out var guid)
                || guid == Guid.Empty
                || !tab.TryGetProperty("name", out var nameValue))
            {
                continue;
            }
            var name = nameValue.GetString();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            var keys = new List<string>();
            if (tab.TryGetProperty("root", out var root))
            {
                Collect(root, keys);
            }
            var displayKeys = new List<string>();
            // Widget keys are mapped to display names in the order Collect found them, and
            // duplicates are kept.
            displayKeys.AddRange(keys.Select(GalvaRia.Business.AI.WidgetCapabilityCatalog.GetDisplayName));
            // Ids are normalised to the lowercase hyphenated "D" form, so later string comparisons
            // and Guid.Parse calls all see one format.
            pages.Add(new DshCustomPage(guid.ToString("D"), name, displayKeys));
        }
        return pages;
    }

    /// <summary>
    /// Walks the element depth-first in document order. A widgetKey property holding a non-empty
    /// string is recorded; every other property value and every array item is searched recursively,
    /// and scalars end the walk.
    /// </summary>
    private static void Collect(JsonElement node, List<string> keys)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in node.EnumerateObject())
            {
                if (property.NameEquals("widgetKey")
                    && property.Value.ValueKind == JsonValueKind.String)
                {
                    var value = property.Value.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        keys.Add(value);
                        continue;
                    }
                }
                Collect(property.Value, keys);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray()) Collect(item, keys);
        }
    }

    public async Task<DshCustomPageOutcome> CreateAsync(
        string name, Func<bool> isCurrent, CancellationToken token)
    {
        if (!isCurrent() || _resolvePort() is not { } port)
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }
        var result = await port.CreateCustomPageAsync(name, token).ConfigureAwait(false);
        // A successful result with no page id is still reported as a create failure.
        return result.Success && result.PageId is { } pageId
            ? new DshCustomPageOutcome(null, pageId.ToString("D"))
            : new DshCustomPageOutcome("host_page_create_failed", null);
    }

    public async Task<DshCustomPageOutcome> RenameAsync(
        string id, string name, Func<bool> isCurrent,
        CancellationToken token)
    {
        if (!isCurrent() || _resolvePort() is not { } port)
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }
        var result = await port.RenameCustomPageAsync(Guid.Parse(id), name, token)
            .ConfigureAwait(false);
        return result.Success
            ? new DshCustomPageOutcome(null, id)
            : new DshCustomPageOutcome("host_page_rename_failed", null);
    }

    public async Task<DshCustomPageOutcome> DeleteAsync(
        string id, Func<bool> isCurrent,
        CancellationToken token)
    {
        if (!isCurrent() || _resolvePort() is not { } port)
        {
            return new DshCustomPageOutcome("host_page_unavailable", null);
        }
        // Deletion closes the page through the port, and the outcome echoes the caller's id
        // unchanged.
        var result = await port.CloseCustomPageAsync(Guid.Parse(id), token).ConfigureAwait(false);
        return result.Success
            ? new DshCustomPageOutcome(null, id)
            : new DshCustomPageOutcome("host_page_delete_failed", null);
    }
}
