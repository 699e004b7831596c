/*
 * Caches the current account's workspace state, which is the last navigation page key and the last
 * market tab id, in a static model guarded by one lock. The state is loaded lazily from that
 * account's JSON file. Every property access takes the lock and calls EnsureLoaded, which reloads
 * whenever the current account differs from the loaded one, so a user switch reads the right file
 * even without ResetCache. Setters write the whole model back synchronously, and only when the
 * value changes.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 轻量工作台会话状态管理器 —— 当前账户的最后导航页即始终保留的显式 Home。
/// 持久化到 ~/.GalvaRia/accounts/{identityKey}/user-state/workspace-state.json。
/// </summary>
internal static class WorkspaceStateManager
{
    private static readonly System.Threading.Lock _lock = new();
    private static WorkspaceStateModel? _state;
    private static string? _loadedAccount;

    // ── 会话键 ─────────────────────────────────────────────────
    public static string? LastNavPageKey
    {
        get
        {
            using var _ = _lock.EnterScope();
            EnsureLoaded();
            // Blank or whitespace keys read back as null, while LastMarketTabId returns its stored
            // value unchanged.
            return string.IsNullOrWhiteSpace(_state!.LastNavPageKey) ? null : _state!.LastNavPageKey;
        }
        set
        {
            using var _ = _lock.EnterScope();
            EnsureLoaded();
            // The ordinal comparison skips the file write when the value is unchanged, including
            // null to null.
            if (string.Equals(_state!.LastNavPageKey, value, StringComparison.Ordinal)) return;
            _state!.LastNavPageKey = value;
            SaveFile();
        }
    }

    public static string? LastMarketTabId
    {
        get
        {
            using var _ = _lock.EnterScope();
            EnsureLoaded();
            return _state!.LastMarketTabId;
        }
        set
        {
            using var _ = _lock.EnterScope();
            EnsureLoaded();
            if (string.Equals(_state!.LastMarketTabId, value, StringComparison.Ordinal)) return;
            _state!.LastMarketTabId = value;
            SaveFile();
        }
    }

    /// <summary>清空内存缓存，下次访问时重新加载（例如用户切换后调用）</summary>
    public static void ResetCache()
    {
        using var _ = _lock.EnterScope();
        _state = null;
        _loadedAccount = null;
    }

    // ── 内部 ──────────────────────────────────────────────────
    private static void EnsureLoaded()
    {
        var account = GetAccount();
        if (_state is not null && string.Equals(_loadedAccount, account, StringComparison.Ordinal))
            return;

        // A cached model for another account is replaced, not saved, before the new account's file
        // is read.
        _state = LoadFile(account);
        _loadedAccount = account;
    }

    private static WorkspaceStateModel LoadFile(string account)
    {
        try
        {
            var path = AppPaths.GetWorkspaceStatePath(account);
            // A missing file, blank content, a null deserialization result or any thrown error all
            // fall back to an empty model, so the getters then return null.
            if (!File.Exists(path)) return new WorkspaceStateModel();
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return new WorkspaceStateModel();
            return JsonHelper.DeserializeObjectByString<WorkspaceStateModel>(json) ?? new WorkspaceStateModel();
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(WorkspaceStateManager)}.{nameof(LoadFile)}");
            return new WorkspaceStateModel();
        }
    }

    private static void SaveFile()
    {
        try
        {
            var path = AppPaths.GetWorkspaceStatePath(_loadedAccount ?? GetAccount());
            // A failed write is only reported; the in-memory model keeps the new value, so later
            // reads in this session still see it.
            File.WriteAllText(path, JsonHelper.SerializeObjectByModel(_state ?? new WorkspaceStateModel()));
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(WorkspaceStateManager)}.{nameof(SaveFile)}");
        }
    }

    private static string GetAccount() => CurrentUserStorageIdentity.Require(nameof(WorkspaceStateManager));
}

/// <summary>工作台会话状态模型</summary>
internal sealed class WorkspaceStateModel
{
    /// <summary>
    /// Under System.Text.Json these attributes set the camelCase keys stored in the file.
    /// </summary>
    [JsonPropertyName("lastNavPageKey")]
    public string? LastNavPageKey { get; set; }

    [JsonPropertyName("lastMarketTabId")]
    public string? LastMarketTabId { get; set; }
}
