/*
 * Verification runs in a fixed order: the root is checked and canonicalized, the manifest is read
 * through a descriptor and parsed, the tree is walked, and the listed files are compared by size
 * and executable flag before any content is hashed. The root path, the canonical root, the
 * manifest identity and the per-file identities from the walk feed later steps; HashAsync compares
 * each file against the identity the walk recorded. Rejections deeper in the call chain are thrown
 * as SuperCodeClosureException and turned into a result at the single catch in VerifyAsync.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Checks an installed SuperCode closure against its closure-manifest.json: schema and platform,
/// then the whole tree under the root, read without following links. Every listed file must be
/// present as a regular file with one link, the listed size, executable flag and SHA-256, and
/// nothing else may be there. A failure is a result with a reason code, never an exception. When
/// the cache file records the same root, manifest digest and inventory of identities, the content
/// hashes are not read again.
/// </summary>
internal static class SuperCodeClosureVerifier
{
    private const string ManifestName = "closure-manifest.json";
    private const string Schema = "galvaria.super-code-closure.v2";
    /// <summary>
    /// MaxEntries caps both the manifest's file list and the number of files plus directories the
    /// walk records.
    /// </summary>
    private const int MaxManifestBytes = 16 * 1024 * 1024, MaxEntries = 100_000;
    private const long MaxTotalBytes = 8L * 1024 * 1024 * 1024;

    internal static async Task<SuperCodeClosureVerificationResult> VerifyAsync(
        string installationDirectory, string? verificationCachePath, CancellationToken token)
    {
        try
        {
            // Relative, empty or blank paths are refused before anything on disk is touched.
            if (string.IsNullOrWhiteSpace(installationDirectory) || !Path.IsPathFullyQualified(installationDirectory))
                return Fail("path_unsafe");
            var root = Path.GetFullPath(installationDirectory);
            var rootIdentity = UnixFileIdentity.FromPath(root);
            if (!rootIdentity.IsDirectory) return Fail("path_unsafe");
            // The manifest is opened through the root as given but must resolve to the path under
            // this canonical root.
            var canonicalRoot = UnixFileIdentity.CanonicalPath(root);
            var (bytes, manifestIdentity) = await ReadManifestAsync(
                Path.Combine(root, ManifestName), Path.Combine(canonicalRoot, ManifestName), token).ConfigureAwait(false);
            // The digest covers the exact bytes that were read and parsed, so any cached result is
            // tied to this manifest content.
            var manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var manifest = ParseManifest(bytes);
            // ParseManifest has already refused duplicate paths, so ToDictionary cannot meet a
            // repeated key here.
            var expected = manifest.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);

            var files = new Dictionary<string, UnixFileIdentity>(StringComparer.Ordinal);
            var directories = new Dictionary<string, UnixFileIdentity>(StringComparer.Ordinal);
            // The walk refuses anything not listed, and the loop below refuses anything listed but
            // not found, so together the tree and the manifest must hold the same set of files.
            Walk(root, root, expected, files, directories, token);
            foreach (var file in manifest.Files)
            {
                // Checks run per file in manifest order, so the reason reported belongs to the
                // first listed file that fails.
                if (!files.TryGetValue(file.Path, out var identity)) throw Reject("file_missing", file.Path);
                if (identity.Size != file.Size) throw Reject("size_mismatch", file.Path);
                if (identity.IsExecutable != file.Executable) throw Reject("executable_mismatch", file.Path);
            }

            var inventory = SuperCodeClosureVerificationCache.InventoryDigest(manifestIdentity, files, directories);
            // Hashing is skipped only when a cache path is given and the cache reports a match on
            // all three values.
            var reused = verificationCachePath is not null
                && SuperCodeClosureVerificationCache.Matches(verificationCachePath, canonicalRoot, manifestSha256, inventory);
            if (!reused)
            {
                foreach (var file in manifest.Files)
                {
                    // OperationCanceledException is not among the caught exception types, so
                    // cancellation leaves VerifyAsync as an exception rather than as a result.
                    token.ThrowIfCancellationRequested();
                    // HashAsync returns lower-case hex, while the manifest may use upper case, so
                    // the comparison ignores case.
                    if (!string.Equals(await HashAsync(Path.Combine(root, file.Path), files[file.Path], token).ConfigureAwait(false),
                            file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw Reject("hash_mismatch", file.Path);
                }
                // The cache is written only after every file has hashed correctly, because a
                // mismatch throws before reaching this line.
                if (verificationCachePath is not null)
                    SuperCodeClosureVerificationCache.TrySave(verificationCachePath, canonicalRoot, manifestSha256, inventory);
            }

            return new SuperCodeClosureVerificationResult(true, "verified", manifest)
            {
                VerifiedClosure = new SuperCodeVerifiedClosure(root, canonicalRoot, rootIdentity, manifestIdentity,
                    manifestSha256, manifest, files, directories),
                ContentHashReused = reused
            };
        }
        catch (SuperCodeClosureException rejected)
        {
            return new SuperCodeClosureVerificationResult(false, rejected.ReasonCode, null) { RelativePath = rejected.RelativePath };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors become path_unsafe with no relative path.
            return Fail("path_unsafe");
        }
    }

    /// <summary>
    /// Opens the manifest without following a final link, requires a regular single-link file whose
    /// descriptor resolves to <paramref name="canonicalPath"/>, and returns its bytes and identity.
    /// A file that changes while it is read is refused.
    /// </summary>
    internal static async Task<(byte[] Bytes, UnixFileIdentity Identity)> ReadManifestAsync(
        string path, string canonicalPath, CancellationToken token)
    {
        using var handle = UnixFileIdentity.OpenReadNoFollow(path);
        var identity = UnixFileIdentity.FromHandle(handle);
        // Identity is taken from the open descriptor, so the checks apply to the file that will
        // actually be read.
        if (!identity.IsRegular || identity.Links != 1 || !UnixFileIdentity.ResolvesTo(handle, canonicalPath))
            throw Reject("path_unsafe", ManifestName);
        // The limit is checked before the buffer is allocated, so at most 16 MiB (16,777,216
        // bytes) is ever reserved.
        if (identity.Size > MaxManifestBytes) throw Reject("limits_exceeded", ManifestName);
        var bytes = new byte[identity.Size];
        using (var stream = new FileStream(handle, FileAccess.Read))
        {
            await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            // A byte after the stat size means the file grew during the read.
            if (stream.ReadByte() != -1) throw Reject("path_unsafe", ManifestName);
        }
        // A second identity read after the content catches a file that was changed while it was
        // read.
        return UnixFileIdentity.FromHandle(handle) == identity ? (bytes, identity) : throw Reject("path_unsafe", ManifestName);
    }

    private static SuperCodeClosureManifest ParseManifest(byte[] bytes)
    {
        JsonDocument document;
        // An empty or malformed manifest ends up here as manifest_invalid.
        try { document = JsonDocument.Parse(bytes); }
        catch (JsonException) { throw Reject("manifest_invalid"); }
        using var _ = document;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw Reject("manifest_invalid");
        // A missing or non-string schema gives null, which is reported as schema_mismatch rather
        // than manifest_invalid.
        if (Text(root, "schema") != Schema) throw Reject("schema_mismatch");
        if (Text(root, "platform") != CurrentPlatform) throw Reject("platform_mismatch");
        if (!root.TryGetProperty("files", out var list) || list.ValueKind != JsonValueKind.Array) throw Reject("manifest_invalid");
        if (list.GetArrayLength() > MaxEntries) throw Reject("limits_exceeded");
        var files = new List<SuperCodeClosureFile>();
        var paths = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var item in list.EnumerateArray())
        {
            // Size must fit in a non-negative Int64, and sha256 must be exactly 64 hex digits of
            // either case.
            if (item.ValueKind != JsonValueKind.Object
                || Text(item, "path") is not { } path
                || !item.TryGetProperty("size", out var size) || !size.TryGetInt64(out var length) || length < 0
                || Text(item, "sha256") is not { Length: 64 } sha256 || !sha256.All(char.IsAsciiHexDigit)
                || !item.TryGetProperty("executable", out var executable) || executable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Reject("manifest_invalid");
            // The safety check runs before the duplicate check, so an unsafe path is reported as
            // path_unsafe even when it repeats; the duplicate check is ordinal, so "a" and "A"
            // count as different paths.
            if (!IsSafeRelativePath(path)) throw Reject("path_unsafe", path);
            if (!paths.Add(path)) throw Reject("manifest_invalid", path);
            total += length;
            // The running sum is checked after each addition, so the first file that takes the
            // total past 8 GiB (8,589,934,592 bytes) rejects the manifest.
            if (total > MaxTotalBytes) throw Reject("limits_exceeded");
            files.Add(new SuperCodeClosureFile(path, length, sha256, executable.GetBoolean()));
        }
        // Each of the named top-level fields must be a non-empty string; the platform stored is
        // the current one, which the earlier check has made equal to the manifest's value.
        return new SuperCodeClosureManifest(
            Required(root, "solution"), Required(root, "closureVersion"), Required(root, "sourceSha"), CurrentPlatform,
            Required(root, "entry"), Required(root, "node"), Required(root, "profileTemplate"), Required(root, "licenses"),
            files);
    }

    /// <summary>
    /// Node's naming, as the closure bundles node: "darwin-arm64", "darwin-x64", "linux-x64".
    /// </summary>
    private static string CurrentPlatform =>
        (OperatingSystem.IsMacOS() ? "darwin" : OperatingSystem.IsLinux() ? "linux" : "win32") + "-" +
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Records every entry under <paramref name="directory"/> by lstat. Links, special files and
    /// files outside the manifest end the check.
    /// </summary>
    private static void Walk(string root, string directory, IReadOnlyDictionary<string, SuperCodeClosureFile> expected,
        Dictionary<string, UnixFileIdentity> files, Dictionary<string, UnixFileIdentity> directories, CancellationToken token)
    {
        // Ordinal ordering makes the walk deterministic, so the same tree always reports the same
        // first offending entry. Only the root-level manifest name is skipped; a file of that name
        // in a subdirectory must be listed like any other.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            // Backslashes are turned into '/' so the relative path matches the form of the
            // manifest keys.
            var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
            if (files.Count + directories.Count >= MaxEntries) throw Reject("limits_exceeded");
            var identity = UnixFileIdentity.FromPath(entry);
            // The link test comes before the directory test, so a link is rejected rather than
            // descended, even when it points at a directory.
            if (identity.IsSymbolicLink) throw Reject("link_rejected", relative);
            if (identity.IsDirectory)
            {
                // The directory is recorded before its contents, so it also counts toward
                // MaxEntries.
                directories.Add(relative, identity);
                Walk(root, entry, expected, files, directories, token);
            }
            else if (!identity.IsRegular) throw Reject("not_regular", relative);
            else if (relative == ManifestName) continue;
            else if (!expected.ContainsKey(relative)) throw Reject("file_extra", relative);
            else if (identity.Links != 1) throw Reject("link_rejected", relative);
            else files.Add(relative, identity);
        }
    }

    private static async Task<string> HashAsync(string path, UnixFileIdentity expected, CancellationToken token)
    {
        using var handle = UnixFileIdentity.OpenReadNoFollow(path);
        // The handle must still match what the walk recorded, so a file replaced after the walk is
        // refused before it is hashed.
        if (UnixFileIdentity.FromHandle(handle) != expected) throw Reject("path_unsafe", path);
        using var stream = new FileStream(handle, FileAccess.Read);
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
        // The identity is read again after hashing, which catches a file changed while it was
        // hashed; this rejection carries the full path rather than a relative one.
        return UnixFileIdentity.FromHandle(handle) == expected ? hash : throw Reject("path_unsafe", path);
    }

    /// <summary>
    /// Relative, '/'-separated, no empty, "." or ".." segment, no control character and not the
    /// manifest itself.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
        => path.Length is > 0 and <= 1024 && path != ManifestName && !path.Contains('\\') && !path.Any(char.IsControl)
           && path.Split('/').All(segment => segment.Length > 0 && segment is not ("." or ".."));

    /// <summary>
    /// A property that is missing or not a string gives null.
    /// </summary>
    private static string? Text(JsonElement value, string name)
        => value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;

    private static string Required(JsonElement value, string name)
        => Text(value, name) is { Length: > 0 } text ? text : throw Reject("manifest_invalid");

    /// <summary>
    /// Fail results carry no relative path, unlike rejected exceptions.
    /// </summary>
    private static SuperCodeClosureVerificationResult Fail(string reasonCode) => new(false, reasonCode, null);

    private static SuperCodeClosureException Reject(string reasonCode, string? relativePath = null)
        => new(reasonCode, "SuperCode closure rejected: " + reasonCode, relativePath);
}
