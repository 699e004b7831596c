using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Auth;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// The account data that the SuperCode page reads and writes through host control: the small
/// per-account store ("pinned-sessions", "ui-state"), attachments the user imports and the
/// controlled CSV of a pinned launch. Everything is scoped to the account key and epoch of the
/// request; a revoked epoch gets no more data.
/// </summary>
internal sealed class HostControlAccountData(IHostFilePicker picker) : IHostControlData
{
    /// <summary>The same cap as the files granted through file.select.</summary>
    private const int MaxImportBytes = 50 << 20;
    /// <summary>
    /// The lock file that makes one writeCAS at a time read, compare and replace within a namespace
    /// directory.
    /// </summary>
    private const string StoreLock = "store.lock";
    /// <summary>
    /// The lookup ignores case. An extension not listed here is Unsupported even when the picker
    /// showed it.
    /// </summary>
    private static readonly Dictionary<string, (string Kind, string MediaType)> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = ("text", "text/plain"),
        [".png"] = ("image", "image/png"),
        [".jpg"] = ("image", "image/jpeg"),
        [".jpeg"] = ("image", "image/jpeg"),
        [".gif"] = ("image", "image/gif"),
        [".bmp"] = ("image", "image/bmp"),
        [".webp"] = ("image", "image/webp"),
    };
    /// <summary>
    /// Guards _revoked, _roots, _imports and _controlledCsv. It is also handed to
    /// HostControlControlledCsv, so both classes share one lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// This class never removes an epoch, so once revoked it stays revoked for every account.
    /// </summary>
    private readonly HashSet<long> _revoked = [];
    private readonly Dictionary<string, string> _roots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Import> _imports = new(StringComparer.Ordinal);
    private HostControlControlledCsv? _controlledCsv;

    public IReadOnlyList<string> Capabilities => ControlledCsv().Capabilities;

    /// <summary>
    /// Pins the controlled CSV to one launch. superRoot is the account root that holds the
    /// verified super-code Home.
    /// </summary>
    internal void BindControlledCsvPin(HostControlControlledCsvPin pin, string superRoot)
    {
        lock (_sync)
        {
            // A pin without an account key adds no root, so AccountRoot falls back to the
            // signed-in user.
            if (pin.AccountKey is { } account) _roots[account] = superRoot;
            // Replaces any handler that ControlledCsv created earlier without a pin.
            _controlledCsv = new HostControlControlledCsv(_sync, _revoked, AccountRoot, pin, null);
        }
    }

    public async Task<HostControlDataResult> ExecuteAsync(string type, JsonElement payload, string accountKey,
        long accountEpoch, CancellationToken cancellationToken)
    {
        // Controlled CSV requests skip the revocation check below. That handler gets the shared
        // _revoked set instead.
        if (HostControlProtocol.IsControlledCsvRequest(type))
        {
            var csv = ControlledCsv();
            // csv is captured first, so a later BindControlledCsvPin does not change which handler
            // serves this request.
            return await Task.Run(() => csv.Execute(type, payload, accountKey, accountEpoch, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        lock (_sync)
        {
            // Checked once on entry. ImportAsync checks again after the picker closes, because a
            // revocation can land while it waits.
            if (_revoked.Contains(accountEpoch)) return new(null, HostControlErrorCode.Revoked);
        }
        // Only the exception types below become error codes. A payload without a required property
        // throws KeyNotFoundException out of this method.
        try
        {
            return type switch
            {
                "store.read" => await Task.Run(() => ReadStore(accountKey, payload), cancellationToken).ConfigureAwait(false),
                "store.writeCAS" => await Task.Run(() => WriteStore(accountKey, payload, cancellationToken),
                    cancellationToken).ConfigureAwait(false),
                "attachment.import" => await ImportAsync(accountKey, accountEpoch, payload, cancellationToken).ConfigureAwait(false),
                "attachment.read" => ReadImport(accountKey, accountEpoch, payload),
                "attachment.revoke" => RevokeImport(accountKey, payload),
                _ => new(null, HostControlErrorCode.Unsupported),
            };
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException from Task.Run and from the picker.
            return new(null, HostControlErrorCode.Cancelled);
        }
        catch (HostControlFileTooLargeException)
        {
            return new(null, HostControlErrorCode.TooLarge);
        }
        catch (IOException)
        {
            // This includes the missing data root from AccountRoot and a store entry that reads as
            // null.
            return new(null, HostControlErrorCode.Unavailable);
        }
        catch (UnauthorizedAccessException)
        {
            return new(null, HostControlErrorCode.Denied);
        }
    }

    /// <summary>
    /// Drops the imports of this account and epoch. The epoch itself is revoked for every account.
    /// </summary>
    public void RevokeEpoch(string accountKey, long accountEpoch)
    {
        lock (_sync)
        {
            _revoked.Add(accountEpoch);
            foreach (var id in _imports.Where(pair => pair.Value.Account == accountKey && pair.Value.Epoch == accountEpoch)
                         .Select(pair => pair.Key).ToArray())
                _imports.Remove(id);
        }
    }

    public void DiscardImport(string accountKey, long accountEpoch, string importId)
    {
        lock (_sync)
        {
            if (_imports.TryGetValue(importId, out var import) && import.Account == accountKey && import.Epoch == accountEpoch)
                _imports.Remove(importId);
        }
    }

    private HostControlControlledCsv ControlledCsv()
    {
        // Created without a pin when no BindControlledCsvPin came first.
        lock (_sync) return _controlledCsv ??= new HostControlControlledCsv(_sync, _revoked, AccountRoot, null, null);
    }

    /// <summary>
    /// A pinned launch names its root; otherwise the key must be the SHA-256 of the signed-in user.
    /// </summary>
    private string AccountRoot(string accountKey)
    {
        lock (_sync)
        {
            // A pinned root is returned without checking the signed-in user.
            if (_roots.TryGetValue(accountKey, out var bound)) return bound;
        }
        var user = ServiceLocator.TryGetService<IAuthenticationService>()?.UserId;
        // Convert.ToHexString yields 64 uppercase hex digits and the comparison is ordinal, so a
        // lowercase key never matches.
        if (string.IsNullOrWhiteSpace(user) || Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user))) != accountKey)
            throw new IOException("The account has no data root.");
        return AppPaths.GetUserRootDir(user);
    }

    /// <summary>Opens super-code/host-store/&lt;namespace&gt;; null when reading and it does not exist yet.</summary>
    private HostControlFiles.DirectoryScope? OpenStore(string accountKey, string ns, bool create,
        out HostControlFiles.DirectoryScope account)
    {
        // The account scope goes back to the caller, which disposes it after the child scopes.
        account = new HostControlFiles.DirectoryScope(AccountRoot(accountKey), false, Array.Empty<string>());
        using var home = account.OpenChild("super-code", create);
        // Reading a store that is not there yet gives null, which ReadStore answers as version 0.
        if (home is null) return null;
        using var store = home.OpenChild("host-store", create);
        return store?.OpenChild(ns, create);
    }

    private HostControlDataResult ReadStore(string accountKey, JsonElement p)
    {
        using var directory = OpenStore(accountKey, p.GetProperty("namespace").GetString()!, false, out var account);
        using (account)
        {
            // A missing namespace reads like a missing key: version 0, value null.
            var (version, value) = directory is null ? (0L, null) : ReadEntry(directory, p.GetProperty("key").GetString()!);
            return new(new { value, version });
        }
    }

    /// <summary>
    /// Writes only when the stored version still equals expectedVersion (0 for a key never
    /// written); the new version is one higher. Any other version is a conflict.
    /// </summary>
    private HostControlDataResult WriteStore(string accountKey, JsonElement p, CancellationToken token)
    {
        string key = p.GetProperty("key").GetString()!;
        using var directory = OpenStore(accountKey, p.GetProperty("namespace").GetString()!, true, out var account);
        using (account)
        using (directory!.Lock(StoreLock, token))
        {
            // Read and compare inside the store lock, so two writers cannot both pass the same
            // expectedVersion.
            var (version, _) = ReadEntry(directory, key);
            // Example: a new key with expectedVersion 0 becomes version 1. A second writer still
            // sending 0 gets Conflict with version 1.
            if (version != p.GetProperty("expectedVersion").GetInt64())
                return new(new { version }, HostControlErrorCode.Conflict);
            // Last cancellation point. After it the write runs through to the replace.
            token.ThrowIfCancellationRequested();
            long next = version + 1;
            // The random part keeps concurrent or abandoned temp files apart from each other and
            // from key.json.
            string temp = key + ".json." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = directory.Create(temp))
                {
                    // Clone detaches the value from the request's JsonDocument before it is
                    // serialized.
                    JsonSerializer.Serialize(file, new StoreEntry(next, p.GetProperty("value").Clone()));
                    // Flushed through to disk before the replace, so key.json never points at a
                    // partly written file.
                    file.Flush(true);
                }
                directory.Replace(temp, key + ".json");
                // Cleared so the finally does not delete a file that is now key.json.
                temp = null!;
            }
            finally
            {
                // If anything fails before the replace, the temp file is removed and key.json
                // keeps its old version.
                if (temp is not null) directory.Delete(temp, true);
            }
            return new(new { version = next });
        }
    }

    private static (long Version, JsonElement? Value) ReadEntry(HostControlFiles.DirectoryScope directory, string key)
    {
        using var file = directory.Read(key + ".json");
        if (file is null) return (0, null);
        // An entry that deserializes to null is treated as unreadable and answers Unavailable.
        var entry = JsonSerializer.Deserialize<StoreEntry>(file) ?? throw new IOException("Invalid store entry.");
        return (entry.Version, entry.Value);
    }

    private async Task<HostControlDataResult> ImportAsync(string accountKey, long epoch, JsonElement p, CancellationToken token)
    {
        var kinds = p.GetProperty("accept").EnumerateArray().Select(kind => kind.GetString()!).ToArray();
        var picked = await picker.PickAsync(kinds, token).ConfigureAwait(false);
        if (picked is null) return new(null, HostControlErrorCode.Cancelled);
        // Both the extension and the requested kinds must match. Example: a .png picked with
        // accept ["text"] is Unsupported.
        if (!MediaTypes.TryGetValue(Path.GetExtension(picked.Name), out var media) || !kinds.Contains(media.Kind))
            return new(null, HostControlErrorCode.Unsupported);
        byte[] bytes = await Task.Run(() =>
        {
            // The source is capped at MaxImportBytes, 50 << 20 = 52,428,800 bytes.
            using var source = HostControlFiles.OpenSource(picked.Path, MaxImportBytes);
            using var copy = new MemoryStream();
            source.CopyTo(copy);
            return copy.ToArray();
        }, token).ConfigureAwait(false);
        var id = "imp-" + Guid.NewGuid().ToString("N");
        lock (_sync)
        {
            // The epoch may have been revoked while the picker was open or the file was being
            // read. If so, the bytes are dropped.
            if (_revoked.Contains(epoch)) return new(null, HostControlErrorCode.Revoked);
            _imports[id] = new Import(accountKey, epoch, bytes);
        }
        return new(new HostControlImportPayload(id, picked.Name, media.MediaType, bytes.Length));
    }

    private HostControlDataResult ReadImport(string accountKey, long epoch, JsonElement p)
    {
        Import? import;
        // Look up under the lock, then read the byte array outside it. Shown code never changes
        // that array after import.
        lock (_sync) _imports.TryGetValue(p.GetProperty("importId").GetString()!, out import);
        // A wrong account or epoch answers NotFound, the same as an unknown id.
        if (import is null || import.Account != accountKey || import.Epoch != epoch)
            return new(null, HostControlErrorCode.NotFound);
        long offset = p.GetProperty("offset").GetInt64();
        // Example: for 10 bytes, offset 10 gives an empty chunk and offset 11 is BadRequest.
        if (offset > import.Bytes.Length) return new(null, HostControlErrorCode.BadRequest);
        // Example: 10 bytes with offset 4 and maxBytes 100 gives a length of 6.
        int length = (int)Math.Min(p.GetProperty("maxBytes").GetInt64(), import.Bytes.Length - offset);
        return new(new
        {
            bytesBase64 = Convert.ToBase64String(import.Bytes, (int)offset, length),
            totalBytes = import.Bytes.Length
        });
    }

    private HostControlDataResult RevokeImport(string accountKey, JsonElement p)
    {
        string id = p.GetProperty("importId").GetString()!;
        lock (_sync)
        {
            // Unlike ReadImport, this check ignores the epoch; only the account must match.
            if (!_imports.TryGetValue(id, out var import) || import.Account != accountKey)
                return new(null, HostControlErrorCode.NotFound);
            _imports.Remove(id);
        }
        return new(new { revoked = true });
    }

    private sealed record Import(string Account, long Epoch, byte[] Bytes);

    private sealed record StoreEntry(long Version, JsonElement? Value);
}
