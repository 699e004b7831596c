/*
 * Restyles an embedded SMS login page and adds desktop-side login feedback, plus an optional
 * agreement checkbox, by emitting one self-contained JavaScript IIFE. Matches checks the URL on
 * the host side, and the script repeats the same host and path check inside the page. Both
 * injection hooks return the identical script, so it runs at document start and again after
 * navigation. Each step is guarded by an element id or a flag on the button, so the repeat run
 * adds nothing. Colors and font sizes are read from the host resource map each time the script is
 * built, so a rebuilt script picks up the current theme.
 */
using System.Text.Json;
using System.Globalization;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 调整同花顺短信登录页在嵌入窗口内的样式，并补齐桌面端的登录反馈与协议确认。
/// </summary>
internal sealed class EmbeddedSmsLoginPatch(GalvaRiaEmbeddedSmsAgreement? agreement = null) : CalreVioWebPagePatch
{
    /// <summary>
    /// When null, no agreement row is emitted: BuildAgreementScript returns an empty string and
    /// prepare leaves out the applyAgreement call. The two checks must stay in step, or the script
    /// would call an undefined function.
    /// </summary>
    private GalvaRiaEmbeddedSmsAgreement? _agreement = agreement;

    public string Name => "login.embedded-sms";
    public bool Matches(Uri? uri) => IsSmsPage(uri);
    /// <summary>
    /// The path must be exactly "/smslogin" and the host one of two fixed names; the query is
    /// ignored, "/smslogin/" does not match, and a null URI never matches.
    /// </summary>
    internal static bool IsSmsPage(Uri? uri)
        => uri != null && uri.AbsolutePath == "/smslogin"
            && (uri.Host == "upass.10jqka.com.cn" || uri.Host == "pass.10jqka.com.cn");
    /// <summary>
    /// This is the same text as the navigation script. At document start document.head may not
    /// exist yet, so apply returns early and the DOMContentLoaded listener finishes the work. The
    /// later run after navigation finds the style id and button flag already set.
    /// </summary>
    public string BuildDocumentStartScript() => BuildNavigationCompletedScript();
    /// <summary>
    /// Doubled braces in the interpolated string produce literal JavaScript braces, and the holes
    /// are filled from host resources. observeSubmission needs window.jQuery and hooks only ajax
    /// requests whose URL is exactly '/smsloginnew/check'. While that request is pending, a
    /// capture-phase listener stops further click handlers. The label is restored only when the
    /// completing xhr is the one being tracked.
    /// </summary>
    public string BuildNavigationCompletedScript() =>
$@"(function () {{
  if (!/^(upass|pass)\.10jqka\.com\.cn$/.test(location.hostname) || location.pathname !== '/smslogin') return;
  function apply() {{
    if (!document.head || document.getElementById('galvaria-embedded-sms-style')) return;
    var style = document.createElement('style');
    style.id = 'galvaria-embedded-sms-style';
    style.textContent = `
      html,body {{ margin:0!important; padding:0!important; width:100%!important; height:100%!important; background:#fff!important; color:#526079!important; font-family:-apple-system,'Microsoft YaHei',sans-serif!important; }}
      :root {{ --color-red-100:{ResolveCssColor("Brush.Red1")}; --color-red-30:{ResolveCssColor("Brush.Red8")}; }}
      .container {{ width:100%!important; height:100%!important; min-height:280px; border:0!important; background:#fff!important; }}
      .banner,.sms-handle-box,#move-window {{ display:none!important; }}
      .form-box {{ margin:0!important; padding:0!important; text-align:left!important; }}
      .phone-box {{ margin:0 0 24px!important; }}
      .phone-box .phone-box-input,.sms-code-box>div {{ width:100%!important; height:48px!important; }}
      #user-phone,#user-code {{ height:48px!important; line-height:46px!important; border:1px solid #dfe1e7!important; border-radius:4px!important; background:transparent!important; color:#10182b!important; font-size:15px!important; }}
      #user-phone:focus,#user-code:focus {{ border-color:var(--color-red-100)!important; }}
      input::placeholder {{ font-family:inherit!important; font-size:15px!important; color:#9aa3b1!important; }}
      .phone-box div input {{ padding-left:82px!important; }}
      .dropdown {{ left:12px!important; top:15px!important; margin:0!important; width:60px!important; }}
      #country_code {{ font-size:14px!important; }}
      .dropdown-menu {{ top:32px!important; left:-12px!important; }}
      .sms-code-box {{ margin:0 0 24px!important; }}
      .sms-code-box>div {{ display:flex!important; gap:10px; }}
      .sms-code-box div input {{ width:calc(100% - 126px)!important; padding-left:14px!important; float:none!important; }}
      #sms-code {{ box-sizing:border-box; width:116px!important; height:48px!important; line-height:46px!important; border:1px solid #dfe1e7!important; border-radius:4px!important; background:#fff!important; color:#5144eb!important; font-size:14px!important; text-align:center; margin:0!important; }}
      .default-login-box {{ width:100%!important; height:26px!important; margin:0 0 10px!important; text-align:left!important; }}
      #long-login {{ position:relative; font-size:13px!important; color:#526079!important; background:none!important; }}
      #long-login::before {{ content:''; position:absolute; top:0; left:0; box-sizing:border-box; width:13px; height:13px; border:1px solid #dfe1e7; border-radius:2px; }}
      #long-login.checked::before {{ border-color:var(--color-red-100); background:var(--color-red-100); }}
      #long-login.checked::after {{ content:''; position:absolute; top:2px; left:4px; width:3px; height:6px; border:solid #fff; border-width:0 1px 1px 0; transform:rotate(45deg); }}
      #sms-login {{ width:100%!important; height:48px!important; line-height:48px!important; border:0!important; border-radius:4px!important; background:var(--color-red-100)!important; color:#fff!important; font-size:16px!important; font-weight:600; }}
      #galvaria-sms-agreement {{ display:flex; align-items:center; min-height:24px; margin:0; color:{ResolveCssColor("Brush.Black2")}; font-family:{ResolveCssFontFamily()}; font-size:{ResolveCssFontSize(FontKeys.Smaller, 12)}; line-height:18px; white-space:nowrap; }}
      #galvaria-sms-agreement label {{ display:inline-flex; align-items:center; gap:5px; margin:0; cursor:pointer; font-size:{ResolveCssFontSize(FontKeys.Smallest, 10)}; }}
      #galvaria-sms-agreement a {{ color:{ResolveCssColor("Component.avalonia.text.hyperlink.foreground.Brush")} !important; font-size:{ResolveCssFontSize("Component.avalonia.text.hyperlink.FontSize", 13)}; text-decoration:none; }}
      #galvaria-sms-agreement a:focus-visible {{ text-decoration:underline; }}
      #galvaria-sms-agreement + #sms-login {{ margin-top:0!important; }}
      #sms-login.disabled, #sms-login[aria-busy=""true""] {{ background:var(--color-red-30)!important; }}
      .input-tips {{ left:0!important; top:52px!important; height:18px!important; line-height:18px!important; font-size:11px!important; }}
      /* 空滑块容器不能保留原页的 32px 高度，否则会透明覆盖手机号输入框。 */
      .slip-box {{ left:50%!important; top:12px!important; height:auto!important; transform:translateX(-50%); max-width:100%; }}
      #sli-mask {{ width:100%!important; height:100%!important; }}
    `;
    document.head.appendChild(style);
  }}
  function observeSubmission() {{
    var button = document.getElementById('sms-login');
    var $ = window.jQuery;
    if (!button || !$ || button.galvariaSubmissionObserved) return;
    button.galvariaSubmissionObserved = true;
    var request;
    var label = button.value;
    button.addEventListener('click', function (event) {{
      if (request) event.stopImmediatePropagation();
    }}, true);
    $(document).on('ajaxSend.galvariaSmsLogin', function (_, xhr, settings) {{
      if (settings.url !== '/smsloginnew/check') return;
      request = xhr;
      label = button.value;
      button.value = '登录中…';
      button.setAttribute('aria-busy', 'true');
    }}).on('ajaxComplete.galvariaSmsLogin', function (_, xhr) {{
      if (request !== xhr) return;
      request = null;
      button.value = label;
      button.removeAttribute('aria-busy');
    }});
  }}
  {BuildAgreementScript()}
  function prepare() {{
    apply();
    observeSubmission();
    {(_agreement != null ? "applyAgreement();" : string.Empty)}
  }}
  prepare();
  if (document.readyState === 'loading') {{
    document.addEventListener('DOMContentLoaded', prepare, {{once:true}});
  }}
}})();";

    /// <summary>
    /// Builds the applyAgreement function. Link URLs go through JsonSerializer, which yields quoted
    /// JavaScript string literals. The checked state lives in the host: 'read' fills the checkbox,
    /// and 'set' stores each change. A capture-phase click handler blocks login until the box is
    /// checked, asks the host to 'confirm', and then re-clicks the button if the answer is true and
    /// the row is still attached. Every local change bumps revision, so a 'read' reply arriving
    /// after a change or confirm is dropped. Bridge failures are swallowed.
    /// </summary>
    private string BuildAgreementScript() => _agreement == null ? string.Empty : $@"  function applyAgreement() {{
    var button = document.getElementById('sms-login');
    if (!button || document.getElementById('galvaria-sms-agreement')) return;
    var row = document.createElement('div');
    row.id = 'galvaria-sms-agreement';
    var label = document.createElement('label');
    var checkbox = document.createElement('input');
    checkbox.type = 'checkbox';
    checkbox.setAttribute('aria-label', '我已阅读并同意用户服务协议和隐私政策');
    checkbox.style.cssText = 'margin:0;accent-color:var(--color-red-100);cursor:pointer';
    label.append(checkbox, '我已阅读并同意');
    row.append(label, link('《用户服务协议》', {JsonSerializer.Serialize(_agreement.UserAgreementUri.AbsoluteUri)}, 'openUserAgreement'),
      '和', link('《隐私政策》', {JsonSerializer.Serialize(_agreement.PrivacyPolicyUri.AbsoluteUri)}, 'openPrivacyPolicy'));
    button.before(row);

    var confirming = false;
    var revision = 0;
    function call(action, accepted) {{
      return window.__galvariaBridge.call('Login.embeddedSmsAgreement', {{ action: action, accepted: accepted }});
    }}
    function link(text, url, action) {{
      var anchor = document.createElement('a');
      anchor.href = url;
      anchor.textContent = text;
      anchor.addEventListener('click', function (event) {{
        event.preventDefault();
        call(action).catch(function () {{}});
      }});
      return anchor;
    }}
    window.__galvariaRefreshSmsAgreement = function () {{
      var current = ++revision;
      call('read').then(function (accepted) {{
        if (current === revision) checkbox.checked = accepted === true;
      }}).catch(function () {{}});
    }};
    window.__galvariaRefreshSmsAgreement();
    checkbox.addEventListener('change', function () {{
      ++revision;
      call('set', checkbox.checked).catch(function () {{}});
    }});
    button.addEventListener('click', function (event) {{
      if (!confirming && checkbox.checked) return;
      event.preventDefault();
      event.stopImmediatePropagation();
      if (confirming) return;
      confirming = true;
      ++revision;
      call('confirm').then(function (accepted) {{
        confirming = false;
        if (accepted !== true || !row.isConnected) return;
        checkbox.checked = true;
        button.click();
      }}).catch(function () {{ confirming = false; }});
    }}, true);
  }}";

    /// <summary>
    /// Falls back to 'sans-serif' when the font resource is missing or null. A found value is
    /// written, unquoted, as the text of FamilyNames into the font-family declaration.
    /// </summary>
    private static string ResolveCssFontFamily()
        => ResourceMap.TryFindResourceQuiet<FontFamily>(FontKeys.Family, out FontFamily? fontFamily)
            && fontFamily != null ? fontFamily.FamilyNames.ToString()! : "sans-serif";

    private static string ResolveCssFontSize(string resourceKey, double fallback)
    {
        // A missing resource uses the caller's fallback; for example, an absent FontKeys.Smaller
        // gives 12 and therefore "12px".
        double pixel = ResourceMap.TryFindResourceQuiet<double>(resourceKey, out double size) ? size : fallback;
        // Invariant culture keeps a dot as the decimal separator, so 12.5 becomes "12.5px" and not
        // "12,5px" under a comma locale, which CSS would not parse.
        return pixel.ToString(CultureInfo.InvariantCulture) + "px";
    }

    /// <summary>
    /// Emits eight hex digits with alpha last, the order CSS uses; for example, R=229, G=62, B=62,
    /// A=255 gives "#E53E3EFF". A missing or null brush gives the CSS keyword 'initial' instead.
    /// </summary>
    private static string ResolveCssColor(string brushKey)
        => ResourceMap.TryFindResourceQuiet<ISolidColorBrush>(brushKey, out ISolidColorBrush? brush) && brush != null
            ? $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}{brush.Color.A:X2}" : "initial";
}
