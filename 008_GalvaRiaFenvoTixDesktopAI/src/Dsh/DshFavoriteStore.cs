/*
 * Keeps per-account favorites, each a target id with a title and a directory, in one JSON file
 * whose path comes from the resolved account. Every public operation takes the single lock, loads
 * the file afresh through TryLoad, changes the in-memory copy and writes it back whole, so nothing
 * but the file carries state between calls. The default directory is never stored; it is placed in
 * front of the stored directories when they are listed and is accepted wherever a directory id is
 * checked. Successful changes raise Changed after the lock is released, and navigation code
 * addresses entries by a hashed entry id rather than the raw target id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Util;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshFavoriteStore : IDshFavoriteSource
{
    internal const string DefaultDirectoryId = "default", DefaultDirectoryName = "我的收藏";
    /// <summary>
    /// Lengths count characters after trimming, so a directory name may have one to four
    /// characters; titles longer than MaxTitle are cut rather than rejected.
    /// </summary>
    internal const int MaxDirectories = 20, MaxEntries = 100, MaxDirectoryName = 4, MaxTitle = 80, MaxTargetId = 1024; private const string EntryPrefix = "fav-";
    internal static DshFavoriteStore Shared { get; } = new(); private readonly Func<string?> _account; private readonly Func<string, string> _pathFor; private readonly Lock _gate;
    /// <summary>
    /// Both delegates can be replaced; by default the account comes from CurrentUserStorageIdentity
    /// and the file path is derived from that account.
    /// </summary>
    public DshFavoriteStore(Func<string?>? resolveAccount = null, Func<string, string>? pathFor = null)
    { _account = resolveAccount ?? (() => CurrentUserStorageIdentity.TryResolve(out var account) ? account : null); _pathFor = pathFor ?? AppPaths.GetDshFavoritesPath; _gate = new(); }
    public event Action<string, string>? OpenRequested; public event Action? Changed; public bool IsAvailable => _account() is not null; internal string? CurrentAccount => _account();
    private bool TryLoad(out string path, out DshFavoriteFile data, out string? error)
    {
        // No account gives host_favorite_unavailable; a missing file is not an error and yields
        // empty data, so the first successful save creates the file.
        data = new(); error = null; path = string.Empty; var account = _account(); if (account is null) { error = "host_favorite_unavailable"; return false; }
        path = _pathFor(account); if (!File.Exists(path)) return true; var loaded = JsonHelper.ReadJsonFileData<DshFavoriteFile>(path, out var ok);
        if (!ok || loaded is null) { error = "host_favorite_store_unreadable"; return false; } data = loaded; return true;
    }
    /// <summary>
    /// Only IO and access failures become false; any other exception from serialization propagates
    /// to the caller.
    /// </summary>
    private static bool Save(string path, DshFavoriteFile data)
    { try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); JsonHelper.SaveJsonFile(data, path); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } }
    public DshFavoriteResult ListDirectories(string artifactId)
    {
        lock (_gate)
        {
            if (!TryLoad(out _, out var data, out var error)) return new(error!);
            // The first entry for the artifact, if any, decides which directory is marked as
            // selected.
            var selected = data.Entries.FirstOrDefault(entry => entry.TargetId == artifactId)?.DirectoryId;
            var directories = new List<DshFavoriteDirectoryView> { new(DefaultDirectoryId, DefaultDirectoryName, selected == DefaultDirectoryId, true) };
            directories.AddRange(data.Directories.Select(item => new DshFavoriteDirectoryView(item.Id, item.Name, selected == item.Id, true))); return new(null, directories);
        }
    }
    public DshFavoriteResult IsFavorite(string artifactId)
    { lock (_gate) return TryLoad(out _, out var data, out var error) ? new(null, null, data.Entries.Any(entry => entry.TargetId == artifactId)) : new(error!); }
    public DshFavoriteResult CreateDirectory(string id, string name)
    {
        // Validation runs before the lock because it needs no file data; an id equal to the
        // default id is refused because that directory is implicit.
        var trimmed = name.Trim(); if (!IsSafeId(id) || id == DefaultDirectoryId || trimmed.Length is < 1 or > MaxDirectoryName || trimmed.Any(char.IsControl)) return new("host_favorite_invalid_request");
        lock (_gate)
        {
            if (!TryLoad(out var path, out var data, out var error)) return new(error!);
            // The count limit is checked before duplicates, so a full store reports limit_exceeded
            // even for a duplicate name.
            if (data.Directories.Count >= MaxDirectories) return new("host_favorite_limit_exceeded");
            if (data.Directories.Any(item => item.Id == id || item.Name == trimmed) || trimmed == DefaultDirectoryName) return new("host_favorite_duplicate");
            data.Directories.Add(new() { Id = id, Name = trimmed }); if (!Save(path, data)) return new("host_favorite_store_failed");
        }
        Changed?.Invoke(); return new(null);
    }
    public DshFavoriteResult Save(string targetId, string title, string directoryId)
    {
        // Control characters are checked on the whole trimmed title before it is truncated to
        // MaxTitle.
        var normalizedTitle = title.Trim(); if (!IsTarget(targetId) || normalizedTitle.Length < 1 || normalizedTitle.Any(char.IsControl)) return new("host_favorite_invalid_request"); if (normalizedTitle.Length > MaxTitle) normalizedTitle = normalizedTitle[..MaxTitle];
        lock (_gate)
        {
            if (!TryLoad(out var path, out var data, out var error)) return new(error!);
            if (directoryId != DefaultDirectoryId && data.Directories.All(item => item.Id != directoryId)) return new("host_favorite_directory_not_found");
            // An existing entry for the same target is updated in place, moving it to the new
            // directory, and does not count against MaxEntries.
            var entry = data.Entries.FirstOrDefault(entry => entry.TargetId == targetId);
            if (entry is null) { if (data.Entries.Count >= MaxEntries) return new("host_favorite_limit_exceeded"); data.Entries.Add(new() { TargetId = targetId, Title = normalizedTitle, DirectoryId = directoryId }); }
            else { entry.Title = normalizedTitle; entry.DirectoryId = directoryId; }
            if (!Save(path, data)) return new("host_favorite_store_failed");
        }
        Changed?.Invoke(); return new(null, null, true);
    }
    public DshFavoriteResult Remove(string targetId) => RemoveMatching(entry => entry.TargetId == targetId, null);
    internal DshFavoriteResult RemoveNavigationEntry(string entryId, string account)
        => RemoveMatching(entry => EntryId(entry.TargetId) == entryId, account);
    private DshFavoriteResult RemoveMatching(Predicate<DshFavoriteEntryRecord> matches, string? expectedAccount)
    {
        lock (_gate)
        {
            // The account is compared before loading and again after removal, so a file loaded for
            // one account is not saved once the current account differs from the expected one.
            if (expectedAccount is not null && _account() != expectedAccount) return new("host_favorite_unavailable");
            if (!TryLoad(out var path, out var data, out var error)) return new(error!);
            // Nothing matched: success without a save, without Changed and without the true flag.
            if (data.Entries.RemoveAll(matches) == 0) return new(null);
            if (expectedAccount is not null && _account() != expectedAccount) return new("host_favorite_unavailable");
            if (!Save(path, data)) return new("host_favorite_store_failed");
        }
        Changed?.Invoke(); return new(null, null, true);
    }
    internal IReadOnlyList<(string EntryId, string Title)> NavigationEntries()
    {
        lock (_gate)
        {
            // An unavailable or unreadable store yields an empty list instead of an error.
            if (!TryLoad(out _, out var data, out _)) return Array.Empty<(string, string)>();
            var entries = new List<(string, string)>();
            entries.AddRange(data.Entries.Select(entry =>
            {
                // Entries in the implicit default directory find no stored directory and show the
                // bare title; others appear as "name · title".
                var directory = data.Directories.FirstOrDefault(item => item.Id == entry.DirectoryId)?.Name;
                return (EntryId(entry.TargetId), directory is null ? entry.Title : $"{directory} · {entry.Title}");
            }));
            return entries.AsReadOnly();
        }
    }
    internal static bool IsFavoriteEntryId(string id) => id.StartsWith(EntryPrefix, StringComparison.Ordinal);
    internal bool TryRequestOpen(string entryId)
    {
        DshFavoriteEntryRecord? entry;
        // Only the lookup is locked; the callback runs outside the lock, and the method returns
        // false when no entry matches or nobody is subscribed.
        lock (_gate) entry = TryLoad(out _, out var data, out _) ? data.Entries.FirstOrDefault(entry => EntryId(entry.TargetId) == entryId) : null;
        if (entry is null || OpenRequested is not { } callback) return false;
        callback(entry.TargetId, entry.Title); return true;
    }
    /// <summary>
    /// Hashes the UTF-8 target with SHA-256 and keeps the first 16 hex characters, 8 bytes,
    /// lowercased, so every id is "fav-" plus 16 characters, 20 in all, whatever the target length.
    /// </summary>
    internal static string EntryId(string targetId) => $"{EntryPrefix}{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(targetId)))[..16].ToLowerInvariant()}";
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static bool IsSafeId(string value) => value.Length is >= 1 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// A target must be 1 to MaxTargetId characters long, with no surrounding whitespace and no
    /// control characters.
    /// </summary>
    private static bool IsTarget(string value) => value.Length is >= 1 and <= MaxTargetId && value == value.Trim() && !value.Any(char.IsControl);
}
