/*
 * Hosts the feedback web page in an embedded browser view and restyles it to the app theme by
 * injecting a stylesheet script. AiFeedbackPage listens for document-ready and theme-change events
 * only while it is attached to the visual tree. Each event runs ApplySurfaceAsync, which checks
 * the current URL with FeedbackDarkSurfacePatch.Matches and then runs the script from
 * BuildNavigationCompletedScript. A revision counter shared by these calls is written into the
 * page, so a script from an older call cannot overwrite the styles of a newer one.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages.Feature;

public sealed class AiFeedbackPage : UserControl
{
    private readonly GalvaRiaBrowserView _browser;
    /// <summary>
    /// Guards against subscribing twice and makes ApplySurfaceAsync do nothing after detach.
    /// </summary>
    private bool _isAttached;
    /// <summary>
    /// Increases once for each injected script, and the page keeps the highest value it has seen.
    /// </summary>
    private int _surfaceRevision;

    public AiFeedbackPage()
    {
        _browser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            HttpEndpoints.Resolve(UrlType.FeedBackUrl),
            "反馈",
            "AiWorkspace",
            "UserFeedback"));
        Content = new AiPageFrame("反馈", _browser, null, false);
        // An exception here would escape the async event handler, so it is caught and only its
        // type name is logged.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                if (_isAttached) return;
                _isAttached = true;
                _browser.DocumentReady += OnDocumentReady;
                ThemeManager.Current.ThemeChanged += OnThemeChanged;
                // Styling is applied on attach as well, covering a document that finished loading
                // before DocumentReady was subscribed.
                await ApplySurfaceAsync(_browser);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[AiFeedback] Apply surface on attach failed: {ex.GetType().Name}");
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing on detach lets the page attach again later and stops
            // ThemeManager.Current from calling into a page that is not shown.
            if (!_isAttached) return;
            _isAttached = false;
            _browser.DocumentReady -= OnDocumentReady;
            ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        };
    }

    private async void OnDocumentReady(object? sender, EventArgs e)
    {
        try
        {
            if (sender is GalvaRiaBrowserView browser)
                await ApplySurfaceAsync(browser);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AiFeedback] Apply surface after navigation failed: {ex.GetType().Name}");
        }
    }

    private async void OnThemeChanged(object? sender, EventArgs e)
    {
        try
        {
            await ApplySurfaceAsync(_browser);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AiFeedback] Apply surface after theme change failed: {ex.GetType().Name}");
        }
    }

    private async Task ApplySurfaceAsync(GalvaRiaBrowserView browser)
    {
        // A relative or unparsable CurrentUrl, a detached page, or a URL outside the feedback path
        // each skip injection without using a revision.
        if (!_isAttached || !Uri.TryCreate(browser.CurrentUrl, UriKind.Absolute, out var uri)) return;
        var patch = new FeedbackDarkSurfacePatch();
        if (!patch.Matches(uri)) return;
        // Interlocked gives each call a distinct, rising number. If script 2 runs in the page
        // before script 1, script 1 sees the stored 2, returns, and leaves the newer styles in
        // place.
        var revision = Interlocked.Increment(ref _surfaceRevision);
        await browser.ExecuteScriptAsync(patch.BuildNavigationCompletedScript(revision));
    }
}

/// <summary>
/// 把 feedback 页面的背景与配色替换为当前主题 Token。
/// 仅匹配反馈地址同源下的 /feedback/ 路径。
/// </summary>
internal sealed class FeedbackDarkSurfacePatch : CalreVioWebPagePatch
{
    public string Name => "ai-feedback.dark-surface";

    /// <summary>
    /// Needs the same scheme and authority as the resolved feedback URL, plus a path starting with
    /// /feedback/, compared case-sensitively. An unparsable feedback URL matches nothing.
    /// </summary>
    public bool Matches(Uri uri)
    {
        if (uri == null) return false;
        if (!Uri.TryCreate(HttpEndpoints.Resolve(UrlType.FeedBackUrl), UriKind.Absolute, out var origin)) return false;
        return uri.Scheme == origin.Scheme
            && uri.Authority == origin.Authority
            && uri.AbsolutePath.StartsWith("/feedback/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Revision 0 yields to any style already stored with a positive revision.
    /// </summary>
    public string BuildNavigationCompletedScript() => BuildNavigationCompletedScript(0);

    public string BuildNavigationCompletedScript(int revision)
    {
        // Moves a leading alpha pair to the end for CSS, so "#FF1E1E1E" becomes "#1E1E1EFF".
        // Strings of any other length pass through unchanged.
        static string Css(string color)
            => color.Length == 9 ? $"#{color[3..]}{color.Substring(1, 2)}" : color;

        var surface = Themes.Brushes["Brush.SurfaceSecondary"].ToString()!;
        var textPrimary = Themes.Brushes["Brush.TextPrimary"].ToString()!;
        var textSecondary = Themes.Brushes["Brush.TextSecondary"].ToString()!;
        var border = Themes.Brushes["Brush.Border12"].ToString()!;
        var borderActive = Themes.Brushes["Brush.BorderActive"].ToString()!;
        var textBrand = Themes.Brushes["Brush.TextBrand"].ToString()!;
        // The CSS color-scheme is "light" for light theme ids and "dark" otherwise.
        var colorScheme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "light" : "dark";
        // If the feedback URL does not parse, the origin is empty, which never equals a real page
        // origin, so the script returns at once.
        var expectedOrigin = Uri.TryCreate(HttpEndpoints.Resolve(UrlType.FeedBackUrl), UriKind.Absolute, out var origin)
            ? origin.GetLeftPart(UriPartial.Authority)
            : string.Empty;

        // Every rule carries !important so it overrides the page's own styles. The rules make
        // containers transparent and set inputs, borders and text to the theme colours.
        var exactCss =
            $"html,body,#app{{background:transparent!important;color:{Css(textPrimary)}!important;color-scheme:{colorScheme}!important}}"
          + $"#app .home,#app .content,#app .form-item,#app .label__body,#app .radio-box,#app .uploaders-box,#app .footer{{background-color:transparent!important}}"
          + $"#app .content{{border-bottom-color:transparent!important;color:{Css(textPrimary)}!important}}"
          + $"#app .home,#app .footer,#app .count{{color:{Css(textPrimary)}!important}}"
          + $"#app .custom-text,#app .custom-textarea{{background-color:{Css(surface)}!important;border-color:{Css(border)}!important}}"
          + $"#app .custom-text.focus,#app .custom-textarea.focus{{border-color:{Css(borderActive)}!important}}"
          + $"#app .radio-box .radio{{border-color:{Css(border)}!important}}"
          + $"#app .radio-box .radio.actived,#app .radio-box .radio:hover{{border-color:{Css(borderActive)}!important;color:{Css(textBrand)}!important}}"
          + $"#app .custom-upload.dashed,#app .custom-upload.normal{{border-color:{Css(border)}!important}}"
          + $"#app textarea,#app input:not([type=file]),#app select{{background-color:{Css(surface)}!important;color:{Css(textPrimary)}!important;border-color:{Css(border)}!important}}"
          + $"#app input::placeholder,#app textarea::placeholder{{color:{Css(textSecondary)}!important}}";

        // Inside the page, the script checks origin and path again and reuses one style element by
        // id, so repeated runs replace its text rather than adding elements.
        // JsonSerializer.Serialize turns the origin and the CSS into quoted, escaped JavaScript
        // string literals.
        return "(function()"
            + "{"
            + $"if(window.location.origin!=={JsonSerializer.Serialize(expectedOrigin)}||!window.location.pathname.startsWith('/feedback/'))return;"
            + $"var revision={revision.ToString(CultureInfo.InvariantCulture)};"
            + "var style=document.getElementById('galvaria-feedback-surface');"
            + "if(style&&Number(style.dataset.revision||0)>revision)return;"
            + "if(!style){style=document.createElement('style');style.id='galvaria-feedback-surface';document.head.appendChild(style);}"
            + $"style.dataset.revision=String(revision);style.textContent={JsonSerializer.Serialize(exactCss)};"
            + "})();";
    }
}
