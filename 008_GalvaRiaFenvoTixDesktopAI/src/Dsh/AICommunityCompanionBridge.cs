/*
 * Exposes a single "Community.call" handler to pages on trusted hosts, and injects a page script
 * that replaces the page's WebViewJavascriptBridge so that every page call is forwarded there.
 * Each forwarded call carries the bridge instance's random Nonce, which is baked into the script.
 * HandleAsync rejects a call unless the envelope has exactly the expected shape and that nonce. It
 * then parses the optional nested JSON and dispatches on the handler name to the owner's
 * callbacks. The file also builds the post-navigation CSS, a toast script and a standalone
 * image-preview page.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRia.CompositeControl;
using GalvaRia.Util;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// ParseImages always builds this with at least one URL and an Index clamped into the list's range.
/// </summary>
internal sealed record CommunityImages(IReadOnlyList<string> Images, int Index);

internal sealed class HostControlExternalSiteBridge(Func<bool> live,
    Func<CommunityImages, Task<bool>> displayImages, Action goBack,
    Action<string> notice, bool popup) : GalvaRiaWebPageBridge {
    internal static readonly string[] Supported = ["displayImageThumbnail", "getAppInfo", "goback", "jse_query"];
    /// <summary>
    /// This value is fresh for each bridge instance, so a page only has it if the matching patch
    /// script was injected for this bridge.
    /// </summary>
    internal readonly string Nonce = Guid.NewGuid().ToString("N");
    public override string Name => "AICommunity";
    /// <summary>
    /// Both checks apply: the owner must still be live and the host must be trusted.
    /// </summary>
    public override bool IsAllowed(Uri uri) => live() && HostControlExternalSite.IsTrusted(uri);
    public override IEnumerable<CalreVioWebPagePatch> PagePatches => [
        new HostControlExternalSitePatch(popup, Nonce)];
    /// <summary>
    /// The call is marshalled onto the Avalonia UI thread, so HandleAsync and the owner delegates
    /// it invokes run there; the awaited Task&lt;object?&gt; becomes the reply.
    /// </summary>
    public override IReadOnlyDictionary<string, Func<JsonElement?, Task<object?>>> BuildHandlers() => new Dictionary<string, Func<JsonElement?, Task<object?>>> {
        ["Community.call"] = async p => await Avalonia.Threading.Dispatcher.UIThread
            .InvokeAsync(() => HandleAsync(p))
    };

    /// <summary>
    /// Throws for a dead owner or a malformed envelope. A null return means the page callback is
    /// never invoked, because the injected script skips null or undefined responses.
    /// </summary>
    internal async Task<object?> HandleAsync(JsonElement? parameters) {
        if (!live()) throw new InvalidOperationException("Community owner unavailable.");
        // The envelope may contain only these four keys, and all of them except dataJson are
        // required. The handler must be a 1–128 character string, which matches the script slicing
        // it to 128 characters. hasCallback must be a real boolean.
        if (parameters is not { ValueKind: JsonValueKind.Object } c
            || c.EnumerateObject().Any(x => x.Name is not ("handler" or "dataJson" or "hasCallback" or "nonce"))
            || !c.TryGetProperty("nonce", out var nonce) || nonce.ValueKind != JsonValueKind.String
            || nonce.GetString() != Nonce
            || !c.TryGetProperty("handler", out var h)
            || h.ValueKind != JsonValueKind.String || h.GetString() is not { Length: > 0 and <= 128 }
            || !c.TryGetProperty("hasCallback", out var hasCallback)
            || hasCallback.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ArgumentException("Invalid community call.");
        string? handler = h.GetString();
        JsonElement? data = null;
        // A missing or null dataJson leaves data null. A non-string value or one over 8192
        // characters throws. Malformed JSON is swallowed and also leaves data null. Clone keeps
        // the element usable after the JsonDocument is disposed.
        if (c.TryGetProperty("dataJson", out var payload)
            && payload.ValueKind != JsonValueKind.Null) {
            if (payload.ValueKind != JsonValueKind.String
                || payload.GetString() is not { Length: <= 8192 } json)
                throw new ArgumentException("Invalid community data.");
            try { using JsonDocument d = JsonDocument.Parse(json); data = d.RootElement.Clone(); }
            catch (JsonException) { }
        }

        switch (handler) {
            case "displayImageThumbnail":
                CommunityImages? album = ParseImages(data);
                // An empty object is returned only when parsing succeeded and the owner accepted
                // the album; otherwise the break falls through to the unsupported notice.
                if (album is not null && await displayImages(album))
                    return new { };
                break;
            case "getAppInfo":
                // device_model is the hashed identifier from DeviceId, while ip and MAC are always
                // sent empty.
                return new
                {
                    device_model = DeviceId(),
                    device_ip = "",
                    mac_addr = "",
                    app_version = ApplicationHelper.GetExeVersion(),
                    sys_platform = "gphone"
                };
            case "jse_query":
                // A missing or non-string handlername gives null, which the ordinal,
                // case-sensitive Contains treats as absent, so the answer is "no".
                string? jseHandler = data is { ValueKind: JsonValueKind.Object } d
                    && d.TryGetProperty("handlername", out var query)
                    && query.ValueKind == JsonValueKind.String ? query.GetString() : null;
                return new
                {
                    result = Supported.Contains(jseHandler, StringComparer.Ordinal)
                        ? "yes" : "no"
                };
            case "goback":
                goBack();
                return new { };
            // These names are accepted silently: no notice is shown and, because the reply is
            // null, no callback fires.
            case "NotifyNativeEventToWeb":
            case "insuranceWebHandle":
            case "notifyWebHandleEvent":
                return null;
        }
        // Any other handler, or a failed image display, shows the notice and gets a reply only if
        // the page passed a callback.
        notice("暂不支持");
        return hasCallback.GetBoolean() ? new
        {
            result = "unsupported"
        } : null;
    }
    /// <summary>
    /// detailImages wins over originImages, but only when it is an array. Only absolute https
    /// strings on trusted hosts survive, capped at the first 50 after filtering. No survivors
    /// yields null.
    /// </summary>
    internal static CommunityImages? ParseImages(JsonElement? data) {
        if (data is not { ValueKind: JsonValueKind.Object } a) return null;
        JsonElement list = default;
        if (a.TryGetProperty("detailImages", out var detail)
                && detail.ValueKind == JsonValueKind.Array)
            list = detail;
        else if (a.TryGetProperty("originImages", out var origin)
                && origin.ValueKind == JsonValueKind.Array)
            list = origin;
        if (list.ValueKind != JsonValueKind.Array) return null;
        string[] urls = list.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString())
            .Where(x => Uri.TryCreate(x, UriKind.Absolute, out Uri? uri)
                && uri.Scheme == "https" && HostControlExternalSite.IsTrusted(uri))
            .Take(50).ToArray();
        if (urls.Length == 0) return null;
        int at = 0;
        // currentIndex may be an integral number or an integral numeric string; fractional,
        // non-finite or other values leave index 0. Clamping happens on the double before the
        // cast, so with three URLs "7" becomes 2, -4 becomes 0 and 1e20 cannot overflow.
        if (a.TryGetProperty("currentIndex", out var current)) {
            if (current.ValueKind == JsonValueKind.Number && current.TryGetDouble(out double number)
                && double.IsFinite(number) && number == Math.Truncate(number))
                at = (int)Math.Clamp(number, 0, urls.Length - 1);
            else if (current.ValueKind == JsonValueKind.String && double.TryParse(current.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number)
                && double.IsFinite(number) && number == Math.Truncate(number))
                at = (int)Math.Clamp(number, 0, urls.Length - 1);
        }
        return new(urls, at);
    }
    /// <summary>
    /// The first 32 lowercase hex characters, 128 bits of the SHA-256 of machine name and user
    /// name, give an identifier that stays stable per machine and user without exposing either
    /// name.
    /// </summary>
    private static string DeviceId() => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))
        .ToLowerInvariant()[..32];
}

internal sealed class HostControlExternalSitePatch(bool popup, string nonce) : CalreVioWebPagePatch {
    public string Name => "ai-community.carrier";
    public bool Matches(Uri uri) => uri is not null && HostControlExternalSite.IsTrusted(uri);
    /// <summary>
    /// The script runs only in the top frame, over http(s), on the listed host suffixes, and only
    /// when the host bridge exists. A window flag stops it installing twice. callHandler turns
    /// oversize data into null rather than letting the host reject the whole call, and ignores
    /// bridge errors. A capture-phase click listener adds one status hint when a short post is sent
    /// while the button is inactive, and removes that hint on the next input. The ready event fires
    /// after DOMContentLoaded so page listeners registered during parsing still receive it.
    /// </summary>
    public string BuildDocumentStartScript() => $$"""
(() => {
  if (window !== window.top || !/^https?:$/.test(location.protocol) ||
      !['10jqka.com.cn','thsi.cn','garvitia.cn'].some(h => location.hostname === h || location.hostname.endsWith('.' + h))) return;
  if (!window.__galvariaBridge || typeof window.__galvariaBridge.call !== 'function') return;
  if (window.__galvariaCommunityCarrier) return;
  window.__galvariaCommunityCarrier = true;
  window.WebViewJavascriptBridge = {
    init() {}, registerHandler() {}, registerListener() {},
    callHandler(handler, data, callback) {
      let json = null;
      try { json = typeof data === 'string' ? data : JSON.stringify(data) ?? null; } catch (_) {}
      if (json !== null && json.length > 8192) json = null;
      window.__galvariaBridge.call('Community.call', {
        nonce: '{{nonce}}', handler: typeof handler === 'string' ? handler.slice(0, 128) : '[non-string]',
        dataJson: json, hasCallback: typeof callback === 'function'
      }).then(response => {
        if (typeof callback === 'function' && response !== null && response !== undefined) callback(response);
      }).catch(() => {});
    }
  };
  // 社区发帖正文少于五个字符时，网页会静默忽略发送。保持网页校验规则并提示原因。
  if (location.hostname === 't.10jqka.com.cn' && location.pathname === '/lgt/discover_circle/index.html') {
    document.addEventListener('click', event => {
      const send = event.target?.closest?.('.publish_box-send');
      if (!send || send.classList.contains('theme-text-primary')) return;
      const composer = send.closest('.publish_box-box');
      const input = composer?.querySelector('.publish_box-input');
      if (!input || composer.querySelector('.publish_box-fileInput:disabled') || input.value.length >= 5) return;
      let hint = composer.querySelector('[data-galvaria-feedback-hint]');
      if (!hint) {
        hint = document.createElement('div');
        hint.setAttribute('data-galvaria-feedback-hint', '');
        hint.setAttribute('role', 'status');
        hint.textContent = '请输入至少 5 个字符，或添加图片。';
        input.after(hint);
        input.addEventListener('input', () => hint.remove(), { once: true });
      }
    }, true);
  }
  const ready = () => document.dispatchEvent(new Event('WebViewJavascriptBridgeReady'));
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', ready, {once:true});
  else ready();
})();
""";
    /// <summary>
    /// Popup windows hide a different element set than main windows. The style element is found by
    /// id and overwritten, so repeated navigations replace the rules instead of stacking them. The
    /// CSS is serialized into a JS string literal. On the main window's circle page, wider layout
    /// rules are appended and a resize is dispatched on the next frame.
    /// </summary>
    public string BuildNavigationCompletedScript() {
        string css = popup ? ".function_fragment{display:none!important}"
            : ".navigation,.navigation-display,.navigation-back,.navigation-more,.bar-more{display:none!important}" +
              ".circle-root .base-list-virtual-list{height:100vh!important}";
        return $$"""
(() => { if(window!==window.top) return; let s=document.getElementById('galvaria-community-header');if(!s){s=document.createElement('style');s.id='galvaria-community-header';document.head.appendChild(s);}s.textContent={{JsonHelper.SerializeObjectByModel(css)}}{{(popup ? "" : ";if(location.hostname==='t.10jqka.com.cn' && location.pathname==='/lgt/discover_circle/index.html'){s.textContent+='.circle-root .app{width:100%!important;max-width:none!important}.circle-root .publish_bottom{right:1.1428rem!important}';requestAnimationFrame(() => window.dispatchEvent(new Event('resize')));}")}}; })();
""";
    }
    /// <summary>
    /// Builds a script that shows the message as a top-centred toast for 2.5 seconds. The message
    /// is serialized rather than concatenated, and the script does nothing before a body exists.
    /// </summary>
    internal static string Notice(string message) => "(() => {" +
        $"if(!document.body)return;const n=document.createElement('div');n.textContent={JsonHelper.SerializeObjectByModel(message)};" +
        "n.setAttribute('role','status');n.style.cssText='position:fixed;top:12px;left:50%;transform:translateX(-50%);" +
        "z-index:2147483647;padding:10px 18px;background:#303236;color:white;border-radius:8px;font:14px system-ui';" +
        "document.body.append(n);setTimeout(()=>n.remove(),2500);})();";
    /// <summary>
    /// The Content-Security-Policy permits only https images and inline styles. The URL is
    /// HTML-encoded before being placed in the src attribute.
    /// </summary>
    internal static string ImageDocument(string url) => "<!doctype html><html><head><meta charset=\"utf-8\">" +
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src https:; " +
        "style-src 'unsafe-inline'\"><title>图片预览</title><style>html,body{margin:0;height:100%;background:#000;" +
        "overflow:hidden}img{display:block;width:100%;height:100%;object-fit:contain}</style></head><body>" +
        $"<img src=\"{System.Net.WebUtility.HtmlEncode(url)}\" alt=\"\">" +
        "</body></html>";
}
