/*
 * Embeds a community web page as a clipped browser view on an overlay canvas above the main
 * browser, opens popup and image-preview child windows for it, opens a separate billing window,
 * and places registered plugin-site browsers in the same overlay. Requests arrive as JSON payloads
 * on the UI thread through ExecuteAsync or PluginSites.ExecutePluginAsync. Each request checks the
 * root's epoch and liveness, awaits asynchronous work such as cookies, viewport size or session
 * preparation, and then rechecks everything inside a caller-supplied commit callback before it
 * touches any control. Every view and window owns a CancellationTokenSource whose cancellation
 * posts a close that unhooks handlers, disposes the view and detaches it. Plugin sites add a
 * registry, a registration version and per-site placement sequence numbers, so that placements
 * which finish after a newer request are rejected.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Net;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Holds at most one embedded community entry (_entry) and at most one billing window (_billing).
/// Requests are serialized by _serial, while RevokeEpoch, Reset and Dispose may arrive from other
/// threads and defer their UI work through OnUi.
/// </summary>
internal sealed class HostControlExternalSite : IDisposable
{
    /// <summary>
    /// Start page of the embedded view built by Create.
    /// </summary>
    internal const string ForumUrl = "https://community.stockportal.example/lgt/discover_circle/index.html#/community-circle?circleCode=o1rken";
    /// <summary>
    /// OpenBillingAsync appends the request's action string to this base, after its trailing
    /// fragment marker, to form the page it opens.
    /// </summary>
    private const string BillingUrl = "https://billing.stockportal.example/charge/aitransferstationfront/html/index.html#/";
    /// <summary>
    /// Returns the current root lease, or null when there is none. ExecuteAsync reads it once per
    /// request and rejects the request unless its epoch matches.
    /// </summary>
    private readonly Func<HostControlExternalSiteRoot?> _root;
    private readonly IHostControlCookie _cookie;
    /// <summary>
    /// Reads a browser's page viewport size in the same units as the request bounds. TryPlace
    /// divides by this size, so a zero or non-finite size makes placement fail.
    /// </summary>
    private readonly Func<Control, CancellationToken, Task<Size>> _readViewport;
    /// <summary>
    /// Single-permit gate, so one request's awaits never interleave with another's. It is taken
    /// after payload validation and released in ExecuteAsync's finally.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Optional handlers for stock and external links. Without _openStock a stock link always shows
    /// a failure notice, and without _openExternal ExplorerHelper.TryOpenUrl is used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>>? _openStock;
    private readonly Func<string, bool>? _openExternal;
    private Entry? _entry;
    /// <summary>
    /// An int so that Dispose can set it once with Interlocked.Exchange and other threads can read
    /// it with Volatile.Read.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Theme used for the user agent of views created later. SetTheme updates it even when no entry
    /// exists.
    /// </summary>
    private bool _dark;
    private BillingWindow? _billing;

    public HostControlExternalSite(
        Func<HostControlExternalSiteRoot?> root,
        IHostControlCookie cookie,
        Func<Control, CancellationToken, Task<Size>> readViewport,
        Func<string, CancellationToken, Task<bool>>? openStock = null,
        Func<string, bool>? openExternal = null)
    {
        _root = root;
        _cookie = cookie;
        _readViewport = readViewport;
        _openStock = openStock;
        _openExternal = openExternal;
        // Any supported theme other than "light" counts as dark.
        _dark = HostControlTheme.Current().Supported != "light";
    }
    internal GalvaRiaBrowserView? View => _entry?.View;
    /// <summary>
    /// When set, awaited with each newly created view before its session preparation is awaited.
    /// </summary>
    internal Func<GalvaRiaBrowserView, Task>? PrepareStoreForTest { get; set; }

    /// <summary>
    /// Runs one community or billing request. commit executes a step and returns its result, and
    /// every change to controls happens inside such a step, wrapped by Gate. Results are either a
    /// payload or an error code: BadRequest for an invalid payload or missing identity, and
    /// Unavailable for a stale lease, disposal, an unready session or layout that changed while
    /// awaiting.
    /// </summary>
    internal async Task<HostControlDataResult> ExecuteAsync(
        JsonElement p, long epoch, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        // The method reads and writes _entry and controls without locks, so it must run on the UI
        // thread.
        Dispatcher.UIThread.VerifyAccess();
        // Validation happens before the semaphore, so a malformed payload never waits behind
        // another request.
        if (!HostControlExternalSiteContract.Validate(p))
            return new(null, HostControlErrorCode.BadRequest);
        await _serial.WaitAsync(token);
        try
        {
            // Covers cancellation that arrives just after the semaphore was acquired.
            token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref _disposed) != 0)
                return new(null, HostControlErrorCode.Unavailable);
            var lease = _root();
            // The lease must belong to the epoch of this request, still be live, have an
            // uncancelled owner token and an owner control that is visible. Otherwise nothing is
            // changed.
            if (lease is null || lease.Epoch != epoch || !lease.IsLive() || lease.OwnerCancellation.IsCancellationRequested || !lease.Owner.IsVisible)
                return new(null, HostControlErrorCode.Unavailable);
            // Every mutation goes through Gate, which repeats the token, lease and disposal checks
            // inside commit at the moment the step runs, because each await before it may have let
            // the lease or this object go away. A cancelled token throws out of the step instead
            // of returning a result.
            HostControlDataResult Gate(Func<HostControlDataResult> step) => commit(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!lease!.IsLive() || lease.OwnerCancellation.IsCancellationRequested || Volatile.Read(ref _disposed) != 0)
                    return new(null, HostControlErrorCode.Unavailable);
                return step();
            });
            // An empty step used as a preflight, so a commit that already fails stops the request
            // before the stale entry below is closed.
            if (Gate(static () => new(new { }, null)).Error is { } preflight)
                return new(null, preflight);
            var stale = _entry;
            // An entry built for an older epoch or for a different overlay canvas cannot be
            // repositioned, so it is closed and a new one is created further down.
            if (stale is not null && (stale.Root.Epoch != epoch || !ReferenceEquals(stale.Root.Overlay, lease.Overlay)))
                Close(stale);

            var action = p.GetProperty("action").GetString();
            // Every billing request, whatever its action, goes to OpenBillingAsync, which uses the
            // action as the page name.
            if (p.GetProperty("site").GetString() == "billing")
                return await OpenBillingAsync(lease, action!, Gate, token);
            // Hiding needs no identity, so it is handled before the cookie fetch.
            if (action == "hide")
                return Gate(() =>
                {
                    var existing = _entry;
                    if (existing is not null) Hide(existing);
                    return Result();
                });
            // WaitAsync(token) ends the wait on cancellation even if GetAsync itself does not
            // observe the token.
            var identity = await _cookie.GetAsync(lease.AccountKey, token).WaitAsync(token);
            // Repeats the commit check after the await, because the lease may have died during the
            // fetch.
            if (Gate(static () => new(new { }, null)).Error is { } missing)
                return new(null, missing);
            // Without a usable identity, any existing entry is closed rather than left shown. The
            // error reported is the identity's own, or BadRequest when only the payload is
            // missing.
            if (identity.Error is not null || identity.Payload is null)
            {
                if (_entry is { } failed) Close(failed);
                return new(null, identity.Error ?? HostControlErrorCode.BadRequest);
            }
            if (action == "theme")
                return Gate(() => { SetTheme(p.GetProperty("dark").GetBoolean()); return Result(); });
            // Reload and the user page both need an entry whose browser session is already Ready.
            // The user id is escaped into the query string, so characters such as '&' cannot add
            // parameters.
            if (action is "reload" or "user-center")
            {
                var existing = _entry;
                if (existing is null || existing.View.SessionState != GalvaRiaBrowserSessionState.Ready)
                    return new(null, HostControlErrorCode.Unavailable);
                var target = "https://community.stockportal.example/lgt/user_page/?userid=" + Uri.EscapeDataString(identity.Payload.UserId) + "#/";
                return Gate(() =>
                {
                    if (action == "reload") existing.View.Reload();
                    else Observe(OpenPopupAsync(existing, target, false), "user-center");
                    return Result();
                });
            }
            var bounds = p.GetProperty("bounds");
            // Bounds are in page coordinates of the main browser and are scaled to the overlay by
            // TryPlace.
            var css = new Rect(bounds.GetProperty("x").GetDouble(), bounds.GetProperty("y").GetDouble(),
                bounds.GetProperty("width").GetDouble(), bounds.GetProperty("height").GetDouble());
            // A zero width or height is a hide request: the entry is kept alive but made
            // invisible.
            if (css.Width == 0 || css.Height == 0)
                return Gate(() =>
                {
                    var existing = _entry;
                    if (existing is not null) Hide(existing);
                    return Result();
                });
            var viewport = await _readViewport(lease.MainBrowser, token).WaitAsync(token);
            if (Gate(static () => new(new { }, null)).Error is { } layout)
                return new(null, layout);
            // TranslatePoint returns null when the main browser and overlay share no visual tree,
            // which TryPlace cannot place, so the request is Unavailable.
            var origin = lease.MainBrowser.TranslatePoint(default, lease.Overlay);
            if (origin is not { } po || !TryPlace(
                    css, viewport, lease.MainBrowser.Bounds.Size, po, lease.Overlay.Bounds.Size,
                    out var full, out var clipped))
                return new(null, HostControlErrorCode.Unavailable);

            // The element lies entirely outside the main browser or overlay after clipping, so the
            // entry is hidden rather than given an empty size.
            if (clipped.Width <= 0 || clipped.Height <= 0)
                return Gate(() =>
                {
                    var existing = _entry;
                    if (existing is not null) Hide(existing);
                    return Result();
                });

            if (_entry is null)
            {
                // Only a show-type action creates the entry. A bounds update with no entry reports
                // Unavailable instead of creating one.
                if (action == "bounds") return new(null, HostControlErrorCode.Unavailable);
                Entry? created = null;
                // The entry is created and placed invisibly (visible false) inside the commit, so
                // the native view gets its size while its session prepares. created is assigned
                // only if the commit runs the step.
                var before = Gate(() =>
                {
                    created = Create(lease);
                    _entry = created;
                    Place(created, full, clipped, false);
                    return new(new { }, null);
                });
                if (before.Error is not null)
                    return before;
                var entry = created!;
                try
                {
                    // If the request is cancelled while waiting below, a posted close tears down
                    // the half-made entry, but only while it is still the current one.
                    using var closed = token.Register(() => Dispatcher.UIThread.Post(() =>
                    {
                        if (ReferenceEquals(_entry, entry)) Close(entry);
                    }));
                    if (PrepareStoreForTest is { } prepareStore)
                        await prepareStore(entry.View).WaitAsync(token);
                    // Waits up to eight seconds for the session's cookies to be installed. Any
                    // state other than Ready closes the entry.
                    if (await entry.View.SessionPreparation.WaitAsync(TimeSpan.FromSeconds(8), token) != GalvaRiaBrowserSessionState.Ready)
                    {
                        Close(entry);
                        return new(null, HostControlErrorCode.Unavailable);
                    }
                    var shown = Gate(() =>
                    {
                        if (!ReferenceEquals(_entry, entry))
                            return new(null, HostControlErrorCode.Unavailable);
                        // The main browser must not have moved or resized since creation.
                        // Otherwise the saved rectangles are stale and the entry is closed, so a
                        // later request can place it afresh.
                        if (lease.MainBrowser.TranslatePoint(default, lease.Overlay) != origin ||
                            lease.MainBrowser.Bounds.Size != entry.BrowserBounds.Size)
                        {
                            Close(entry);
                            return new(null, HostControlErrorCode.Unavailable);
                        }
                        Place(entry, full, clipped, true);
                        return Result();
                    });
                    // Whatever error the final commit reports, the invisible entry is closed
                    // rather than left in the overlay.
                    if (shown.Error is not null) Close(entry);
                    return shown;
                }
                catch
                {
                    // Any exception, including cancellation from WaitAsync, closes the new entry
                    // before propagating.
                    Close(entry);
                    throw;
                }
            }
            // An existing entry is repositioned and shown. If its session fell out of Ready it is
            // closed, and the next request creates a new one.
            return Gate(() =>
            {
                var current = _entry!;
                if (current.View.SessionState != GalvaRiaBrowserSessionState.Ready)
                {
                    Close(current);
                    return new(null, HostControlErrorCode.Unavailable);
                }
                Place(current, full, clipped, true);
                return Result();
            });
        }
        finally { _serial.Release(); }
    }

    /// <summary>
    /// Builds the embedded view inside a clipping canvas and border, adds the border to the overlay
    /// and hooks layout and cancellation. Its owner token is linked to the lease's owner token, so
    /// cancelling the lease also cancels the entry.
    /// </summary>
    private Entry Create(HostControlExternalSiteRoot lease)
    {
        var owner = CancellationTokenSource.CreateLinkedTokenSource(lease.OwnerCancellation);
        GalvaRiaBrowserView? view = null;
        try
        {
            // current stays null until the Entry exists, so the browser's navigation callbacks
            // treat the view as not current and refuse navigation until then.
            Entry? current = null;
            view = CreateBrowser(lease, owner, ForumUrl, false, () => current);
            AutomationProperties.SetAutomationId(view, "supercode-community-forum");
            var content = new FxCanvas();
            content.ClipToBounds = true;
            content.Children.Add(view);
            // The slot is the clipped window onto the view; Place sets its size to the clip
            // rectangle and offsets the view inside it. It takes no input until Place shows it.
            var slot = new FxBorder();
            slot.ClipToBounds = true;
            slot.Child = content;
            slot.IsHitTestVisible = false;
            var entry = new Entry(lease, owner, view, slot, content);
            current = entry;
            // On every layout pass of the main browser the entry is closed if the lease died, or
            // hidden if the browser's bounds or origin differ from those recorded by Place. It
            // stays hidden until a new bounds request repositions it.
            entry.Layout = (_, _) =>
            {
                if (!lease.IsLive() || owner.IsCancellationRequested)
                    Close(entry);
                else
                {
                    var origin = lease.MainBrowser.TranslatePoint(default, lease.Overlay);
                    if (entry.BrowserBounds != lease.MainBrowser.Bounds || origin != entry.Origin)
                        Hide(entry);
                }
            };
            lease.MainBrowser.LayoutUpdated += entry.Layout;
            lease.Overlay.Children.Add(slot);
            // Cancellation can fire on any thread, so the close is posted to the UI thread.
            entry.Cancellation = owner.Token.Register(() => Dispatcher.UIThread.Post(() => Close(entry)));
            return entry;
        }
        catch
        {
            // Undoes the partial construction. The slot may already be in the overlay if a later
            // step threw.
            view?.Dispose();
            owner.Cancel();
            owner.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts only absolute http or https URIs without user info whose host equals one of the
    /// three listed roots, or ends with a dot followed by one of them. For a root r, "a.r" matches
    /// but "ar" does not. Comparison is case-insensitive on the IDN host.
    /// </summary>
    internal static bool IsTrusted(Uri uri)
    {
        return uri.IsAbsoluteUri
            && uri.UserInfo.Length == 0
            && uri.Scheme is "https" or "http"
            && new[] { "stockportal.example", "staticcdn.example", "quotehub.example" }.Any(root =>
                uri.IdnHost.Equals(root, StringComparison.OrdinalIgnoreCase)
                || uri.IdnHost.EndsWith("." + root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns a "name=value; name=value" string into cookies. Each pair is split at its first '=',
    /// so values may contain '='. An entry with no '=' or an empty name, or a repeated name,
    /// throws. Every pair is issued for both listed domains with path "/", so "a=1; b=2" yields
    /// four cookies. An empty string yields none.
    /// </summary>
    internal static IReadOnlyList<Cookie> CreateCookies(HostControlCookiePayload payload)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in payload.Cookie.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = part.IndexOf('=');
            if (split <= 0 || !values.TryAdd(part[..split].Trim(), part[(split + 1)..].Trim()))
                throw new InvalidOperationException("Invalid native cookie fields.");
        }
        return new[] { "user.staticcdn.example", ".stockportal.example" }
            .SelectMany(domain => values.Select(pair => new Cookie(pair.Key, pair.Value, "/", domain)))
            .ToArray();
    }

    /// <summary>
    /// Maps a rectangle in page coordinates to overlay coordinates. It scales by the ratio of
    /// browser size to viewport size and offsets by the browser's origin in the overlay. full is
    /// the whole mapped rectangle, and clip is that rectangle intersected with the browser and then
    /// with the overlay. Returns false for any non-finite value, negative bounds size, or
    /// non-positive viewport, browser or overlay size. A zero bounds width or height is accepted.
    /// </summary>
    internal static bool TryPlace(
        Rect css, Size viewport, Size browser, Point origin, Size parent,
        out Rect full, out Rect clip)
    {
        full = clip = default;
        if (!double.IsFinite(css.X) || !double.IsFinite(css.Y) ||
            !double.IsFinite(css.Width) || !double.IsFinite(css.Height) ||
            css.Width < 0 || css.Height < 0 ||
            !double.IsFinite(viewport.Width) || !double.IsFinite(viewport.Height) ||
            viewport.Width <= 0 || viewport.Height <= 0 ||
            !double.IsFinite(browser.Width) || !double.IsFinite(browser.Height) ||
            browser.Width <= 0 || browser.Height <= 0 ||
            !double.IsFinite(parent.Width) || !double.IsFinite(parent.Height) ||
            parent.Width <= 0 || parent.Height <= 0 ||
            !double.IsFinite(origin.X) || !double.IsFinite(origin.Y))
            return false;
        // Example: bounds (100, 50, 200, 100), viewport 1000x500, browser 500x250, origin (10,
        // 20). The scale is 0.5 on both axes, so full becomes (60, 45, 100, 50).
        full = new(origin.X + css.X * browser.Width / viewport.Width,
            origin.Y + css.Y * browser.Height / viewport.Height,
            css.Width * browser.Width / viewport.Width,
            css.Height * browser.Height / viewport.Height);
        var browserRect = new Rect(origin, browser);
        var intersection = full.Intersect(browserRect);
        // Callers treat a zero or negative clip width or height as nothing to show.
        clip = intersection.Intersect(new Rect(parent));
        return true;
    }

    /// <summary>
    /// Positions the slot at the clip rectangle and the view at the full rectangle relative to the
    /// slot. For example, with full.X 60 and clip.X 80 the view sits at -20 inside the slot, which
    /// cuts off its leftmost 20 units. It records the browser bounds and origin that the layout
    /// handler compares against.
    /// </summary>
    private void Place(Entry e, Rect full, Rect clip, bool visible)
    {
        e.BrowserBounds = e.Root.MainBrowser.Bounds;
        e.Origin = e.Root.MainBrowser.TranslatePoint(default, e.Root.Overlay) ?? default;
        Canvas.SetLeft(e.Slot, clip.X);
        Canvas.SetTop(e.Slot, clip.Y);
        e.Slot.Width = clip.Width;
        e.Slot.Height = clip.Height;
        Canvas.SetLeft(e.View, full.X - clip.X);
        Canvas.SetTop(e.View, full.Y - clip.Y);
        e.View.Width = full.Width;
        e.View.Height = full.Height;
        // An invisible placement still lays out the view. Opacity 0, no hit testing, no focus and
        // native focus suppression keep it from being seen or typed into.
        e.Slot.Opacity = visible ? 1 : 0;
        e.Slot.IsHitTestVisible = visible;
        e.View.Focusable = visible;
        if (visible)
        {
            e.HiddenFocus?.Dispose();
            e.HiddenFocus = null;
        }
        else
            e.HiddenFocus ??= e.View.SuppressNativeFocus("external-site-hidden");
        // Always visible here, even when invisible by opacity, so that a slot hidden by Hide is
        // laid out again.
        e.Slot.IsVisible = true;
    }
    /// <summary>
    /// Hides the entry while keeping it and its session. Native focus suppression is added only if
    /// none is already held.
    /// </summary>
    private static void Hide(Entry e)
    {
        e.Slot.IsVisible = false;
        e.Slot.IsHitTestVisible = false;
        e.View.Focusable = false;
        e.HiddenFocus ??= e.View.SuppressNativeFocus("external-site-hidden");
    }

    /// <summary>
    /// Reports the entry as displayed only when its slot is both visible and hit-testable, so an
    /// entry placed invisibly while preparing reports false.
    /// </summary>
    private HostControlDataResult Result() => new(new HostControlExternalSiteResult(true,
        _entry?.Slot.IsVisible == true && _entry.Slot.IsHitTestVisible), null);
    /// <summary>
    /// Tears down an entry once; the Closed flag makes repeated calls from cancellation, layout and
    /// requests harmless. The registration is removed before the owner is cancelled so that
    /// cancelling does not post another close. Cancelling the owner also cancels the popups' linked
    /// tokens before they are closed directly. The finally still detaches the slot and disposes the
    /// owner if the view's disposal throws.
    /// </summary>
    private void Close(Entry e)
    {
        if (e.Closed) return;
        e.Closed = true;
        if (ReferenceEquals(_entry, e)) _entry = null;
        e.Cancellation.Unregister();
        e.Root.MainBrowser.LayoutUpdated -= e.Layout;
        e.Owner.Cancel();
        var popup = e.Popup;
        if (popup is not null) ClosePopup(e, popup);
        var image = e.Image;
        if (image is not null) ClosePopup(e, image);
        e.HiddenFocus?.Dispose();
        e.HiddenFocus = null;
        try { e.View.Dispose(); }
        finally
        {
            e.Root.Overlay.Children.Remove(e.Slot);
            e.Owner.Dispose();
        }
    }
    /// <summary>
    /// Callable from any thread. The owner is cancelled at once so that pending waits end, and the
    /// close then runs on the UI thread. Only an entry from the given epoch is affected; the
    /// billing window is checked against the same epoch.
    /// </summary>
    internal void RevokeEpoch(long epoch)
    {
        RevokeBilling(epoch);
        var entry = Volatile.Read(ref _entry);
        if (entry is null || entry.Root.Epoch != epoch) return;
        CancelOwner(entry);
        OnUi(() => Close(entry));
    }
    /// <summary>
    /// Like RevokeEpoch but without an epoch filter: the billing window and any entry are torn
    /// down.
    /// </summary>
    internal void Reset()
    {
        RevokeBilling(null);
        var entry = Volatile.Read(ref _entry);
        if (entry is null) return;
        CancelOwner(entry);
        OnUi(() => Close(entry));
    }
    /// <summary>
    /// A close on the UI thread may already have disposed the owner, in which case Cancel throws
    /// ObjectDisposedException, which is ignored.
    /// </summary>
    private static void CancelOwner(Entry entry)
    {
        try { entry.Owner.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    private void RevokeBilling(long? epoch)
    {
        var entry = Volatile.Read(ref _billing);
        // A null epoch matches any billing window; otherwise only one from that epoch is revoked.
        if (entry is null || epoch is { } expected && entry.Root.Epoch != expected) return;
        try { entry.Owner.Cancel(); }
        catch (ObjectDisposedException) { }
        OnUi(() => CloseBilling(entry));
    }
    /// <summary>
    /// Runs the action at once when already on the UI thread, otherwise posts it. Exceptions are
    /// logged instead of escaping, because these cleanups run from cancellation callbacks and
    /// posted work with no caller to report to.
    /// </summary>
    private static void OnUi(Action action)
    {
        void Invoke()
        {
            try { action(); }
            catch (Exception) { LogHelper.Quote.LogWarn("[host-control] external-site cleanup unavailable"); }
        }
        if (Dispatcher.UIThread.CheckAccess())
            Invoke();
        else
            Dispatcher.UIThread.Post(Invoke);
    }
    public void Dispose()
    {
        // Only the first call resets; afterwards ExecuteAsync returns Unavailable.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) Reset();
    }

    /// <summary>
    /// Opens or reuses the billing window for the given page. A reused window navigates and
    /// activates inside one commit. A new one is created invisible, shown owned by the lease's
    /// owner, and made opaque and activated only after its session becomes Ready within eight
    /// seconds.
    /// </summary>
    private async Task<HostControlDataResult> OpenBillingAsync(
        HostControlExternalSiteRoot lease, string page,
        Func<Func<HostControlDataResult>, HostControlDataResult> gate, CancellationToken token)
    {
        var existing = _billing;
        // A window from another epoch, another owner control, a dead lease or a cancelled owner is
        // closed, so the check below finds no window and a new one is created.
        if (existing is not null && (existing.Root.Epoch != lease.Epoch || !ReferenceEquals(existing.Root.Owner, lease.Owner) ||
            !existing.Root.IsLive() || existing.Owner.IsCancellationRequested))
            CloseBilling(existing);
        var targetUrl = BillingUrl + page;
        existing = _billing;
        if (existing is not null && !existing.Closed)
        {
            return gate(() =>
            {
                existing.View.Navigate(targetUrl);
                existing.Window.Activate();
                return new(new HostControlExternalSiteResult(true, true), null);
            });
        }
        var owner = CancellationTokenSource.CreateLinkedTokenSource(lease.OwnerCancellation);
        GalvaRiaBrowserView? view = null;
        GalvaRiaWindow? window = null;
        BillingWindow? entry = null;
        try
        {
            var url = new Uri(targetUrl);
            // On macOS the policy comes from CreateMacBillingNavigationPolicy. Elsewhere
            // navigation is limited to https on the billing page's own host and port, and requests
            // for a new window are refused.
            var navigation = OperatingSystem.IsMacOS()
                ? CreateMacBillingNavigationPolicy(url, () => lease.IsLive() && !owner.IsCancellationRequested)
                : new GalvaRiaBrowserNavigationPolicy(url, _ => { },
                    target => target.Scheme == Uri.UriSchemeHttps && target.IdnHost == url.IdnHost && target.Port == url.Port,
                    (target, newWindow) => !newWindow && target.Scheme == Uri.UriSchemeHttps && target.IdnHost == url.IdnHost && target.Port == url.Port);
            view = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                targetUrl, "智能助手积分", "AIBilling", null,
                0, 0, 0, 0, GalvaRiaBrowserSurfaceStyle.Default, GalvaRiaDiscoverySkinMode.Auto,
                GalvaRiaWebBridgeMode.None, true, true, null, null, false, null,
                SessionPolicy: new(GalvaRiaBrowserSessionProfile.Ephemeral, null, async ct =>
                {
                    var identity = await _cookie.GetAsync(lease.AccountKey, ct).WaitAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    if (!lease.IsLive() || identity.Error is not null || identity.Payload is null)
                        throw new InvalidOperationException("Billing authentication unavailable.");
                    return CreateCookies(identity.Payload);
                }, owner.Token),
                NavigationPolicy: navigation));
            view.Focusable = false;
            // Starts transparent and not activated, so the window appears only once the session is
            // ready.
            window = new GalvaRiaWindow("智能助手积分", view, 1100, 760, true,
                GalvaRiaWindowCloseMode.Dispose, true, true)
            { Opacity = 0, ShowActivated = false, MinWidth = 360, MinHeight = 480 };
            AutomationProperties.SetAutomationId(window, "supercode-billing-usage");
            entry = new(lease, owner, window, view);
            var captured = entry;
            // A window closed by the user removes the billing entry through CloseBilling, which
            // also unhooks this handler.
            void Remove(object? a, EventArgs b) => CloseBilling(captured);
            entry.ClosedHandler = Remove;
            window.Closed += Remove;
            entry.Cancellation = owner.Token.Register(() => OnUi(() => CloseBilling(captured)));
            // _billing is set and the window shown only if the commit runs this step, so a failing
            // commit leaves no window registered.
            var opened = gate(() => { _billing = captured; window.Show(lease.Owner); return new(new { }, null); });
            if (opened.Error is not null) { CloseBilling(entry); return opened; }
            // After the wait the window may have been closed by the user or revoked, so both are
            // checked along with the session state.
            if (await view.SessionPreparation.WaitAsync(TimeSpan.FromSeconds(8), token) != GalvaRiaBrowserSessionState.Ready ||
                entry.Closed || owner.IsCancellationRequested)
            {
                CloseBilling(entry);
                return new(null, HostControlErrorCode.Unavailable);
            }
            var shown = gate(() =>
            {
                if (!ReferenceEquals(_billing, captured) || captured.Closed)
                    return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
                view.Focusable = true;
                window.Opacity = 1;
                window.Show();
                window.Activate();
                return new(new HostControlExternalSiteResult(true, true), null);
            });
            if (shown.Error is not null) CloseBilling(entry);
            return shown;
        }
        catch
        {
            // Once the entry exists, CloseBilling releases everything. Before that, the pieces
            // made so far are released one by one.
            if (entry is not null)
                CloseBilling(entry);
            else
            {
                view?.Dispose();
                window?.Close();
                owner.Cancel();
                owner.Dispose();
            }
            throw;
        }
    }

    internal static GalvaRiaBrowserNavigationPolicy CreateMacBillingNavigationPolicy(Uri billingPage, Func<bool> isCurrent)
        => GalvaRiaBrowserNavigationPolicy.CreatePublicOriginWithSubframes(billingPage, isCurrent);

    /// <summary>
    /// Tears down a billing window once, in the same order as Close: registration first, so that
    /// cancelling the owner does not post a second close. The Closed handler is removed before
    /// Window.Close, so closing does not call back here. The window is closed and the owner
    /// disposed even if disposing the view throws.
    /// </summary>
    private void CloseBilling(BillingWindow entry)
    {
        if (entry.Closed) return;
        entry.Closed = true;
        if (ReferenceEquals(_billing, entry)) _billing = null;
        entry.Cancellation.Unregister();
        entry.Window.Closed -= entry.ClosedHandler;
        entry.Owner.Cancel();
        try { entry.View.Dispose(); }
        finally { entry.Window.Close(); entry.Owner.Dispose(); }
    }

    internal Window? PopupWindow => _entry?.Popup?.Window;
    internal Window? ImageWindow => _entry?.Image?.Window;
    internal GalvaRiaBrowserView? PopupView => _entry?.Popup?.View;
    internal GalvaRiaBrowserView? ImageView => _entry?.Image?.View;

    /// <summary>
    /// An entry counts as live only while it is the current _entry, not closed, this object not
    /// disposed, neither its own owner token nor the lease's owner token cancelled, and its lease
    /// still live.
    /// </summary>
    private bool IsLive(Entry e)
        => !e.Closed && ReferenceEquals(_entry, e) && Volatile.Read(ref _disposed) == 0
           && !e.Owner.IsCancellationRequested && e.Root.IsLive() && !e.Root.OwnerCancellation.IsCancellationRequested;

    /// <summary>
    /// Creates a community browser for the embedded entry, a popup or an image preview. entry is
    /// read at call time, so every callback checks IsCurrent against whatever entry is current when
    /// it fires.
    /// </summary>
    private GalvaRiaBrowserView CreateBrowser(
        HostControlExternalSiteRoot lease, CancellationTokenSource owner, string url, bool popup, Func<Entry?> entry,
        bool image = false)
    {
        // Assigned after CreateView returns; callbacks that fire before that see null and do
        // nothing.
        GalvaRiaBrowserView? view = null;
        bool IsCurrent()
        {
            var current = entry();
            return current is not null && IsLive(current) && !owner.IsCancellationRequested;
        }
        // IsTrusted is passed as the policy's host predicate, and the last delegate decides each
        // navigation.
        var navigation = new GalvaRiaBrowserNavigationPolicy(new Uri(url), _ => { },
            IsTrusted,
            (target, newWindow) =>
            {
                // Views of an entry that is no longer live refuse every navigation.
                if (!IsCurrent()) return false;
                // An image preview may only reload its own URL in the same window.
                if (image) return !newWindow && target.AbsoluteUri == url;
                // Only an Allow decision lets the navigation proceed in place. Every other
                // decision refuses it and is carried out later on the UI thread, after IsCurrent
                // is checked again.
                var decision = HostControlExternalSitePolicy.Decide(target, popup, newWindow);
                if (decision.Action == CommunityNavigationAction.Allow) return true;
                Dispatcher.UIThread.Post(() =>
                {
                    if (!IsCurrent() || view is null || entry() is not { } current) return;
                    switch (decision.Action)
                    {
                        case CommunityNavigationAction.Popup: Observe(OpenPopupAsync(current, decision.Target), "popup"); break;
                        case CommunityNavigationAction.SameWindow: view.Navigate(decision.Target); break;
                        case CommunityNavigationAction.External: Observe(OpenExternalAsync(current, decision.Target), "external"); break;
                        case CommunityNavigationAction.Stock: Observe(OpenStockAsync(current, view, decision.Target), "stock"); break;
                        case CommunityNavigationAction.Unsupported: Notice(view, "暂不支持"); break;
                    }
                });
                return false;
            });
        // Community and image views share the user agent derived from _dark and the ephemeral
        // cookie session below. Image views get neither the page bridge nor the file picker.
        view = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            url, image ? "图片预览" : "社区", "AICommunity",
            UserAgent: HostControlExternalSitePolicy.UserAgent(null, _dark),
            CapturePopupWindows: false, NavigationPolicy: navigation,
            SessionPolicy: new(GalvaRiaBrowserSessionProfile.Ephemeral, null, async ct =>
            {
                ct.ThrowIfCancellationRequested();
                // A dead lease cancels preparation before any cookie fetch.
                if (!lease.IsLive()) throw new OperationCanceledException(ct);
                var identity = await _cookie.GetAsync(lease.AccountKey, ct).WaitAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (!lease.IsLive() || identity.Error is not null || identity.Payload is null)
                    throw new InvalidOperationException("Native forum authentication unavailable.");
                return CreateCookies(identity.Payload);
            }, owner.Token),
            PageBridgeFactory: image ? null : new Func<GalvaRiaWebPageBridge>(() => new HostControlExternalSiteBridge(
                IsCurrent,
                images => entry() is { } current ? OpenImagesAsync(current, images) : Task.FromResult(false),
                () =>
                {
                    // The back action goes back in history when possible. A popup with no history
                    // left closes itself, but only if it is still the entry's popup.
                    if (!IsCurrent()) return;
                    if (view!.CanGoBack) view.GoBack();
                    else if (popup)
                    {
                        var current = entry()!;
                        if (current.Popup is { } child && ReferenceEquals(child.View, view)) ClosePopup(current, child);
                    }
                },
                message => { if (IsCurrent()) Notice(view!, message); }, popup)),
            PickWebFiles: image ? null : (window, multiple) =>
            {
                // The file picker opens only for a live view whose current page is https on the
                // exact community host with a path starting with "/lgt/". Otherwise an empty list
                // is returned without opening a dialog.
                if (!IsCurrent() ||
                    !window.StorageProvider.CanOpen || !Uri.TryCreate(view?.CurrentUrl, UriKind.Absolute, out var page) ||
                    page.Scheme != Uri.UriSchemeHttps || page.IdnHost != "community.stockportal.example" || !page.AbsolutePath.StartsWith("/lgt/", StringComparison.Ordinal))
                    return Task.FromResult<IReadOnlyList<IStorageFile>>([]);
                return window.StorageProvider.OpenFilePickerAsync(new()
                {
                    Title = "选择社区图片",
                    AllowMultiple = multiple,
                    FileTypeFilter = [FilePickerFileTypes.ImageAll]
                });
            }));
        return view;
    }
    internal Task<bool> OpenPopupForTestAsync(string url)
    {
        return _entry is { } entry ? OpenPopupAsync(entry, url) : Task.FromResult(false);
    }

    internal Task<bool> OpenImagesForTestAsync(CommunityImages images)
    {
        return _entry is { } entry ? OpenImagesAsync(entry, images) : Task.FromResult(false);
    }

    /// <summary>
    /// Accepts 1 to 50 image URLs and an index inside the list. Every URL must be absolute https
    /// and pass IsTrusted, otherwise nothing opens. Only the URL at the index is shown: with three
    /// images, index 3 is rejected and index 2 opens the third.
    /// </summary>
    private Task<bool> OpenImagesAsync(Entry e, CommunityImages images)
    {
        if (images.Images.Count is < 1 or > 50 || images.Index < 0 || images.Index >= images.Images.Count
            || images.Images.Any(static raw => !Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps || !IsTrusted(uri)))
            return Task.FromResult(false);
        return OpenPopupAsync(e, images.Images[images.Index], true);
    }

    /// <summary>
    /// Opens or reuses the popup or image window of an entry, then shows it once its session is
    /// Ready. Returns false when the entry is not live, the target is rejected, preparation fails
    /// or is cancelled, or a newer call for the same window took over. On other exceptions the
    /// window is closed and the exception rethrown.
    /// </summary>
    private async Task<bool> OpenPopupAsync(Entry e, string target, bool image = false)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!IsLive(e) || !Uri.TryCreate(target, UriKind.Absolute, out var uri) || !IsTrusted(uri)) return false;
        var child = image ? e.Image : e.Popup;
        // An image preview shows one image, so a different target replaces the window rather than
        // reusing it.
        if (image && child is not null && child.Target != target)
        {
            ClosePopup(e, child);
            child = null;
        }
        var opening = child is null;
        if (child is null)
        {
            // Linked to the entry's owner, so closing the entry cancels the popup too.
            var owner = CancellationTokenSource.CreateLinkedTokenSource(e.Owner.Token);
            GalvaRiaBrowserView? popup = null;
            GalvaRiaWindow? window = null;
            try
            {
                popup = CreateBrowser(e.Root, owner, target, true, () => e, image);
                popup.Focusable = false;
                var root = new FxGrid();
                if (!image)
                {
                    root.RowDefinitions.Add(new(GridLength.Auto));
                    root.RowDefinitions.Add(new(GridLength.Star));
                    var back = new FxButton { Content = "返回" };
                    // The back button steps back in the popup's history, or closes the window when
                    // there is none.
                    back.Click += (_, _) =>
                    {
                        if (popup.CanGoBack) popup.GoBack();
                        else window?.Close();
                    };
                    root.Children.Add(back);
                    Grid.SetRow(popup, 1);
                }
                root.Children.Add(popup);
                window = new GalvaRiaWindow(image ? "图片预览" : "社区", root, image ? 960 : 700, 760, true,
                    GalvaRiaWindowCloseMode.Dispose, true, true)
                { Opacity = 0, ShowActivated = false, MinWidth = 360, MinHeight = 480 };
                AutomationProperties.SetAutomationId(window, image ? "supercode-community-image" : "supercode-community-popup");
                child = new Popup(window, popup, owner, image) { Target = target };
                if (image) e.Image = child;
                else e.Popup = child;
                var captured = child;
                // A window closed by the user releases the popup through ClosePopup, which also
                // unhooks this handler.
                void Remove(object? _, EventArgs __) => ClosePopup(e, captured);
                child.ClosedHandler = Remove;
                window.Closed += Remove;
                child.Cancellation = owner.Token.Register(() => OnUi(() => ClosePopup(e, captured)));
                window.Show(e.Root.Owner);
            }
            catch
            {
                // Before the Popup object exists the pieces are released one by one; afterwards
                // ClosePopup releases them all.
                if (child is null)
                {
                    popup?.Dispose();
                    window?.Close();
                    owner.Cancel();
                    owner.Dispose();
                }
                else ClosePopup(e, child);
                throw;
            }
        }
        var registeredChild = child;
        // Each call bumps the revision, and only the call whose revision is still current after
        // the await shows the window. Example: call A sets revision 1 and waits, call B sets
        // revision 2, A resumes, sees 1 != 2 and returns false, and B navigates and shows.
        var revision = ++registeredChild.Revision;
        child.Target = target;
        try
        {
            // The hook runs only when this call created the window.
            if (opening && PrepareStoreForTest is { } prepareStore)
                await prepareStore(child.View).WaitAsync(child.Owner.Token);
            var state = await child.View.SessionPreparation.WaitAsync(TimeSpan.FromSeconds(8), child.Owner.Token);
            if (!IsLive(e) || child.Closed || child.Owner.IsCancellationRequested || state != GalvaRiaBrowserSessionState.Ready)
            {
                ClosePopup(e, child);
                return false;
            }
            if (revision != child.Revision) return false;
            if (image)
            {
                // The image window displays a generated HTML document for the target instead of
                // navigating to the image URL. A refusal closes the window.
                if (!child.View.DisplayHtmlDocument(HostControlExternalSitePatch.ImageDocument(target), uri))
                {
                    ClosePopup(e, child);
                    return false;
                }
            }
            else if (child.View.CurrentUrl != target) child.View.Navigate(target);
            child.View.Focusable = true;
            child.Window.Opacity = 1;
            child.Window.Show();
            child.Window.Activate();
            return true;
        }
        catch (OperationCanceledException)
        {
            ClosePopup(e, child);
            return false;
        }
        catch
        {
            ClosePopup(e, child);
            throw;
        }
    }

    /// <summary>
    /// Closes a popup or image window once and clears the entry's reference to it. The handler is
    /// removed before Window.Close, and the finally runs even if disposing the view throws.
    /// </summary>
    private void ClosePopup(Entry e, Popup child)
    {
        if (child.Closed) return;
        child.Closed = true;
        if (ReferenceEquals(e.Popup, child)) e.Popup = null;
        if (ReferenceEquals(e.Image, child)) e.Image = null;
        child.Cancellation.Unregister();
        child.Window.Closed -= child.ClosedHandler;
        child.Owner.Cancel();
        try { child.View.Dispose(); }
        finally { child.Window.Close(); child.Owner.Dispose(); }
    }

    /// <summary>
    /// Stores the theme even with no live entry, so views created later use it. For a live entry,
    /// all three possible views get the new user agent. The main and popup views are reloaded only
    /// when the theme actually changed; the image view is never reloaded.
    /// </summary>
    internal void SetTheme(bool dark)
    {
        Dispatcher.UIThread.VerifyAccess();
        var changed = _dark != dark;
        _dark = dark;
        var entry = _entry;
        if (entry is null || !IsLive(entry)) return;
        foreach (var view in new[] { entry.View, entry.Popup?.View, entry.Image?.View })
        {
            if (view is null) continue;
            view.SetUserAgent(HostControlExternalSitePolicy.UserAgent(view.UserAgent, dark));
            if (!changed || ReferenceEquals(view, entry.Image?.View)) continue;
            view.Reload();
        }
    }

    private static void Notice(GalvaRiaBrowserView view, string message)
    {
        // Shows the message by running a script in the page; failures are only logged.
        Observe(view.ExecuteScriptAsync(HostControlExternalSitePatch.Notice(message)), "notice");
    }

    private async Task OpenExternalAsync(Entry e, string url)
    {
        // Runs on the thread pool under the entry's owner token. If the token is already cancelled
        // the delegate never runs and the resulting cancellation is ignored by Observe.
        await Task.Run(() =>
        {
            if (e.Owner.IsCancellationRequested || !e.Root.IsLive()) return;
            (_openExternal ?? (value => ExplorerHelper.TryOpenUrl(value, out _))).Invoke(url);
        }, e.Owner.Token);
    }

    /// <summary>
    /// A missing _openStock handler counts as a failure. The notice is shown only if the entry is
    /// still live after the await.
    /// </summary>
    private async Task OpenStockAsync(Entry e, GalvaRiaBrowserView view, string code)
    {
        if (!IsLive(e)) return;
        var opened = _openStock is not null && await _openStock(code, e.Owner.Token);
        if (IsLive(e) && !opened) Notice(view, "跳转个股失败");
    }
    /// <summary>
    /// Starts observing without waiting: cancellation is ignored and any other failure is logged
    /// with the operation name.
    /// </summary>
    private static void Observe(Task task, string operation) => _ = ObserveCoreAsync(task, operation);

    private static async Task ObserveCoreAsync(Task task, string operation)
    {
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception) { LogHelper.Quote.LogWarn("[host-control] community " + operation + " unavailable"); }
    }

    /// <summary>
    /// State of the single billing window. Closed makes CloseBilling idempotent, and ClosedHandler
    /// is kept so that it can be removed from the window before closing it.
    /// </summary>
    private sealed class BillingWindow
    {
        internal readonly HostControlExternalSiteRoot Root;
        internal readonly CancellationTokenSource Owner;
        internal readonly GalvaRiaWindow Window;
        internal readonly GalvaRiaBrowserView View;
        internal CancellationTokenRegistration Cancellation;
        internal EventHandler? ClosedHandler;
        internal bool Closed;

        public BillingWindow(HostControlExternalSiteRoot root, CancellationTokenSource owner, GalvaRiaWindow window, GalvaRiaBrowserView view)
        {
            Root = root;
            Owner = owner;
            Window = window;
            View = view;
        }
    }

    /// <summary>
    /// Abstracts a plugin-site browser so that PluginSites can run with the native browser or with
    /// one supplied through its constructor. PrepareAsync returns an error code or null.
    /// StopNavigation returns whether the next show must reload. PlaceAboveMain reports whether the
    /// browser could be stacked above the main browser.
    /// </summary>
    internal sealed record PluginBrowser(
        Control Control,
        Func<CancellationToken, Task<HostControlErrorCode?>> PrepareAsync,
        Func<bool> IsReady,
        Func<IDisposable> SuppressFocus,
        Action Reload,
        Func<bool> StopNavigation,
        Action<bool> SetTheme,
        Func<ValueTask> ReleaseAsync,
        Func<Control, bool> PlaceAboveMain);

    /// <summary>
    /// Hosts registered plugin sites over the main browser for the current account launch.
    /// Reconcile replaces the set of registrations when the registration version changes, and every
    /// other action targets one site. Placement is two-phase: measure and create inside a commit,
    /// await preparation, then recheck and attach inside a second commit. Placement sequence
    /// numbers, the registration version and the epoch reject placements that finished after newer
    /// requests or account changes.
    /// </summary>
    internal sealed class PluginSites : IDisposable
    {
        private readonly HostControlPluginSiteRegistry<PluginView> _registry;
        /// <summary>
        /// Current registrations keyed by site id, replaced wholesale by Reconcile and cleared by
        /// ResetPresentations.
        /// </summary>
        private Dictionary<string, PluginRegistration> _sites = new(StringComparer.Ordinal);
        private Func<Canvas?> _overlay;
        private Func<Control?> _mainBrowser;
        private Func<Control, CancellationToken, Task<Size>> _readViewport;
        private Func<Uri, CancellationToken, Func<bool>, PluginBrowser?>? _createBrowser;
        private readonly Action<Action>? _postLifecycle;
        private Launch? _launch;
        /// <summary>
        /// Account epoch of the latest launch or account end. It only grows: older epochs are
        /// ignored.
        /// </summary>
        private long _epoch;
        /// <summary>
        /// Registration version last accepted by Reconcile; reset to 0 with the presentations.
        /// </summary>
        private long _version;
        /// <summary>
        /// Incremented for each show request, so a larger value means a later show.
        /// GetDisplayedRegistration compares against it.
        /// </summary>
        private long _showSequence;
        private int _disposed;
        /// <summary>
        /// Chain of pending asynchronous browser releases, returned by PrepareShutdownAsync so that
        /// shutdown can wait for them.
        /// </summary>
        private Task _pendingNativeRelease = Task.CompletedTask;

        public PluginSites(
            Func<Canvas?> overlay,
            Func<Control?> mainBrowser,
            Func<Control, CancellationToken, Task<Size>> readViewport,
            Func<Uri, CancellationToken, Func<bool>, PluginBrowser?>? createBrowser = null,
            Action<Action>? postLifecycle = null)
        {
            _overlay = overlay;
            _mainBrowser = mainBrowser;
            _readViewport = readViewport;
            _createBrowser = createBrowser;
            _postLifecycle = postLifecycle;
            // The registry posts its work to the UI thread and parks a view through the callback
            // given here.
            _registry = new(
                action => Dispatcher.UIThread.Post(action),
                static view => view.Park(), null);
        }

        internal static TimeSpan TakeoverTimeout => HostControlPluginSiteRegistry<PluginView>.TakeoverTimeout;

        /// <summary>
        /// Raised with the epoch after Reconcile accepts a new registration version.
        /// </summary>
        internal event Action<long>? Reconciled;

        internal HostControlPluginSiteRegistry<PluginView>.Registration? GetRegistration(
            long epoch, string site)
        {
            Dispatcher.UIThread.VerifyAccess();
            // Registrations are only visible for the current epoch while the launch is live.
            return epoch == _epoch && _launch?.IsLive == true
                && _sites.TryGetValue(site, out var registration)
                ? registration.Registration : null;
        }

        /// <summary>
        /// Snapshot of the current show sequence and of every site that has a pending show, a view
        /// being prepared, or a view that wants display. GetDisplayedRegistration uses it as the
        /// before-state.
        /// </summary>
        internal PresentationBaseline ObservePresentation()
        {
            Dispatcher.UIThread.VerifyAccess();
            var active = new HashSet<string>(StringComparer.Ordinal);
            foreach (var site in _sites.Values)
                if (site.ShowPending || site.Preparing is not null ||
                    site.View is { WantsDisplay: true })
                    active.Add(site.Registration.Site);
            return new(_showSequence, active);
        }

        /// <summary>
        /// Returns the one registration that became displayed after the baseline, or null. No site
        /// may have a pending show or a view in preparation, exactly one may want display, that one
        /// must be visible, its last show must be newer than the baseline, and it must not have
        /// been active in the baseline. Example: baseline sequence 4 with active site a; site b
        /// later shown with sequence 5 and visible returns b, while a displayed site a returns
        /// null.
        /// </summary>
        internal HostControlPluginSiteRegistry<PluginView>.Registration? GetDisplayedRegistration(
            long epoch, PresentationBaseline baseline)
        {
            Dispatcher.UIThread.VerifyAccess();
            if (epoch != _epoch || _launch is not { IsLive: true }) return null;
            PluginRegistration? displayed = null;
            foreach (var site in _sites.Values)
            {
                if (site.ShowPending || site.Preparing is not null) return null;
                if (site.View is not { WantsDisplay: true }) continue;
                if (displayed is not null) return null;
                displayed = site;
            }
            return displayed is { View: { Visible: true } } &&
                displayed.LastShowSequence > baseline.ShowSequence &&
                !baseline.ActiveSites.Contains(displayed.Registration.Site)
                    ? displayed.Registration
                    : null;
        }

        internal sealed record PresentationBaseline(long ShowSequence, HashSet<string> ActiveSites);

        /// <summary>
        /// Accepts only a launch with an account key and an epoch above the current one, whose
        /// isCurrent check still passes. The previous launch is revoked and all sites are reset
        /// before the registry restarts for the new account and epoch.
        /// </summary>
        internal void PrepareLaunch(HostControlLaunchIdentity identity, Func<bool> isCurrent)
        {
            Dispatcher.UIThread.VerifyAccess();
            if (Volatile.Read(ref _disposed) != 0 || identity.AccountKey is not { } key ||
                identity.AccountEpoch <= _epoch || !isCurrent()) return;
            _launch?.Revoke();
            // Views retired while resetting are handed to this Retirement scope, which ends with
            // the using.
            using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
            ResetPresentations(retirement);
            _epoch = identity.AccountEpoch;
            _registry.Restart(key, _epoch);
            Volatile.Write(ref _launch, new(identity, isCurrent));
        }

        /// <summary>
        /// Callable from any thread: the launch is revoked immediately. Placement invalidation is
        /// posted and skipped if another launch has replaced this one in the meantime.
        /// </summary>
        internal void RevokeEpoch(long epoch)
        {
            var launch = Volatile.Read(ref _launch);
            if (launch?.Identity.AccountEpoch != epoch) return;
            launch.Revoke();
            PostLifecycle(() =>
            {
                if (!ReferenceEquals(_launch, launch)) return;
                using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                foreach (var site in _sites.Values)
                    InvalidatePlacement(site, retirement);
            });
        }

        /// <summary>
        /// Runs on the UI thread and applies only to an epoch above the current one. It clears the
        /// launch and all sites and leaves the registry with no account at the new epoch.
        /// </summary>
        internal void EndAccount(long epoch)
        {
            OnUi(() =>
            {
                if (epoch <= _epoch || Volatile.Read(ref _disposed) != 0) return;
                _launch?.Revoke();
                Volatile.Write(ref _launch, null);
                using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                ResetPresentations(retirement);
                _epoch = epoch;
                _registry.SetAccount(null, epoch);
            });
        }

        /// <summary>
        /// Invalidates every site's placement and hides its view, so that any in-flight placement
        /// fails its sequence check.
        /// </summary>
        internal void DetachMainBrowser()
        {
            Dispatcher.UIThread.VerifyAccess();
            using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
            foreach (var site in _sites.Values)
            {
                InvalidatePlacement(site, retirement);
                site.View?.Hide();
            }
        }

        /// <summary>
        /// Only the first call revokes the launch and releases everything on the UI thread.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Volatile.Read(ref _launch)?.Revoke();
            OnUi(ReleaseOnUi);
        }

        /// <summary>
        /// Synchronous form of Dispose for the UI thread. It returns the pending native releases so
        /// that shutdown can await them.
        /// </summary>
        internal Task PrepareShutdownAsync()
        {
            Dispatcher.UIThread.VerifyAccess();
            Interlocked.Exchange(ref _disposed, 1);
            ReleaseOnUi();
            return _pendingNativeRelease;
        }

        private void ReleaseOnUi()
        {
            Volatile.Write(ref _launch, null);
            using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
            ResetPresentations(retirement);
            _registry.Dispose();
        }

        /// <summary>
        /// A completed-successfully chain is replaced by the new release. An unfinished or failed
        /// one is combined with WhenAll, so its outcome is kept in the returned task.
        /// </summary>
        private void ReleaseBrowser(PluginBrowser browser)
        {
            var release = browser.ReleaseAsync().AsTask();
            _pendingNativeRelease = _pendingNativeRelease.IsCompletedSuccessfully
                ? release
                : Task.WhenAll(_pendingNativeRelease, release);
        }

        /// <summary>
        /// Runs one plugin-site request. Revalidated wraps commit and maps a changed epoch to
        /// StaleEpoch, a cancelled token to Cancelled, and disposal, a dead launch or a missing
        /// overlay to Unavailable. Every state change happens inside it.
        /// </summary>
        internal async Task<HostControlDataResult> ExecutePluginAsync(
            JsonElement payload,
            long epoch,
            Func<Func<HostControlDataResult>, HostControlDataResult> commit,
            CancellationToken token)
        {
            Dispatcher.UIThread.VerifyAccess();
            if (!HostControlPlatformContract.Validate("external-site.plugin", payload, out var contractError))
                return Failed(contractError);
            HostControlDataResult Revalidated(Func<HostControlDataResult> action)
            {
                return commit(() =>
                {
                    if (epoch != _epoch)
                        return Failed(HostControlErrorCode.StaleEpoch);
                    if (token.IsCancellationRequested)
                        return Failed(HostControlErrorCode.Cancelled);
                    if (Volatile.Read(ref _disposed) != 0 || _launch is not { IsLive: true } || _overlay() is null)
                        return Failed(HostControlErrorCode.Unavailable);
                    return action();
                });
            }

            var action = payload.GetProperty("action").GetString();
            // Reconcile runs entirely inside one commit, with its own Retirement scope.
            if (action == "reconcile")
            {
                using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                return Revalidated(() => Reconcile(payload, epoch, retirement));
            }
            var siteId = payload.GetProperty("site").GetString();
            var registrationId = payload.GetProperty("registrationId").GetString();
            // Only show and bounds carry bounds; other actions use an empty rectangle.
            var css = action is "show" or "bounds" ? ReadBounds(payload.GetProperty("bounds")) : default;
            PlacementIntent? intent = null;
            {
                using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                var checkedIntent = Revalidated(() =>
                {
                    var lookup = Lookup(epoch, siteId!, registrationId!, out var state);
                    if (lookup is { } error)
                        return Failed(error);
                    var site = state!;
                    switch (action)
                    {
                        // The theme is stored on the site, so a view created later picks it up in
                        // CreateView. It is also applied to the shown view, or else to the view in
                        // preparation.
                        case "theme":
                            site.Dark = payload.GetProperty("dark").GetBoolean();
                            (site.View ?? site.Preparing)?.ApplyTheme(site.Dark.Value);
                            return DisplayResult(site.View);
                        case "reload":
                        {
                            var reloadView = site.View;
                            if (reloadView is not { IsReady: true })
                                return Failed(HostControlErrorCode.Unavailable);
                            reloadView.Reload();
                            return DisplayResult(reloadView);
                        }
                        // Hide bumps the placement sequence so that any in-flight placement fails,
                        // and clears the view's wish to be displayed.
                        case "hide":
                            InvalidatePlacement(site, retirement);
                            site.View?.Hide();
                            return DisplayResult(site.View);
                    }

                    var show = action == "show";
                    // Empty bounds: show hides the view and clears its wish to be displayed, while
                    // bounds only suspends it so that a later bounds request can bring it back.
                    if (css.Width == 0 || css.Height == 0)
                    {
                        InvalidatePlacement(site, retirement);
                        if (show) site.View?.Hide(); else site.View?.SuspendDisplay();
                        return DisplayResult(site.View);
                    }
                    var browser = _mainBrowser();
                    var overlay = _overlay();
                    // A bounds update needs an existing view with no show pending; a show is
                    // accepted in any state. Both need a main browser and overlay under the same
                    // top level.
                    if (!(show || site.View is not null && !site.ShowPending)
                        || browser is null || overlay is null
                        || !IsPresentationRoot(browser, overlay))
                        return Failed(HostControlErrorCode.Unavailable);

                    // Bumping the sequence before capturing it makes this request the only one
                    // whose placement can still succeed. A show also takes the next show sequence;
                    // bounds uses 0, which PlacementIntent reads as not a show.
                    InvalidatePlacement(site, retirement);
                    site.ShowPending = show;
                    intent = new(site, _version, site.PlacementSequence, browser, overlay, site.View,
                        show ? ++_showSequence : 0);
                    return DisplayResult(site.View);
                });
                if (checkedIntent.Error is not null || intent is null)
                    return checkedIntent;
            }

            return await PlaceAsync(intent, css, epoch, Revalidated, token);
        }

        /// <summary>
        /// Asks the registry to reconcile the given registrations. Only when the version differs
        /// from the current one, the site map is rebuilt: a site keeps its state object when the
        /// registry returns the same registration, gets a new one otherwise, and takes the view the
        /// registry holds for it.
        /// </summary>
        private HostControlDataResult Reconcile(
            JsonElement payload,
            long epoch,
            HostControlPluginSiteRegistry<PluginView>.Retirement retirement)
        {
            var version = payload.GetProperty("registrationVersion").GetInt64();
            var registrations = new List<HostControlPluginSiteRegistry<PluginView>.Registration>();
            foreach (var site in payload.GetProperty("sites").EnumerateArray())
                registrations.Add(new(site.GetProperty("owner").GetString()!,
                    site.GetProperty("site").GetString()!,
                    site.GetProperty("registrationId").GetString()!,
                    site.GetProperty("url").GetString()!));
            var result = _registry.Reconcile(
                _launch!.Identity.AccountKey!, epoch, version, registrations, retirement);
            if (result.Error is { } error)
                return Failed(error);
            if (version != _version)
            {
                var next = new Dictionary<string, PluginRegistration>(StringComparer.Ordinal);
                foreach (var accepted in registrations)
                {
                    _registry.Lookup(epoch, accepted.Site, accepted.RegistrationId, out var acceptedRegistration,
                        out var view);
                    var state = _sites.TryGetValue(accepted.Site, out var old)
                        && ReferenceEquals(old.Registration, acceptedRegistration)
                        ? old : new(acceptedRegistration);
                    state.View = view;
                    if (view is not null)
                        view.Registration = state;
                    next.Add(accepted.Site, state);
                }
                // Every old site, kept ones included, has its placement invalidated, so placements
                // started under the previous version are rejected.
                foreach (var removed in _sites.Values)
                    InvalidatePlacement(removed, retirement);
                _version = version;
                _sites = next;
                Reconciled?.Invoke(epoch);
            }
            return new(new HostControlPluginExternalSiteReconcileResult(true, result.RegistrationVersion,
                result.ActiveCount), null);
        }

        /// <summary>
        /// Completes a placement captured by ExecutePluginAsync. An existing view is repositioned
        /// and, for a show or a view that wants display, raised and shown. Otherwise a new view is
        /// created hidden, prepared outside the commit, then measured again and attached to the
        /// registry before it is shown. The finally clears the pending show unless a newer request
        /// took over, and retires a candidate that never got attached.
        /// </summary>
        private async Task<HostControlDataResult> PlaceAsync(
            PlacementIntent intent,
            Rect css,
            long epoch,
            Func<Func<HostControlDataResult>, HostControlDataResult> gate,
            CancellationToken token)
        {
            PluginView? candidate = null;
            try
            {
                var viewport = await _readViewport(intent.Browser, token).WaitAsync(token);
                var measured = default(Placement);
                {
                    var checkedMeasure = gate(() =>
                    {
                        if (CheckPlacement(epoch, intent) is { } error)
                            return Failed(error);
                        // An empty clip suspends the existing view without clearing its wish to be
                        // displayed, and no new view is created.
                        if (!TryMeasure(intent, css, viewport, out measured))
                            return Failed(HostControlErrorCode.Unavailable);
                        if (measured.Clip.Width <= 0 || measured.Clip.Height <= 0)
                        {
                            intent.Existing?.SuspendDisplay();
                            return DisplayResult(intent.Existing);
                        }
                        if (intent.Existing is { } existing)
                        {
                            if (!existing.IsReady)
                                return Failed(HostControlErrorCode.Unavailable);
                            existing.Position(measured.Clip);
                            // A bounds update for a view that does not want display only moves it.
                            if (intent.Show || existing.WantsDisplay)
                            {
                                if (!existing.Browser.PlaceAboveMain(intent.Browser))
                                {
                                    existing.SuspendDisplay();
                                    return Failed(HostControlErrorCode.Unavailable);
                                }
                                Show(existing, intent, measured);
                            }
                            return DisplayResult(existing);
                        }
                        // The new view starts hidden, marked as Preparing so that
                        // IsNavigationCurrent accepts it, and is added to the overlay at the clip
                        // position.
                        candidate = CreateView(intent.Site);
                        if (candidate is null)
                            return Failed(HostControlErrorCode.Unavailable);
                        intent.Site.Preparing = candidate;
                        candidate.Position(measured.Clip);
                        intent.Overlay.Children.Add(candidate.Browser.Control);
                        return DisplayResult(null);
                    });
                    if (checkedMeasure.Error is not null || candidate is not { } created)
                        return checkedMeasure;

                    var preparationError = await created.Browser.PrepareAsync(token);
                    using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                    return gate(() =>
                    {
                        if (CheckPlacement(epoch, intent) is { } error)
                            return Failed(error);
                        // A newer request or a reset replaced or retired this candidate while it
                        // prepared.
                        if (!ReferenceEquals(intent.Site.Preparing, created))
                            return Failed(HostControlErrorCode.Cancelled);
                        if (preparationError is { } failure)
                            return Failed(failure);
                        // The layout measured after preparation must equal the first measurement
                        // in every recorded field; any movement while preparing fails the request.
                        if (!created.IsReady || !TryMeasure(intent, css, viewport, out var final) ||
                            final != measured ||
                            !created.Browser.PlaceAboveMain(intent.Browser))
                            return Failed(HostControlErrorCode.Unavailable);
                        var attachment = _registry.AttachView(
                            epoch, intent.Site.Registration, created, retirement);
                        // Preparing is cleared before the attachment result is checked, so the
                        // finally no longer treats the candidate as unattached.
                        intent.Site.Preparing = null;
                        if (attachment is { } attachmentError)
                            return Failed(attachmentError);
                        intent.Site.View = created;
                        Show(created, intent, final);
                        return DisplayResult(created);
                    });
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return gate(() => Failed(HostControlErrorCode.Cancelled));
            }
            finally
            {
                // A newer placement may already have set its own pending show, so the flag is
                // cleared only while this request's sequence is still current.
                if (intent.Site.PlacementSequence == intent.Sequence)
                    intent.Site.ShowPending = false;
                if (candidate is not null && ReferenceEquals(intent.Site.Preparing, candidate))
                {
                    intent.Site.Preparing = null;
                    using var retirement = new HostControlPluginSiteRegistry<PluginView>.Retirement();
                    retirement.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Error order: registry or site lookup error, NotFound when the site or its existing view
        /// was replaced, Conflict when the registration version changed, Cancelled when a newer
        /// placement bumped the sequence, and Unavailable when the main browser or overlay changed
        /// or no longer share a visible top level.
        /// </summary>
        private HostControlErrorCode? CheckPlacement(long epoch, PlacementIntent intent)
        {
            var registration = intent.Site.Registration;
            if (Lookup(epoch, registration.Site, registration.RegistrationId, out var state) is { } error)
                return error;
            if (!ReferenceEquals(state, intent.Site) || !ReferenceEquals(state.View, intent.Existing))
                return HostControlErrorCode.NotFound;
            if (_version != intent.Version)
                return HostControlErrorCode.Conflict;
            if (state.PlacementSequence != intent.Sequence)
                return HostControlErrorCode.Cancelled;
            var browser = _mainBrowser();
            var overlay = _overlay();
            if (!ReferenceEquals(browser, intent.Browser) ||
                !ReferenceEquals(overlay, intent.Overlay) ||
                !IsPresentationRoot(intent.Browser, intent.Overlay))
                return HostControlErrorCode.Unavailable;
            return null;
        }

        /// <summary>
        /// The registry's lookup decides first; a registration it accepts but that is missing from
        /// the site map is NotFound.
        /// </summary>
        private HostControlErrorCode? Lookup(long epoch, string siteId, string registrationId,
            out PluginRegistration? state)
        {
            state = null;
            if (_registry.Lookup(
                epoch, siteId, registrationId, out _, out _) is { } error)
                return error;
            return _sites.TryGetValue(siteId, out state)
                ? null : HostControlErrorCode.NotFound;
        }

        /// <summary>
        /// Creates and prepares a hidden view for a site, using the native browser unless one was
        /// supplied. The navigation check reads view, which is null until construction finishes, so
        /// navigation is refused until then. On failure before the view exists the token source is
        /// disposed; after that the view is disposed, which disposes the token source.
        /// </summary>
        private PluginView? CreateView(PluginRegistration site)
        {
            var owner = new CancellationTokenSource();
            PluginView? view = null;
            var ownedByView = false;
            try
            {
                var browser = (_createBrowser ?? CreateNativeBrowser)(
                    new(site.Registration.Url), owner.Token, () => IsNavigationCurrent(view));
                if (browser is null)
                    return null;
                view = new(
                    browser, owner, site, ReleaseBrowser);
                view.Prepare();
                // Uses the site's stored theme, or else treats any supported theme other than
                // "light" as dark.
                view.ApplyTheme(site.Dark ?? HostControlTheme.Current().Supported != "light");
                ownedByView = true;
                return view;
            }
            finally
            {
                if (view is null) owner.Dispose();
                else if (!ownedByView) view.Dispose();
            }
        }

        /// <summary>
        /// Navigation is allowed only while not disposed, the launch is live, the view has
        /// navigation enabled and is still the site's current or preparing view, and that site is
        /// still registered.
        /// </summary>
        private bool IsNavigationCurrent(PluginView? view)
        {
            if (Volatile.Read(ref _disposed) != 0 || _launch is not { IsLive: true } || view is not { NavigationEnabled: true })
                return false;
            var site = view.Registration;
            return Lookup(_epoch, site.Registration.Site, site.Registration.RegistrationId, out var current) is null
                   && ReferenceEquals(site, current)
                   && (ReferenceEquals(view, site.Preparing) || ReferenceEquals(view, site.View));
        }

        /// <summary>
        /// Invalidates and drops all sites and resets the version to 0, so the next reconcile with
        /// a nonzero version rebuilds the map.
        /// </summary>
        private void ResetPresentations(HostControlPluginSiteRegistry<PluginView>.Retirement retirement)
        {
            foreach (var site in _sites.Values)
                InvalidatePlacement(site, retirement);
            _sites.Clear();
            _version = 0;
        }

        private void PostLifecycle(Action action)
        {
            if (_postLifecycle is not null) _postLifecycle(action);
            else Dispatcher.UIThread.Post(action);
        }

        /// <summary>
        /// Bumps the sequence, so every intent captured earlier fails CheckPlacement, clears the
        /// pending show and hands any view in preparation to the Retirement scope.
        /// </summary>
        private static void InvalidatePlacement(
            PluginRegistration site,
            HostControlPluginSiteRegistry<PluginView>.Retirement retirement)
        {
            site.PlacementSequence++;
            site.ShowPending = false;
            if (site.Preparing is not { } preparing)
                return;
            site.Preparing = null;
            retirement.Add(preparing);
        }

        /// <summary>
        /// Both controls must be effectively visible and under the same top level.
        /// </summary>
        private static bool IsPresentationRoot(Control browser, Canvas layer)
            => browser.IsEffectivelyVisible && layer.IsEffectivelyVisible
                && TopLevel.GetTopLevel(browser) is { } root
                && ReferenceEquals(root, TopLevel.GetTopLevel(layer));

        /// <summary>
        /// Uses only TryPlace's clipped rectangle: a plugin view is sized to the visible part and
        /// not offset inside a slot. It also records the browser bounds, origin and overlay size,
        /// which the second measurement and the layout check compare.
        /// </summary>
        private static bool TryMeasure(PlacementIntent intent, Rect css, Size viewport, out Placement placement)
        {
            placement = default;
            var browserBounds = intent.Browser.Bounds;
            var overlaySize = intent.Overlay.Bounds.Size;
            if (intent.Browser.TranslatePoint(default, intent.Overlay) is not { } origin ||
                !TryPlace(css, viewport, browserBounds.Size, origin, overlaySize, out _, out var clip))
                return false;
            placement = new(browserBounds, origin, overlaySize, clip);
            return true;
        }

        private static void Show(
            PluginView view, PlacementIntent intent, Placement placement)
        {
            // The callback reports a layout change whenever visibility, the browser bounds, its
            // origin or the overlay size differ from the placement. PluginView then suspends the
            // display until a new placement.
            view.Show(intent.Browser, () =>
            {
                if (!IsPresentationRoot(intent.Browser, intent.Overlay) ||
                    intent.Browser.Bounds != placement.BrowserBounds ||
                    intent.Browser.TranslatePoint(default, intent.Overlay) != placement.Origin ||
                    intent.Overlay.Bounds.Size != placement.OverlaySize)
                    return true;
                return false;
            });
            // Only a show request updates the site's last show sequence, which
            // GetDisplayedRegistration compares with a baseline.
            if (intent.Show) intent.Site.LastShowSequence = intent.ShowSequence;
        }

        private static Rect ReadBounds(JsonElement bounds)
            => new(bounds.GetProperty("x").GetDouble(), bounds.GetProperty("y").GetDouble(),
                bounds.GetProperty("width").GetDouble(), bounds.GetProperty("height").GetDouble());

        private static PluginBrowser? CreateNativeBrowser(
            Uri uri, CancellationToken owner, Func<bool> canNavigate)
        {
            var created = HostControlPluginSiteBrowser.Create(uri, owner, canNavigate);
            if (created.View is not { } view)
                return null;
            var hasDocument = false;
            // hasDocument becomes true after the first loaded document. Until then a reload means
            // navigating to the site URL again, and stopping navigation reports that a reload is
            // needed on the next show.
            EventHandler onDocumentReady = (_, _) => hasDocument = true;
            view.DocumentReady += onDocumentReady;
            return new(
                view,
                ct => HostControlPluginSiteBrowser.WaitForPreparationAsync(view, ct),
                () => view.SessionState == GalvaRiaBrowserSessionState.Ready,
                () => view.SuppressNativeFocus("plugin-site-hidden"),
                () =>
                {
                    if (hasDocument) view.Reload();
                    else view.Navigate(uri.AbsoluteUri);
                },
                () => { view.StopNavigation(); return !hasDocument; },
                dark => view.SetUserAgent(HostControlExternalSitePolicy.UserAgent(view.UserAgent, dark)),
                () =>
                {
                    // The DocumentReady handler is removed before the view is disposed
                    // asynchronously.
                    view.DocumentReady -= onDocumentReady;
                    return view.DisposeAsync();
                },
                main => main is GalvaRiaBrowserView master && view.TryPlaceNativeViewAbove(master));
        }

        private static HostControlDataResult DisplayResult(PluginView? view)
            => new(new HostControlExternalSiteResult(true, view?.Visible == true), null);

        private static HostControlDataResult Failed(HostControlErrorCode error)
            => new(null, error);

        private sealed record PlacementIntent(
            PluginRegistration Site,
            long Version,
            long Sequence,
            Control Browser,
            Canvas Overlay,
            PluginView? Existing,
            long ShowSequence)
        {
            /// <summary>
            /// Show sequences start at 1, so 0 means a bounds update.
            /// </summary>
            internal bool Show => ShowSequence != 0;
        }

        /// <summary>
        /// A value type, so a second measurement compares equal only when every field matches.
        /// </summary>
        private readonly record struct Placement(
            Rect BrowserBounds,
            Point Origin,
            Size OverlaySize,
            Rect Clip);

        /// <summary>
        /// One account launch. Revocation is permanent and thread-safe, and IsLive also requires
        /// the caller's isCurrent check to pass at each read.
        /// </summary>
        private sealed class Launch
        {
            private readonly Func<bool> _isCurrent;
            private int _revoked;

            public Launch(HostControlLaunchIdentity identity, Func<bool> isCurrent)
            {
                _isCurrent = isCurrent;
                Identity = identity;
            }

            internal HostControlLaunchIdentity Identity { get; }

            internal bool IsLive
                => Volatile.Read(ref _revoked) == 0 && _isCurrent();

            internal void Revoke()
                => Interlocked.Exchange(ref _revoked, 1);
        }
    }

    /// <summary>
    /// Per-site presentation state: the shown view, a view being prepared, the stored theme (null
    /// until set), the placement sequence, whether a show is pending, and the sequence of the last
    /// successful show.
    /// </summary>
    internal sealed class PluginRegistration
    {
        public PluginRegistration(HostControlPluginSiteRegistry<PluginView>.Registration registration)
            => Registration = registration;

        internal long LastShowSequence { get; set; }
        internal HostControlPluginSiteRegistry<PluginView>.Registration Registration { get; }
        internal PluginView? View { get; set; }
        internal PluginView? Preparing { get; set; }
        internal bool? Dark { get; set; }
        internal long PlacementSequence { get; set; }
        internal bool ShowPending { get; set; }
    }

    /// <summary>
    /// Visibility and navigation state of one plugin browser. WantsDisplay records whether the last
    /// request wanted it shown, while SuspendDisplay hides it temporarily without clearing that.
    /// NavigationEnabled is false while parked or disposed.
    /// </summary>
    internal sealed class PluginView : IDisposable
    {
        private CancellationTokenSource _owner;
        private Action<PluginBrowser> _releaseBrowser;
        private IDisposable? _focusSuppression;
        private Control? _layoutBrowser;
        private EventHandler? _layout;
        private bool? _dark;
        private bool _reloadOnShow;
        private bool _disposed;

        public PluginView(PluginBrowser browser, CancellationTokenSource owner,
            PluginRegistration registration, Action<PluginBrowser> releaseBrowser)
        {
            _owner = owner;
            _releaseBrowser = releaseBrowser;
            Browser = browser;
            Registration = registration;
            NavigationEnabled = true;
        }

        internal PluginBrowser Browser { get; }
        internal PluginRegistration Registration { get; set; }
        internal bool NavigationEnabled { get; private set; }
        internal bool IsReady => !_disposed && Browser.IsReady();
        internal bool WantsDisplay { get; private set; }
        internal bool Visible => !_disposed && Browser.Control.IsEffectivelyVisible &&
                                 Browser.Control.IsHitTestVisible;

        /// <summary>
        /// Starts transparent, without input or focus, and with native focus suppressed until Show.
        /// </summary>
        internal void Prepare()
        {
            Browser.Control.Opacity = 0;
            Browser.Control.IsHitTestVisible = false;
            Browser.Control.Focusable = false;
            _focusSuppression = Browser.SuppressFocus();
        }

        internal void Position(Rect clip)
        {
            Canvas.SetLeft(Browser.Control, clip.X);
            Canvas.SetTop(Browser.Control, clip.Y);
            Browser.Control.Width = clip.Width;
            Browser.Control.Height = clip.Height;
        }

        /// <summary>
        /// Shows the view and watches the main browser's layout through a fresh handler, so at most
        /// one subscription exists. A reload deferred by Park or ApplyTheme runs now.
        /// </summary>
        internal void Show(Control main, Func<bool> layoutChanged)
        {
            UnsubscribeLayout();
            WantsDisplay = true;
            NavigationEnabled = true;
            Browser.Control.IsVisible = true;
            Browser.Control.Opacity = 1;
            Browser.Control.IsHitTestVisible = true;
            Browser.Control.Focusable = true;
            _focusSuppression?.Dispose();
            _focusSuppression = null;
            _layoutBrowser = main;
            _layout = (_, _) => { if (layoutChanged()) SuspendDisplay(); };
            main.LayoutUpdated += _layout;
            if (_reloadOnShow) Reload();
        }

        internal void Hide()
        {
            WantsDisplay = false;
            SuspendDisplay();
        }

        internal void SuspendDisplay()
        {
            UnsubscribeLayout();
            Browser.Control.IsVisible = false;
            Browser.Control.Opacity = 0;
            Browser.Control.IsHitTestVisible = false;
            Browser.Control.Focusable = false;
            _focusSuppression ??= Browser.SuppressFocus();
        }

        /// <summary>
        /// Disables navigation and hides the view. If stopping navigation reports that the page
        /// never loaded, the next Show reloads it.
        /// </summary>
        internal void Park()
        {
            NavigationEnabled = false;
            Hide();
            _reloadOnShow |= Browser.StopNavigation();
        }

        internal void Reload()
        {
            NavigationEnabled = true;
            _reloadOnShow = false;
            Browser.Reload();
        }

        /// <summary>
        /// The first theme only sets the browser's theme. A later change on a ready view marks it
        /// for reload, and the reload happens at once if navigation is enabled, otherwise on the
        /// next Show. Example: null to true sets no reload flag; true to false on a ready view
        /// reloads.
        /// </summary>
        internal void ApplyTheme(bool dark)
        {
            if (_dark == dark) return;
            Browser.SetTheme(dark);
            _reloadOnShow |= _dark is not null && IsReady;
            _dark = dark;
            if (_reloadOnShow && NavigationEnabled) Reload();
        }

        private void UnsubscribeLayout()
        {
            if (_layoutBrowser is not null) _layoutBrowser.LayoutUpdated -= _layout;
            _layoutBrowser = null;
            _layout = null;
        }

        /// <summary>
        /// Disposes once and disables navigation first. The finally releases the browser, removes
        /// it from its canvas, ends focus suppression and disposes the owner token even if
        /// cancelling throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            NavigationEnabled = false;
            UnsubscribeLayout();
            try
            {
                _owner.Cancel();
            }
            finally
            {
                _releaseBrowser(Browser);
                (Browser.Control.Parent as Canvas)?.Children.Remove(Browser.Control);
                _focusSuppression?.Dispose();
                _focusSuppression = null;
                _owner.Dispose();
            }
        }
    }

    /// <summary>
    /// State of the embedded entry: its lease, owner token, view, clipping slot and canvas, the
    /// layout handler to unhook, the bounds and origin recorded by Place, the token registration,
    /// and its popup and image windows.
    /// </summary>
    private sealed class Entry
    {
        internal readonly HostControlExternalSiteRoot Root;
        internal readonly CancellationTokenSource Owner;
        internal readonly GalvaRiaBrowserView View;
        internal readonly Border Slot;
        internal readonly Canvas Content;
        internal EventHandler Layout = null!;
        internal bool Closed;
        internal IDisposable? HiddenFocus;
        internal CancellationTokenRegistration Cancellation;
        internal Rect BrowserBounds;
        internal Point Origin;
        internal Popup? Popup;
        internal Popup? Image;

        public Entry(HostControlExternalSiteRoot root, CancellationTokenSource owner, GalvaRiaBrowserView view, Border slot, Canvas content)
        {
            Root = root; Owner = owner; View = view; Slot = slot; Content = content;
        }
    }

    /// <summary>
    /// State of one popup or image window. Target is the last requested URL, Revision picks the
    /// newest open request, and ClosedHandler is kept so that ClosePopup can unhook it before
    /// closing the window.
    /// </summary>
    private sealed class Popup
    {
        internal readonly GalvaRiaWindow Window;
        internal readonly GalvaRiaBrowserView View;
        internal readonly CancellationTokenSource Owner;
        internal readonly bool Image;
        internal bool Closed;
        internal string Target;
        internal long Revision;
        internal CancellationTokenRegistration Cancellation;
        internal EventHandler? ClosedHandler;

        public Popup(GalvaRiaWindow window, GalvaRiaBrowserView view, CancellationTokenSource owner, bool image)
        {
            Window = window; View = view; Owner = owner; Image = image; Target = "";
        }
    }
}
