/*
 * Builds a SHA-256 inventory digest from the identities of a manifest file, its directories and
 * its files, and keeps it in a small versioned JSON cache entry next to the canonical root and the
 * manifest hash. Matches reads that entry back and compares it field by field. TrySave writes a
 * fresh entry. Both take a digest the caller has already computed with InventoryDigest, so any
 * change in inode, size, mode, owner, links or modification time makes later matches fail.
 */
using GalvaRia.Util;

namespace GalvaRia.Ai.Runtime;

internal static class SuperCodeClosureVerificationCache
{
    /// <summary>
    /// Matches requires an exact version match, so raising this value invalidates every stored
    /// entry.
    /// </summary>
    private const int CurrentVersion = 1;

    internal static string InventoryDigest(
        UnixFileIdentity manifest,
        IReadOnlyDictionary<string, UnixFileIdentity> files,
        IReadOnlyDictionary<string, UnixFileIdentity> directories)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The manifest is always hashed under a fixed name, before all directories and then all
        // files.
        Append(hash, "m", "closure-manifest.json", manifest);
        // Ordinal sorting makes the digest depend only on the contents, not on the order in which
        // the dictionaries are enumerated.
        foreach (var entry in directories.OrderBy(item => item.Key, StringComparer.Ordinal))
            Append(hash, "d", entry.Key, entry.Value);
        foreach (var entry in files.OrderBy(item => item.Key, StringComparer.Ordinal))
            Append(hash, "f", entry.Key, entry.Value);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    internal static bool Matches(
        string cachePath,
        string canonicalRoot,
        string manifestSha256,
        string inventory)
        => JsonHelper.TryReadJsonFileData(cachePath, out Entry? entry)
            && entry is not null
            && entry.Version == CurrentVersion
            && string.Equals(entry.CanonicalRoot, canonicalRoot, StringComparison.Ordinal)
            && string.Equals(entry.ManifestSha256, manifestSha256, StringComparison.Ordinal)
            && string.Equals(entry.Inventory, inventory, StringComparison.Ordinal);

    internal static void TrySave(
        string cachePath,
        string canonicalRoot,
        string manifestSha256,
        string inventory)
    {
        try
        {
            // The parent folder is created first so the first save into a new cache location can
            // succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            JsonHelper.SaveJsonFile(new Entry
            {
                Version = CurrentVersion,
                CanonicalRoot = canonicalRoot,
                ManifestSha256 = manifestSha256,
                Inventory = inventory
            }, cachePath);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // The existing verification result remains correct without a cache.
        }
    }

    private static void Append(
        System.Security.Cryptography.IncrementalHash hash,
        string kind,
        string path,
        UnixFileIdentity identity)
        => hash.AppendData(System.Text.Encoding.UTF8.GetBytes(string.Join(
            '\0',
            kind,
            path,
            identity.Device,
            identity.Inode,
            identity.Mode,
            identity.Owner,
            identity.Links,
            identity.Size,
            identity.ModifiedSeconds,
            identity.ModifiedNanoseconds) + "\n"));

    /// <summary>
    /// A missing JSON field reads as null, which never equals a non-null argument in Matches.
    /// </summary>
    internal sealed class Entry
    {
        public int Version { get; set; }
        public string? CanonicalRoot { get; set; }
        public string? ManifestSha256 { get; set; }
        public string? Inventory { get; set; }
    }
}
