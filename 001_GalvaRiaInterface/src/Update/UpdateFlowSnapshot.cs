/*
 * Immutable records holding update-flow state, optional version and message, and download
 * progress.
 */
namespace GalvaRia.Interface.Update
{
    public sealed record UpdateFlowSnapshot(
        UpdateFlowState State,
        string? Version = null,
        string? Message = null);

    public readonly record struct UpdateDownloadProgress(
        double Fraction,
        long BytesPerSecond);
}
