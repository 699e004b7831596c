using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Community;

/// <summary>
/// 社区窗口与重新登录请求的统一入口。
/// Community pages open their post, detail and image windows through it; the post window is kept
/// so the page can close it again. Re-login requests are raised as static events that the shell
/// handles (account switch).
/// </summary>
public sealed class GalvaRiaCommunityManager
{
    private const string ReLoginSmsMarkerFileName = "community-relogin-sms.marker";

    private Window? _postWindow;

    private GalvaRiaCommunityManager()
    {
    }

    public static GalvaRiaCommunityManager Instance { get; } = new();

    /// <summary>Raised when a page asks to log in again (account switch).</summary>
    public static event Action? SwitchAccountRequested;

    /// <summary>
    /// Raised when a page asks to log in again through SMS. The marker file at
    /// <see cref="ReLoginSmsMarkerPath"/> is written first, so the login box opens the SMS page.
    /// </summary>
    public static event Action? SmsReLoginRequested;

    /// <summary>Marker file telling the next login box to open the SMS login page.</summary>
    public static string ReLoginSmsMarkerPath => Path.Combine(AppPaths.ConfigDir, ReLoginSmsMarkerFileName);

    public static void RequestSwitchAccount()
    {
        LogHelper.Quote.LogInfo("GalvaRiaCommunityManager.RequestSwitchAccount");
        SwitchAccountRequested?.Invoke();
    }

    /// <summary>
    /// Opens a community page. A post window replaces the previous one; detail and image windows
    /// open side by side.
    /// </summary>
    public void ShowCommunity(GalvaRiaBrowserView? owner, string? title, string? url, GalvaRiaCommunityWindowType windowType)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            LogHelper.Quote.LogWarn($"GalvaRiaCommunityManager.ShowCommunity: empty url, type={windowType}");
            return;
        }

        var (width, height) = windowType switch
        {
            GalvaRiaCommunityWindowType.Post => (760d, 640d),
            GalvaRiaCommunityWindowType.ImagePreview => (900d, 700d),
            _ => (1000d, 760d)
        };
        var options = new GalvaRiaBrowserOptions(
            Url: url,
            Title: string.IsNullOrWhiteSpace(title) ? "社区" : title,
            Source: nameof(GalvaRiaCommunityManager),
            Scenario: "Community",
            WindowWidth: width,
            WindowHeight: height,
            BridgeMode: windowType == GalvaRiaCommunityWindowType.ImagePreview
                ? GalvaRiaWebBridgeMode.None
                : GalvaRiaWebBridgeMode.Community);

        Dispatcher.UIThread.Post(() =>
        {
            var ownerWindow = ResolveOwnerWindow(owner);
            if (windowType == GalvaRiaCommunityWindowType.Post)
            {
                HidePostWindow();
                _postWindow = GalvaRiaBrowserService.OpenWindow(ownerWindow, options);
                if (_postWindow is { } postWindow)
                {
                    postWindow.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_postWindow, postWindow))
                        {
                            _postWindow = null;
                        }
                    };
                }

                return;
            }

            GalvaRiaBrowserService.OpenWindow(ownerWindow, options);
        });
    }

    /// <summary>Closes the post window opened by <see cref="ShowCommunity"/>, if any.</summary>
    public void HidePostWindow()
    {
        var window = _postWindow;
        _postWindow = null;
        window?.Close();
    }

    /// <summary>Asks the user to log in again; confirming requests an account switch.</summary>
    public void ShowReLoginDialog(GalvaRiaBrowserView? owner, string? message)
    {
        _ = ConfirmReLoginAsync(owner, message, sms: false);
    }

    /// <summary>As <see cref="ShowReLoginDialog"/>, but the next login opens the SMS page.</summary>
    public void ShowSmsReLoginDialog(GalvaRiaBrowserView? owner, string? message)
    {
        _ = ConfirmReLoginAsync(owner, message, sms: true);
    }

    private static async Task ConfirmReLoginAsync(GalvaRiaBrowserView? owner, string? message, bool sms)
    {
        try
        {
            var confirmed = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var ownerWindow = ResolveOwnerWindow(owner);
                if (ownerWindow is null)
                {
                    return true;
                }

                var text = string.IsNullOrWhiteSpace(message) ? "登录状态已失效，请重新登录。" : message;
                return await GalvaRiaDialogService.ShowConfirmAsync(ownerWindow, "重新登录", text) == GalvaRiaDialogResult.Confirmed;
            });
            if (!confirmed)
            {
                return;
            }

            if (!sms)
            {
                RequestSwitchAccount();
                return;
            }

            await File.WriteAllTextAsync(ReLoginSmsMarkerPath, DateTimeOffset.Now.ToString("O")).ConfigureAwait(false);
            LogHelper.Quote.LogInfo("GalvaRiaCommunityManager.SmsReLoginRequested");
            await Dispatcher.UIThread.InvokeAsync(() => SmsReLoginRequested?.Invoke());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"GalvaRiaCommunityManager.ConfirmReLogin failed: sms={sms}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Script that publishes the client theme to a community page and re-applies it after the page
    /// renders: the theme name goes on the root element (data-galvaria-theme), the skin name on
    /// window.__galvariaCommunitySkin. It is applied at once and again after each delay in
    /// <paramref name="exportDelaysMs"/>. <paramref name="includeScrollFix"/> lets the page scroll
    /// when its own styles fix html or body overflow.
    /// </summary>
    public static string BuildThemeRuntimeRepairScript(string themeName, string skinName, bool includeScrollFix, IReadOnlyList<int> exportDelaysMs)
    {
        var theme = JsonSerializer.Serialize(themeName ?? string.Empty);
        var skin = JsonSerializer.Serialize(skinName ?? string.Empty);
        var delays = JsonSerializer.Serialize(exportDelaysMs ?? Array.Empty<int>());
        var scrollFix = includeScrollFix
            ? "    var body = document.body; if (body) { body.style.overflowY = 'auto'; } root.style.overflowY = 'auto';\n"
            : string.Empty;
        return "(function (theme, skin, delays) {\n"
            + "  function apply() {\n"
            + "    var root = document.documentElement; if (!root) { return; }\n"
            + "    root.setAttribute('data-galvaria-theme', theme);\n"
            + "    window.__galvariaCommunityTheme = theme;\n"
            + "    window.__galvariaCommunitySkin = skin;\n"
            + scrollFix
            + "  }\n"
            + "  try { apply(); } catch (e) {}\n"
            + "  for (var i = 0; i < delays.length; i++) { setTimeout(function () { try { apply(); } catch (e) {} }, delays[i]); }\n"
            + "})(" + theme + ", " + skin + ", " + delays + ");";
    }

    /// <summary>
    /// Tells the page the client asked for a refresh: window.onGalvaRiaClientRefresh is called if the
    /// page defines it, and a galvaria-client-refresh event is dispatched.
    /// </summary>
    public static Task ExecuteClientRefreshCallbackAsync(GalvaRiaBrowserView? view)
    {
        if (view is null)
        {
            return Task.CompletedTask;
        }

        const string script = "(function () {\n"
            + "  try { if (typeof window.onGalvaRiaClientRefresh === 'function') { window.onGalvaRiaClientRefresh(); } } catch (e) {}\n"
            + "  try { window.dispatchEvent(new CustomEvent('galvaria-client-refresh')); } catch (e) {}\n"
            + "})();";
        return view.ExecuteScriptAsync(script, "Community.clientRefresh", null);
    }

    /// <summary>
    /// Sends the new theme to the page through the shared theme protocol and re-applies the
    /// community theme attributes.
    /// </summary>
    public static Task ExecuteThemeChangedCallbackAsync(GalvaRiaBrowserView? view, string colorScheme, string skinName)
    {
        if (view is null)
        {
            return Task.CompletedTask;
        }

        var snapshot = new GalvaRiaWebThemeSnapshot(ThemeManager.Current.CurrentThemeId, colorScheme, skinName);
        var script = GalvaRiaWebThemeProtocol.BuildThemeChangedScript(snapshot)
            + "\n"
            + BuildThemeRuntimeRepairScript(colorScheme == "light" ? "white" : "dark", skinName, includeScrollFix: false, exportDelaysMs: Array.Empty<int>());
        return view.ExecuteScriptAsync(script, GalvaRiaWebThemeProtocol.ThemeChangedTraceMethod, snapshot);
    }

    private static Window? ResolveOwnerWindow(GalvaRiaBrowserView? owner)
    {
        if (owner is not null && TopLevel.GetTopLevel(owner) is Window window)
        {
            return window;
        }

        return null;
    }
}
