using System.Net;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Which browser data store a session uses. Default is first, so an unset profile shares the
/// default store.
/// </summary>
public enum GalvaRiaBrowserSessionProfile
{
    Default,
    /// <summary>A private store that is dropped with the view.</summary>
    Ephemeral,
    /// <summary>An isolated store that is filled with the policy's cookies before navigation.</summary>
    CookieSeeded
}

/// <summary>
/// Lifetime states of <see cref="GalvaRiaBrowserSession"/>. Created is first, the state before the
/// adapter exists; Failed and Invalidated are final.
/// </summary>
public enum GalvaRiaBrowserSessionState
{
    Created,
    Preparing,
    Ready,
    Failed,
    Invalidated
}

/// <summary>
/// Cookie store of the native web view, as used by <see cref="GalvaRiaBrowserSession"/>.
/// </summary>
internal interface CalreVioBrowserCookieStore
{
    void AddOrUpdateCookie(Cookie cookie);

    void DeleteCookie(Cookie cookie);

    Task<IReadOnlyList<Cookie>> GetCookiesAsync();
}

/// <summary>
/// Decision on a page's camera or microphone request. Deny is first, so an unset decision denies.
/// </summary>
public enum GalvaRiaWebMediaCaptureDecision
{
    Deny,
    Allow,
    /// <summary>Leaves the choice to the web engine's own prompt.</summary>
    Prompt
}

/// <summary>
/// A page's request for media capture, handed to <see cref="GalvaRiaBrowserOptions.DecideMediaCapture"/>.
/// </summary>
/// <param name="Origin">Origin of the requesting page.</param>
/// <param name="Camera">Whether the camera is requested.</param>
/// <param name="Microphone">Whether the microphone is requested.</param>
public sealed record GalvaRiaWebMediaCaptureRequest(Uri? Origin, bool Camera, bool Microphone);

/// <summary>
/// Reported through <see cref="GalvaRiaBrowserOptions.OnContentRecovery"/> when the view has to
/// recover its web content, for example after the content process ended.
/// </summary>
/// <param name="Url">The page that was shown when recovery started.</param>
/// <param name="Reason">Why the content was recovered.</param>
public sealed record GalvaRiaWebContentRecoveryEvent(string? Url, string Reason);

/// <summary>
/// Status of a script run in the page.
/// </summary>
public enum GalvaRiaWebScriptExecutionStatus
{
    /// <summary>The script was handed to the page.</summary>
    Delivered,
    /// <summary>The script ran in the page and returned.</summary>
    Completed,
    /// <summary>The script cannot run now, for example before the page is ready; a retry may succeed.</summary>
    TransientFailure,
    /// <summary>The script can never run in this view, for example after it was disposed.</summary>
    PermanentFailure
}
