/*
 * Holds product identity and package-checking settings for updates: codes and names, required
 * package markers as string pairs, a startup confirmation flag, and validator and delta settings
 * as strings.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.Update;

public interface IUpdateProductConfiguration
{
    string ProductCode { get; }

    string ProductName { get; }

    string StorageKey { get; }

    string BundleIdentifier { get; }

    IReadOnlyDictionary<string, string> RequiredPackageMarkers { get; }

    bool RequireStartupConfirmation { get; }

    string PackageValidatorExecutable { get; }

    string PackageValidatorScript { get; }

    string DeltaTool { get; }

    string DeltaPublicKey { get; }
}
