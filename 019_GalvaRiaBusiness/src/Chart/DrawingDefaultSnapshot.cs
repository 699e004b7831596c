/*
 * Keeps one user's drawing defaults, read from a JSON file, and exposes them to code on the
 * current thread through a static slot. LoadAsync builds a snapshot. Enter makes it active and
 * returns a handle whose disposal puts back the previous one, so nested scopes unwind in reverse
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart;
public sealed class DrawingDefaultSnapshot
{
    /// <summary>
    /// ThreadStatic gives each thread its own active snapshot, so a scope entered on one thread is
    /// not seen from another.
    /// </summary>
    [ThreadStatic] private static DrawingDefaultSnapshot? _active;
    private readonly string? _identity;
    private readonly Dictionary<string, JsonElement> _defaults;

    private DrawingDefaultSnapshot(
        string? identity,
        Dictionary<string, JsonElement> defaults)
    {
        _identity = identity;
        _defaults = defaults;
    }

    public static async Task<DrawingDefaultSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        // Resolved on the caller's thread before Task.Run; a failed resolve leaves null, which
        // skips the file and gives empty defaults.
        var identity = CurrentUserStorageIdentity.TryResolve(out var resolved) ? resolved : null;
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var defaults = new Dictionary<string, JsonElement>();
            if (identity != null)
            {
                var defaultsPath = Path.Combine(
                    AppPaths.GetDrawLineV2DataDir(identity),
                    "drawing-defaults.json");
                // A null result or a read that reports not restored both fall back to an empty
                // dictionary, so a missing or damaged file never fails the load.
                defaults = JsonHelper.ReadJsonFileData<Dictionary<string, JsonElement>>(
                        defaultsPath,
                        out var restored) is { } restoredDefaults &&
                    restored
                    ? restoredDefaults
                    : new Dictionary<string, JsonElement>();
            }
            cancellationToken.ThrowIfCancellationRequested();
            return new DrawingDefaultSnapshot(identity, defaults);
        }, cancellationToken).ConfigureAwait(false);
    }

    public bool IsCurrentUser()
    {
        var identity = CurrentUserStorageIdentity.TryResolve(out var resolved)
            ? resolved
            : null;
        // Ordinal match; a snapshot loaded without identity matches only while the identity still
        // fails to resolve.
        return string.Equals(_identity, identity, StringComparison.Ordinal);
    }

    public IDisposable Enter()
    {
        var previous = _active;
        _active = this;
        return new Scope(previous);
    }

    /// <summary>
    /// False with a default element when this thread has no active snapshot or the key is absent.
    /// </summary>
    public static bool TryGetCurrent(string key, out JsonElement value)
    {
        value = default;
        return _active is { } snapshot
            && snapshot._defaults.TryGetValue(key, out value);
    }

    public static bool HasCurrent => _active is not null;

    private sealed class Scope(DrawingDefaultSnapshot? previous) : IDisposable
    {
        public void Dispose()
        {
            _active = previous;
        }
    }
}
