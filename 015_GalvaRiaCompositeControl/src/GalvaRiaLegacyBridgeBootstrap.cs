/*
 * Immutable record of three optional strings whose Has flags count null, empty or whitespace text
 * as absent.
 */
namespace GalvaRia.CompositeControl;
internal sealed record GalvaRiaLegacyBridgeBootstrap(
    string? ProductCode = null,
    string? ProductId = null,
    string? ClientVersion = null)
{
    /// <summary>
    /// All three values are null, so HasValue is false.
    /// </summary>
    public static GalvaRiaLegacyBridgeBootstrap Empty { get; } = new();

    public bool HasProductCode => !string.IsNullOrWhiteSpace(ProductCode);
    public bool HasProductId => !string.IsNullOrWhiteSpace(ProductId);
    public bool HasClientVersion => !string.IsNullOrWhiteSpace(ClientVersion);
    public bool HasValue => HasProductCode || HasProductId || HasClientVersion;
}
