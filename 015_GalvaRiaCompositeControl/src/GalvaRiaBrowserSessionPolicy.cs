namespace GalvaRia.CompositeControl;

using System.Net;

/// <summary>
/// Describes how an embedded browser window should prepare its WebView session before returning control to the owner.
/// </summary>
/// <param name="Profile">A process-stable session key used to isolate browser websites.</param>
/// <param name="Cookies">Cookies to preload before navigation when no async provider is supplied.</param>
/// <param name="PrepareCookiesAsync">An optional provider used to fetch cookies before navigation.</param>
/// <param name="OwnerCancellation">Cancels the browser cookie preparation when the caller closes the window or abandons the init request.</param>
public sealed record GalvaRiaBrowserSessionPolicy(
        GalvaRiaBrowserSessionProfile Profile,
        IReadOnlyList<Cookie>? Cookies = null,
        Func<CancellationToken, Task<IReadOnlyList<Cookie>>>? PrepareCookiesAsync = null,
        CancellationToken OwnerCancellation = default);
