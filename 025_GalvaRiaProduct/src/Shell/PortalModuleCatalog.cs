/*
 * Keeps an account's portal modules (each an id and a name) and the active module id in one JSON
 * file, and stores each module's layout in its own file keyed by the id. Load resolves the account
 * and reads and validates the file. After a clean read it moves workspace tabs out of the old
 * dashboard layout and strips the "portal-workbench" fixed marker from module layouts, then clears
 * an active id that matches no module. Each mutating Try method changes the in-memory state, saves
 * it through TrySave and rolls the change back when saving fails, so memory matches the file. If
 * no account resolved or the file could not be read, TrySave refuses every write.
 */
using System.IO;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Logging;
using GalvaRia.Product.Paths;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

// 门户模块只保存账号级名称与标识；独立页签集合和既有 UUID 布局保持一一对应。
internal sealed class PortalModuleCatalog
{
    private readonly string _account;
    private readonly string _path;
    private readonly State _state;
    /// <summary>
    /// True when there is no account or the file was rejected; it makes every save fail, so a bad
    /// file is never overwritten with an empty list.
    /// </summary>
    private readonly bool _loadFailed;

    private PortalModuleCatalog(string account, State state, bool loadFailed)
    {
        _account = account;
        // An empty account gets an empty path, which is never written because Load pairs it with
        // loadFailed = true.
        _path = account.Length == 0 ? string.Empty : AiProductPaths.GetPortalModulesPath(account);
        _state = state;
        _loadFailed = loadFailed;
    }

    internal static PortalModuleCatalog Load()
    {
        if (!CurrentUserStorageIdentity.TryResolve(out string account))
        {
            return new PortalModuleCatalog(string.Empty, new State(), true);
        }
        string path = AiProductPaths.GetPortalModulesPath(account);
        State state = new();
        bool failed = false;
        if (File.Exists(path))
        {
            try
            {
                state = JsonHelper.DeserializeObjectByString<State>(File.ReadAllText(path)) ?? throw new InvalidDataException("模块目录格式无效");
                // A null list, a null entry, an empty id or duplicate ids reject the whole file.
                // For example, two entries with the same Guid give one distinct id against a count
                // of 2.
                if (state.Modules == null || state.Modules.Any(static module => module == null || module.Id == Guid.Empty) ||
                    state.Modules.Select(static module => module.Id).Distinct().Count() != state.Modules.Count)
                {
                    throw new InvalidDataException("模块目录条目无效");
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged. The catalog starts empty and, through
                // failed, becomes read-only.
                LogHelper.Quote.LogError("[PortalModuleCatalog] 读取模块目录失败：" + exception.GetType().Name);
                state = new();
                failed = true;
            }
        }
        var catalog = new PortalModuleCatalog(account, state, failed);
        if (!failed)
        {
            catalog.MigratePortalTabs();
            catalog.ConvertFixedModuleTabs();
        }
        // Clears an active id whose module was removed or never migrated; this change is not saved
        // here.
        if (catalog._state.ActiveModuleId is Guid active && catalog.Find(active) == null)
        {
            catalog._state.ActiveModuleId = null;
        }
        return catalog;
    }

    internal IReadOnlyList<Module> Modules => _state.Modules;
    internal string Account => _account;
    internal Guid? ActiveModuleId => _state.ActiveModuleId;

    internal Module Find(Guid id) => _state.Modules.FirstOrDefault(module => module.Id == id);

    internal string LayoutPath(Guid id)
    {
        return AiProductPaths.GetDiyLayoutPath(_account, StorageKey(id));
    }

    /// <summary>Shown when the module workbench cannot take a request yet.</summary>
    internal const string ReadyMessage = "工作台尚未就绪，请稍后重试";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the same key names the layout file in
    /// LayoutPath.
    /// </summary>
    internal static string StorageKey(Guid id) => "portal-module-" + id.ToString("N");

    internal bool TryAdd(out Guid id, out string message)
    {
        id = Guid.NewGuid();
        string name = UniqueName("待命名模块");
        Guid? previous = _state.ActiveModuleId;
        // The new module is appended and made active. RemoveAt on the last index undoes it because
        // nothing else is added in between.
        _state.Modules.Add(new Module { Id = id, Name = name });
        _state.ActiveModuleId = id;
        if (TrySave(out message))
        {
            return true;
        }
        _state.Modules.RemoveAt(_state.Modules.Count - 1);
        _state.ActiveModuleId = previous;
        id = Guid.Empty;
        return false;
    }

    internal bool TryRename(Guid id, string title, out string message)
    {
        var module = Find(id);
        if (module == null)
        {
            message = "模块不存在";
            return false;
        }
        // Names are trimmed, must hold 1 to 10 characters and must differ, ignoring case, from
        // every other module. The module's own id is excluded, so changing only the case of its
        // name is allowed.
        string name = (title ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            message = "模块名称不能为空";
            return false;
        }
        if (name.Length > 10)
        {
            message = "模块名称不能超过 10 个字符";
            return false;
        }
        if (_state.Modules.Any(other => other.Id != id && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            message = $"模块名称 {name} 已存在";
            return false;
        }
        string previous = module.Name;
        module.Name = name;
        if (TrySave(out message))
        {
            return true;
        }
        module.Name = previous;
        return false;
    }

    internal bool TryActivate(Guid? id, out string message)
    {
        // A null id is allowed and means no active module. An unchanged id returns success without
        // writing the file.
        if (id.HasValue && Find(id.Value) == null)
        {
            message = "模块不存在";
            return false;
        }
        var previous = _state.ActiveModuleId;
        if (previous == id)
        {
            message = string.Empty;
            return true;
        }
        _state.ActiveModuleId = id;
        if (TrySave(out message))
        {
            return true;
        }
        _state.ActiveModuleId = previous;
        return false;
    }

    internal bool TryRemove(Guid id, out string message)
    {
        int index = _state.Modules.FindIndex(module => module.Id == id);
        if (index < 0)
        {
            message = "模块不存在";
            return false;
        }
        var removed = _state.Modules[index];
        var previous = _state.ActiveModuleId;
        // The removed entry is reinserted at its old index on failure, which keeps the order. The
        // layout file is left alone; DeleteLayout removes it separately and only logs failures.
        _state.Modules.RemoveAt(index);
        if (_state.ActiveModuleId == id)
        {
            _state.ActiveModuleId = null;
        }
        if (!TrySave(out message))
        {
            _state.Modules.Insert(index, removed);
            _state.ActiveModuleId = previous;
            return false;
        }
        return true;
    }

    internal void DeleteLayout(Guid id)
    {
        try
        {
            File.Delete(LayoutPath(id));
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn("[PortalModuleCatalog] 清理模块布局失败：" + exception.GetType().Name);
        }
    }

    private string UniqueName(string basis)
    {
        // If the basis is taken, suffixes 2, 3 and so on are tried, cutting the basis so the total
        // stays within the 10-character limit TryRename enforces. With suffix "10", at most 8
        // basis characters remain. The loop ends at the first free candidate.
        if (_state.Modules.All(module => !string.Equals(module.Name, basis, StringComparison.OrdinalIgnoreCase)))
        {
            return basis;
        }
        for (int index = 2; ; index++)
        {
            string suffix = index.ToString();
            string candidate = basis[..Math.Min(basis.Length, 10 - suffix.Length)] + suffix;
            if (_state.Modules.All(module => !string.Equals(module.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }
    }

    private bool TrySave(out string message)
    {
        if (_loadFailed)
        {
            // The message tells a missing account apart from an unreadable file, which is the only
            // reason _loadFailed can be true.
            message = _account.Length == 0 ? "请先登录后再修改模块" : "模块目录读取失败，请检查本地数据";
            return false;
        }
        try
        {
            // An exception from either the serialization or the file write is logged by type name
            // and reported as a save failure.
            JsonHelper.SerializeObjectByModelOrThrow(_state);
            JsonHelper.SaveJsonFileAllType(_state, _path);
            message = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError("[PortalModuleCatalog] 保存模块目录失败：" + exception.GetType().Name);
            message = "模块保存失败";
            return false;
        }
    }

    private void MigratePortalTabs()
    {
        // The flag is saved so the migration runs once. It is set only after every qualifying tab
        // moved. If that save fails, the flag is cleared again so the next Load retries.
        if (_state.LegacyPortalTabsMigrated)
        {
            return;
        }
        if (!TryMigratePortalTabs())
        {
            return;
        }
        _state.LegacyPortalTabsMigrated = true;
        if (!TrySave(out _))
        {
            _state.LegacyPortalTabsMigrated = false;
        }
    }

    private bool TryMigratePortalTabs()
    {
        string sourcePath = AiProductPaths.GetDiyLayoutPath(_account, "anybuddy-portal-dashboard");
        // A missing dashboard file means there is nothing to migrate and counts as success.
        if (!File.Exists(sourcePath))
        {
            return true;
        }
        try
        {
            var root = JsonHelper.ParseObject(File.ReadAllText(sourcePath));
            if (root?["Tabs"] is not JsonArray tabs)
            {
                return false;
            }
            Guid? previousActive = null;
            // The active tab is read before any tab is removed, so the migrated module that
            // matches it can become the active module.
            int activeIndex = root["ActiveTabIndex"]?.GetValue<int>() ?? 0;
            if (activeIndex >= 0 && activeIndex < tabs.Count &&
                Guid.TryParse(tabs[activeIndex]?["WorkspacePageId"]?.GetValue<string>(), out Guid active))
            {
                previousActive = active;
            }
            // Walking backwards keeps RemoveAt from shifting tabs not yet visited. A tab qualifies
            // when it is an object without FixedTabKey, its Kind is Workspace (ignoring case) and
            // it has a parsable non-empty WorkspacePageId.
            for (int index = tabs.Count - 1; index >= 0; index--)
            {
                if (tabs[index] is not JsonObject tab || tab["FixedTabKey"] != null ||
                    !string.Equals((string)tab["Kind"], "Workspace", StringComparison.OrdinalIgnoreCase) ||
                    !Guid.TryParse(tab["WorkspacePageId"]?.GetValue<string>(), out Guid id) || id == Guid.Empty)
                {
                    continue;
                }
                var module = Find(id);
                string layoutPath = LayoutPath(id);
                // An existing layout file is kept. A new one holds just this tab, without the
                // fixed marker, as its only tab.
                if (!File.Exists(layoutPath))
                {
                    var clone = (JsonObject)tab.DeepClone();
                    clone.Remove("FixedTabKey");
                    JsonObject layout = new()
                    {
                        ["ActiveTabIndex"] = 0,
                        ["Tabs"] = new JsonArray(clone)
                    };
                    JsonHelper.SerializeObjectByModelOrThrow(layout);
                    JsonHelper.SaveJsonFileAllType(layout, layoutPath);
                }
                if (module == null)
                {
                    module = new Module { Id = id, Name = (string)tab["Name"] ?? "待命名模块" };
                    // Inserting at the front while walking backwards keeps the modules in the
                    // dashboard's tab order. The list is saved per module, and a failed save drops
                    // the module and stops the migration.
                    _state.Modules.Insert(0, module);
                    if (previousActive == id)
                    {
                        _state.ActiveModuleId = id;
                    }
                    if (!TrySave(out _))
                    {
                        _state.Modules.Remove(module);
                        return false;
                    }
                }
                // The tab leaves the source only after its layout file exists, so a tab is never
                // lost. The source is rewritten after each tab, so an interruption leaves the
                // remaining tabs for a retry, and that retry reuses the modules and layouts
                // already made.
                if (!File.Exists(layoutPath))
                {
                    return false;
                }
                tabs.RemoveAt(index);
                root["ActiveTabIndex"] = 0;
                JsonHelper.SerializeObjectByModelOrThrow(root);
                JsonHelper.SaveJsonFileAllType(root, sourcePath);
            }
            return true;
        }
        catch (Exception exception)
        {
            // Any exception keeps the rest of the source layout and returns false, leaving the
            // migrated flag unset so the next Load tries again.
            LogHelper.Quote.LogError("[PortalModuleCatalog] 模块迁移失败，源布局保留待重试：" + exception.GetType().Name);
            return false;
        }
    }

    private void ConvertFixedModuleTabs()
    {
        // 门户工作台历史条目是独立集合，模块布局迁入时不允许继续携带固定页标记。
        foreach (var module in _state.Modules)
        {
            // Only the exact ordinal marker "portal-workbench" is removed. A file is rewritten
            // only when something changed, and a failure on one file is logged without stopping
            // the others.
            string path = LayoutPath(module.Id);
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                var root = JsonHelper.ParseObject(File.ReadAllText(path));
                if (root?["Tabs"] is not JsonArray tabs)
                {
                    continue;
                }
                bool changed = false;
                foreach (var node in tabs)
                {
                    if (node is JsonObject tab && string.Equals((string)tab["FixedTabKey"], "portal-workbench", StringComparison.Ordinal))
                    {
                        tab.Remove("FixedTabKey");
                        changed = true;
                    }
                }
                if (changed)
                {
                    JsonHelper.SaveJsonFileAllType(root, path);
                }
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogWarn("[PortalModuleCatalog] 转换模块页签失败：" + exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Serialized inside State; the id also keys the module's layout file through StorageKey.
    /// </summary>
    internal sealed class Module
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// The shape of the saved JSON file. LegacyPortalTabsMigrated records that the dashboard tabs
    /// were moved so the migration is not repeated.
    /// </summary>
    private sealed class State
    {
        public List<Module> Modules { get; set; } = [];
        public Guid? ActiveModuleId { get; set; }
        public bool LegacyPortalTabsMigrated { get; set; }
    }
}
