/*
 * Immutable update settings for one product; the code, name and storage key are required, and the
 * remaining init-only properties are optional.
 */
namespace GalvaRia.Interface.Update;

using System.Collections.Generic;

public sealed record UpdateProductConfiguration(
    string ProductCode,
    string ProductName,
    string StorageKey) : IUpdateProductConfiguration
{
    public string BundleIdentifier { get; init; }

    /// <summary>
    /// Starts as an empty dictionary, so an unset value is never null.
    /// </summary>
    public IReadOnlyDictionary<string, string> RequiredPackageMarkers { get; init; } = new Dictionary<string, string>();

    public bool RequireStartupConfirmation { get; init; }

    public string PackageValidatorExecutable { get; init; }

    public string PackageValidatorScript { get; init; }

    public string DeltaTool { get; init; }

    public string DeltaPublicKey { get; init; }
}
