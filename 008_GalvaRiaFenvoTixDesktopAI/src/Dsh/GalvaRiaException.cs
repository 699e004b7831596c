namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// A quote request failure that says whether it timed out, was cancelled or asked for something
/// the quote service does not support, so host APIs can answer each with its own code.
/// </summary>
internal sealed class GalvaRiaException(string message, bool isTimeout = false, bool isCancelled = false,
    bool isUnsupported = false, Exception? inner = null) : Exception(message, inner)
{
    public bool IsTimeout { get; } = isTimeout;

    public bool IsCancelled { get; } = isCancelled;

    public bool IsUnsupported { get; } = isUnsupported;
}
