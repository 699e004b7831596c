/*
 * Holds the outcome of verifying a code directory against its closure manifest: the root path, the
 * parsed manifest, and identity snapshots of the root, the manifest file and the file and
 * directory maps. CreateExecutionGuard passes those snapshots on to a SuperCodeExecutionGuard, and
 * IsCurrentAsync rechecks that the directory and manifest still match what was verified.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;

namespace GalvaRia.Ai.Runtime;

internal sealed class SuperCodeVerifiedClosure
{
    private readonly string _canonicalRoot;
    private readonly UnixFileIdentity _rootIdentity;
    private readonly UnixFileIdentity _manifestIdentity;
    private readonly string _manifestSha256;
    private readonly IReadOnlyDictionary<string, UnixFileIdentity> _fileIdentities;
    private readonly IReadOnlyDictionary<string, UnixFileIdentity> _directoryIdentities;

    public SuperCodeVerifiedClosure(string root, string canonicalRoot, UnixFileIdentity rootIdentity,
        UnixFileIdentity manifestIdentity, string manifestSha256, SuperCodeClosureManifest manifest,
        IReadOnlyDictionary<string, UnixFileIdentity> fileIdentities,
        IReadOnlyDictionary<string, UnixFileIdentity> directoryIdentities)
    {
        _canonicalRoot = canonicalRoot;
        _rootIdentity = rootIdentity;
        _manifestIdentity = manifestIdentity;
        _manifestSha256 = manifestSha256;
        _fileIdentities = fileIdentities;
        _directoryIdentities = directoryIdentities;
        Root = root;
        Manifest = manifest;
    }

    internal string Root { get; }
    internal SuperCodeClosureManifest Manifest { get; }

    internal SuperCodeExecutionGuard CreateExecutionGuard(CancellationToken token = default)
    {
        return new SuperCodeExecutionGuard(Root, _fileIdentities, _directoryIdentities, _manifestIdentity, token);
    }

    internal async Task<bool> IsCurrentAsync(string directory, CancellationToken token)
    {
        // Rejects a different full path, a root whose lstat identity changed (modification and
        // change times count, since they take part in equality), or a root whose realpath no
        // longer equals the recorded canonical root.
        if (Path.GetFullPath(directory) != Root
            || UnixFileIdentity.FromPath(Root) != _rootIdentity
            || UnixFileIdentity.CanonicalPath(Root) != _canonicalRoot)
            return false;
        // The manifest is reread through both the root and the canonical root. The closure is
        // current only when the new identity matches and the lowercase hex SHA-256 of the bytes
        // read equals the recorded digest.
        var (bytes, identity) = await SuperCodeClosureVerifier.ReadManifestAsync(
                Path.Combine(Root, "closure-manifest.json"),
                Path.Combine(_canonicalRoot, "closure-manifest.json"), token)
            .ConfigureAwait(false);
        return identity == _manifestIdentity && Convert.ToHexStringLower(SHA256.HashData(bytes)) == _manifestSha256;
    }
}
