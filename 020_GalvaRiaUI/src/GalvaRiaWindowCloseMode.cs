namespace GalvaRia.UI;

/// <summary>
/// Controls whether closing a GalvaRia window disposes it or hides it for reuse.
/// </summary>
public enum GalvaRiaWindowCloseMode
{
    /// <summary>
    /// Default. Closing the window disposes it and invokes the Avalonia Closed flow.
    /// </summary>
    Dispose = 0,

    /// <summary>
    /// Closing the window hides it. Call Show() later to reopen the same instance.
    /// </summary>
    Hide = 1,
}
