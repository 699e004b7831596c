/*
 * Defines an immutable value record whose defaults describe a disabled pin with no identifiers
 * set, using the default home.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record HostControlControlledCsvPin(
    bool Enabled = false,
    string? AccountKey = null,
    string? SessionId = null,
    string? ArtifactId = null,
    string? HostGeneration = null,
    bool UsesDefaultHome = true,
    long AccountEpoch = 0);
