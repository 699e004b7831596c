/*
 * Builds the HostControlEndpoint for an authenticated launch and can optionally bind a fixed
 * controlled CSV session to it. Create checks that the launch identity is still the session's
 * current launch before any work and again just before returning. When a selection is given, it
 * validates the session and artifact ids and confirms that the verified Home is the canonical
 * super-code directory. It then records a pin on the account data with a fresh host generation and
 * packs the same values into the bootstrap record that the endpoint carries.
 */
using System;
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record HostControlControlledCsvSelection(string SessionId, string ArtifactId);

internal sealed record HostControlControlledCsvBootstrap(
    string Schema,
    bool Enabled,
    string Home,
    string AccountKey,
    string SessionId,
    string ArtifactId,
    string NativeProcess,
    long AccountEpoch,
    string HostGeneration)
{
    /// <summary>
    /// Replaces the default record ToString, which would list every property including the account
    /// key, so logging a bootstrap shows only a fixed label.
    /// </summary>
    public override string ToString() => "Controlled CSV launch binding (private)";
}

internal static class HostControlLaunch
{
    internal static HostControlEndpoint Create(
        HostControlSession session,
        HostControlAccountData data,
        HostControlLaunchIdentity identity,
        string verifiedHome,
        HostControlControlledCsvSelection selection = null)
    {
        // Fails if the identity is no longer the session's current launch or has no account key.
        if (!session.IsCurrentLaunch(identity) || string.IsNullOrWhiteSpace(identity.AccountKey))
            throw new InvalidOperationException("The authenticated launch was revoked.");
        HostControlControlledCsvBootstrap bootstrap = null;
        if (selection is not null)
        {
            // SessionId must be non-blank and at most 512 characters; ArtifactId must be "art_"
            // followed by a hyphenated GUID, so "art_0f8fad5b-d9cb-469f-a165-70867728950e" passes
            // and "art_0f8fad5bd9cb469fa16570867728950e" fails.
            if (string.IsNullOrWhiteSpace(selection.SessionId) || selection.SessionId.Length > 512
                || !selection.ArtifactId.StartsWith("art_", System.StringComparison.Ordinal)
                || !System.Guid.TryParseExact(selection.ArtifactId[4..], "D", out _))
                throw new InvalidOperationException("A fixed Session and artifact are required.");
            // verifiedHome must be an absolute path whose last segment is exactly super-code.
            if (!System.IO.Path.IsPathFullyQualified(verifiedHome)
                || System.IO.Path.GetFileName(verifiedHome) != "super-code")
                throw new InvalidOperationException("Controlled CSV requires the default native Home.");
            var superRoot = System.IO.Path.GetDirectoryName(verifiedHome);
            // The parent is opened and super-code reopened through the scope, and its
            // CanonicalPath must equal verifiedHome exactly, so any other spelling of the same
            // Home is rejected.
            using var root = new HostControlFiles.DirectoryScope(superRoot, false, System.Array.Empty<string>());
            using var home = root.OpenChild("super-code", false, false)
                ?? throw new InvalidOperationException("The verified Home is unavailable.");
            if (home.CanonicalPath != verifiedHome)
                throw new InvalidOperationException("Controlled CSV requires the canonical native Home.");
            // A new random 32-hex-digit generation goes into both the pin and the bootstrap, tying
            // the two to this launch.
            var host = System.Guid.NewGuid().ToString("N");
            data.BindControlledCsvPin(new HostControlControlledCsvPin(
                true, identity.AccountKey, selection.SessionId, selection.ArtifactId, host, true, identity.AccountEpoch), superRoot);
            bootstrap = new HostControlControlledCsvBootstrap(
                "galvaria.controlled-csv.bootstrap.v1",
                true,
                verifiedHome,
                identity.AccountKey,
                selection.SessionId,
                selection.ArtifactId,
                identity.ProcessId,
                identity.AccountEpoch,
                host);
        }
        // Checked again after the binding, so a launch revoked during that work throws instead of
        // returning an endpoint.
        if (!session.IsCurrentLaunch(identity))
            throw new InvalidOperationException("The authenticated launch was revoked.");
        return new(session, null, identity, bootstrap);
    }
}
