/*
 * Records the identity of each listed file, each optional extra directory, and the ancestor
 * directories and symbolic links above them, then compares every recorded entry against the disk
 * again. The constructor fills the three dictionaries. It pins ancestors of the root, of the
 * root's canonical path and of each file, stopping at the nearest ".app" directory. It then
 * flattens the dictionaries into _entries and runs Validate once, so a guard is only returned if
 * the entries matched at that moment. Validate can be called again later and throws IOException as
 * soon as any entry differs from its snapshot or fails the owner or mode rules.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.Ai.Runtime;

internal sealed class SuperCodeExecutionGuard
{
    /// <summary>
    /// Flattened snapshot built once at the end of the constructor; Validate reads it by index from
    /// several threads and never writes to it.
    /// </summary>
    private readonly (string Path, UnixFileIdentity Identity, EntryKind Kind)[] _entries;
    [DllImport("libc", EntryPoint = "geteuid")] private static extern uint geteuid();
    private readonly Dictionary<string, UnixFileIdentity> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UnixFileIdentity> _directories = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UnixFileIdentity> _links = new(StringComparer.Ordinal);
    /// <summary>
    /// Effective user id of the process when the guard is built; every owner check accepts only
    /// this id or 0.
    /// </summary>
    private readonly uint _owner = geteuid();

    internal SuperCodeExecutionGuard(
        string root,
        IReadOnlyDictionary<string, UnixFileIdentity> files,
        IReadOnlyDictionary<string, UnixFileIdentity>? verifiedDirectories = null,
        UnixFileIdentity? manifestIdentity = null,
        CancellationToken token = default)
    {
        root = Path.GetFullPath(root);
        if (verifiedDirectories is not null) foreach (var directory in verifiedDirectories)
        {
            // Supplied directories are added before any pinning, so Pin sees them as already
            // recorded and keeps the given identity instead of reading a new one.
            _directories.Add(Path.GetFullPath(Path.Combine(root, directory.Key)), directory.Value);
        }
        if (manifestIdentity is { } manifest)
        {
            // Dictionary.Add throws if files also contains a key that joins to this same path.
            var manifestPath = Path.Combine(root, "closure-manifest.json");
            _files.Add(manifestPath, manifest);
        }
        var boundary = BundleBoundary(root);
        PinAncestors(root, boundary);
        var canonicalRoot = UnixFileIdentity.CanonicalPath(root);
        // When the root is reached through a link, the ancestors of its resolved location are
        // recorded too, so a change along either chain is detected.
        if (canonicalRoot != root) PinAncestors(canonicalRoot, BundleBoundary(canonicalRoot));
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(root, file.Key);
            _files.Add(path, file.Value);
            for (var directory = Path.GetDirectoryName(path); directory is not null; directory = Path.GetDirectoryName(directory))
            {
                // The walk ends at the first directory already recorded, because its ancestors
                // were recorded with it, or at the boundary; for root /A/X.app/R and file a/b, it
                // pins /A/X.app/R/a and then stops at /A/X.app/R.
                if (!Pin(directory) || directory == boundary) break;
            }
        }
        var entries = new List<(string, UnixFileIdentity, EntryKind)>();
        entries.AddRange(_files.Select(file => (file.Key, file.Value, EntryKind.File)));
        entries.AddRange(_directories.Select(directory => (directory.Key, directory.Value, EntryKind.Directory)));
        entries.AddRange(_links.Select(link => (link.Key, link.Value, EntryKind.Link)));
        _entries = [.. entries];
        Validate(token);
    }

    /// <summary>
    /// Returns the nearest directory, starting with path itself, whose name ends in ".app"
    /// (case-sensitive); with none, it returns path, e.g. /A/X.app/R gives /A/X.app.
    /// </summary>
    private static string BundleBoundary(string path)
    {
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            if (directory.Name.EndsWith(".app", StringComparison.Ordinal)) return directory.FullName;
        }
        return path;
    }

    private void PinAncestors(string start, string boundary)
    {
        // The boundary itself is pinned; if it is not on this chain, the walk continues up to the
        // filesystem root.
        for (var directory = start; directory is not null; directory = Path.GetDirectoryName(directory))
        {
            Pin(directory);
            if (directory == boundary) break;
        }
    }

    private bool Pin(string path)
    {
        // Returns false for a path already recorded under either kind, which callers use to end
        // their walk.
        if (_directories.ContainsKey(path) || _links.ContainsKey(path)) return false;
        var identity = UnixFileIdentity.FromPath(path);
        if (identity.IsSymbolicLink) _links.Add(path, identity);
        else _directories.Add(path, identity);
        return true;
    }

    internal void Validate() => Validate(CancellationToken.None);

    internal void Validate(CancellationToken token)
    {
        var rejected = 0;
        // At most min(processor count, 4) checks run at once, e.g. 4 on an eight-core machine; a
        // cancelled token makes Parallel.For throw OperationCanceledException before Reject is
        // reached.
        Parallel.For(0, _entries.Length, new ParallelOptions
        {
            CancellationToken = token,
            MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4)
        }, (index, state) =>
        {
            if (Unchanged(_entries[index])) return;
            // The first mismatch raises the flag and stops further iterations; the flag is read
            // only after the loop has returned.
            Volatile.Write(ref rejected, 1);
            state.Stop();
        });
        if (rejected != 0) Reject();
    }

    private enum EntryKind { File, Directory, Link }

    private bool Unchanged((string Path, UnixFileIdentity Identity, EntryKind Kind) entry)
    {
        UnixFileIdentity current;
        try { current = UnixFileIdentity.FromPath(entry.Path); }
        catch (IOException) { return false; }
        // Identity must match first; a file must also still be regular with exactly one hard link,
        // and a link must have an allowed owner.
        return current == entry.Identity && entry.Kind switch
        {
            EntryKind.Directory => current.IsDirectory && Trusted(current),
            EntryKind.Link => current.IsSymbolicLink && TrustedOwner(current),
            _ => current.IsRegular && current.Links == 1 && Trusted(current)
        };
    }
    private bool TrustedOwner(UnixFileIdentity identity) => identity.Owner is 0 || identity.Owner == _owner;

    // 0x12: group- and other-write permission bits.
    private bool Trusted(UnixFileIdentity identity) => TrustedOwner(identity) && (identity.Mode & 0x12) == 0;

    private static void Reject() => throw new IOException("SuperCode execution path is untrusted or changed.");
}
