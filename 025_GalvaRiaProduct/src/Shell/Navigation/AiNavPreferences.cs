/*
 * Loads and saves, as one JSON file, the rail's expanded flag, the pinned ID lists for the More
 * and Market groups, and per-plugin pin flags. Load starts from catalog defaults and overwrites
 * them only after the whole file has been read without error. Any exception, including a type
 * mismatch thrown by GetValue, resets everything to defaults and sets _loadFailed, which stops
 * Persist from writing that file. Each mutator changes memory first, then persists as version 3,
 * then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell.Navigation;

// 壳的导航布局偏好。
//
// 读取契约：
//   解析失败或顶层不是 JSON 对象 → 整文件视为损坏：全程默认，且不再写回。
//   version 为 1 → 取默认。
//   version 缺失、不是整数或不是 2/3 → 视为损坏。
//   version 为 2 时 pinnedMore 与默认置顶取并集。
//   导航键为 null 视作未写入；任一类型错误 → 整文件落回默认，不静默拼接好坏键。
//   未知 ID 忽略，重复 ID 只保留第一次。
public sealed class AiNavPreferences
{
    private const int CurrentVersion = 3;

    private readonly string? _path;
    /// <summary>
    /// Once set, Persist returns early for the life of this instance, so a damaged file is never
    /// overwritten.
    /// </summary>
    private bool _loadFailed;
    private bool? _railExpanded;
    private readonly List<string> _pinnedMore = AiNavCatalog.DefaultPinnedMore.ToList();
    private readonly List<string> _pinnedMarket = AiNavCatalog.DefaultPinnedMarket.ToList();
    /// <summary>
    /// Read-only wrappers over the live lists: consumers see later toggles but cannot edit the
    /// lists.
    /// </summary>
    private readonly ReadOnlyCollection<string> _pinnedMoreView;
    private readonly ReadOnlyCollection<string> _pinnedMarketView;
    private readonly Dictionary<string, bool> _pluginPins = new(StringComparer.Ordinal);

    private AiNavPreferences(string? path)
    {
        _path = path;
        _pinnedMoreView = _pinnedMore.AsReadOnly();
        _pinnedMarketView = _pinnedMarket.AsReadOnly();
    }

    public bool? RailExpanded => _railExpanded;
    public IReadOnlyList<string> PinnedMore => _pinnedMoreView;
    public IReadOnlyList<string> PinnedMarket => _pinnedMarketView;

    public event Action? Changed;

    public static AiNavPreferences Load(string? path)
    {
        var preferences = new AiNavPreferences(path);
        if (path is null || !File.Exists(path)) return preferences;

        try
        {
            var state = JsonHelper.ParseObject(File.ReadAllText(path))
                ?? throw new InvalidDataException("导航偏好不是有效的 JSON 对象。");
            // A missing version becomes 0 and lands in the unsupported branch. A non-integer
            // throws from GetValue. Both cases end in the catch.
            int version = state["version"]?.GetValue<int>() ?? 0;
            if (version == 1) return preferences;
            if (version is not 2 and not 3)
                throw new InvalidDataException("导航偏好版本不受支持。");

            var expandedNode = state["railExpanded"];
            // An absent or null key leaves null, meaning no stored choice; a non-boolean value
            // throws.
            preferences._railExpanded = expandedNode?.GetValue<bool>();

            if (!TryReadIds(state, "pinnedMore", MoreItemIds, AiNavCatalog.DefaultPinnedMore,
                    out var markets) ||
                !TryReadIds(state, "pinnedMarket", MarketItemIds, AiNavCatalog.DefaultPinnedMarket,
                    out var markets2))
                throw new InvalidDataException("导航置顶列表格式无效。");

            preferences._pinnedMore.Clear();
            preferences._pinnedMore.AddRange(
                version == 2 ? AiNavCatalog.DefaultPinnedMore.Union(markets) : markets);
            preferences._pinnedMarket.Clear();
            preferences._pinnedMarket.AddRange(markets2);

            if (state["pluginPins"] is JsonObject pins)
                foreach (var entry in pins.Take(512))
                {
                    // Only the first 512 entries are read. Entries whose key is not a plugin page,
                    // or whose value is not a boolean, are skipped without failing the load.
                    if (AiShellPages.IsPluginPage(entry.Key) && entry.Value is JsonValue value &&
                        value.TryGetValue<bool>(out var pinned))
                        preferences._pluginPins[entry.Key] = pinned;
                }
        }
        catch
        {
            preferences._loadFailed = true;
            preferences.ResetToDefaults();
        }
        return preferences;
    }

    // --------------------------------------------------- 写入 -----

    public void SetRailExpanded(bool expanded)
    {
        // No-op when the value is unchanged, so repeated calls neither write the file nor raise
        // Changed.
        if (_railExpanded == expanded)
            return;
        _railExpanded = expanded;
        Persist();
        Changed?.Invoke();
    }

    public bool TogglePinnedMore(string id) => TogglePinned(_pinnedMore, MoreItemIds, id);
    public bool TogglePinnedMarket(string id) => TogglePinned(_pinnedMarket, MarketItemIds, id);

    // 插件导航项不属于内置集合，置顶状态单独记录，最多 512 项。
    public bool IsPluginPinned(string id, bool defaultPinned) =>
        _pluginPins.TryGetValue(id, out var pinned) ? pinned : defaultPinned;

    public bool TogglePinnedPlugin(string id, bool defaultPinned)
    {
        bool pinned = !IsPluginPinned(id, defaultPinned);
        // At the 512 cap a new ID is refused: the method returns the unchanged current state and
        // saves nothing. IDs already stored can still flip.
        if (_pluginPins.Count >= 512 && !_pluginPins.ContainsKey(id))
            return !pinned;
        _pluginPins[id] = pinned;
        Persist();
        Changed?.Invoke();
        return pinned;
    }

    private bool TogglePinned(List<string> pinned, IReadOnlyCollection<string> availableIds,
        string id)
    {
        // IDs outside the allowed set are ignored and return false. A newly pinned ID goes to the
        // end of the list; a return of true means the ID is now pinned.
        if (!availableIds.Contains(id, StringComparer.Ordinal)) return false;
        var wasPinned = pinned.Remove(id);
        if (!wasPinned)
            pinned.Add(id);
        Persist();
        Changed?.Invoke();
        return !wasPinned;
    }

    // -------------------------------------------------- I/O -----

    private static readonly string[] MoreItemIds = AiNavCatalog.MoreItems.Select(item => item.Id)
        .Append("more.backtest").ToArray();
    private static readonly string[] MarketItemIds =
        AiNavCatalog.MarketItems.Select(item => item.Id).ToArray();

    private void Persist()
    {
        if (_path is null || _loadFailed) return;
        // Always writes CurrentVersion, so a version 2 file becomes version 3 on its first change,
        // with the defaults union already applied in memory.
        var state = new JsonObject { ["version"] = CurrentVersion };
        state["railExpanded"] = _railExpanded.HasValue ? JsonValue.Create(_railExpanded.Value) : null;
        state["pinnedMore"] = ToJsonArray(_pinnedMore);
        state["pinnedMarket"] = ToJsonArray(_pinnedMarket);
        state["pluginPins"] = new JsonObject(_pluginPins.Select(entry =>
            KeyValuePair.Create<string, JsonNode?>(entry.Key, JsonValue.Create(entry.Value))));
        // If this call throws, the save below does not run, and the exception reaches the caller
        // before Changed is raised.
        JsonHelper.SerializeObjectByModelOrThrow(state);
        JsonHelper.SaveJsonFileAllType(state, _path);
    }

    private void ResetToDefaults()
    {
        // Plugin pins are cleared too, so a failed load discards everything read before the
        // failure.
        _pluginPins.Clear();
        _railExpanded = null;
        _pinnedMore.Clear();
        _pinnedMore.AddRange(AiNavCatalog.DefaultPinnedMore);
        _pinnedMarket.Clear();
        _pinnedMarket.AddRange(AiNavCatalog.DefaultPinnedMarket);
    }

    // 键缺失或为 null 时取默认；不是数组时失败。
    private static bool TryReadIds(JsonObject state, string propertyName,
        IReadOnlyCollection<string> allowedIds, IReadOnlyList<string> defaults,
        out List<string> ids)
    {
        ids = new List<string>();
        // A missing key or a JSON null means defaults; a value that is not an array fails the
        // whole load.
        if (!state.TryGetPropertyValue(propertyName, out var node) || node is null)
        {
            ids.AddRange(defaults); return true;
        }
        if (node is not JsonArray values) return false;
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in values)
        {
            // Null elements are skipped. A non-string element throws from GetValue and sends Load
            // into its catch. Unknown IDs and repeats are dropped, and the order of first
            // occurrence is kept.
            if (item is null) continue;
            var id = item.GetValue<string>();
            if (id is not null && allowedIds.Contains(id, StringComparer.Ordinal) &&
                unique.Add(id))
                ids.Add(id);
        }
        return true;
    }

    private static JsonArray ToJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
            array.Add(value);
        return array;
    }
}
