/*
 * Shows the user agreement in a fixed-size, scrollable window and loads its text from disk.
 * LoadAgreementTextAsync tries candidate paths in order and returns the text of the first file it
 * can read. If none can be read, it logs and returns an error message instead of throwing, so the
 * result is always text that can be shown. The constructor builds the view from any given text
 * through BuildContent, which splits off the first line as a centered title and shows the rest as
 * selectable, wrapped body text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using GalvaRia.Business.Paths;
using GalvaRia.UI;
using GalvaRia.Logging;

namespace GalvaRia.Product.TitleBarMenu;

internal sealed class MainPageUserAgreementWindow : GalvaRiaWindow
{
    private const double DialogWidth = 760;
    private const double DialogHeight = 500;
    private const string UserAgreementDirectoryName = "user-agreement";
    private const string UserAgreementFileName = "user-agreement.txt";

    public MainPageUserAgreementWindow(string agreementText)
        : base("用户协议", windowWidth: DialogWidth, windowHeight: DialogHeight)
    {
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        ShowWindowInTaskbar = true;
        AllowDragMove = true;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
        // Equal minimum and maximum sizes pin the window at 760 by 500, so it cannot be resized.
        MinWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxWidth = DialogWidth;
        MaxHeight = DialogHeight;
        WindowContent = BuildContent(agreementText);
    }

    private static Avalonia.Controls.Control BuildContent(string agreementText)
    {
        var (title, body) = SplitAgreementText(agreementText);
        var titleBlock = new FxTextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center
        };
        titleBlock.SetForegroundKey("Brush.TextPrimary");
        titleBlock.SetFontSizeKey(FontKeys.Bigger);

        var bodyBlock = new FxSelectableTextBlock
        {
            Text = string.IsNullOrWhiteSpace(body) ? string.Empty : System.Environment.NewLine + System.Environment.NewLine + body,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        bodyBlock.SetForegroundKey("Brush.TextSecondary");
        bodyBlock.SetFontSizeKey(FontKeys.Normal);

        var content = new FxStackPanel
        {
            Margin = new Avalonia.Thickness(32, 20, 32, 24),
            Children =
            {
                titleBlock,
                bodyBlock
            }
        };

        var scroller = new FxScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        scroller.SetBackgroundKey("Brush.SurfaceTertiary");

        var border = new FxBorder
        {
            Child = scroller
        };
        border.SetBackgroundKey("Brush.SurfaceTertiary");
        return border;
    }

    private static string BuildMissingFileMessage()
    {
        // The message names only the first candidate path, not the fallback under the config
        // directory.
        string dataDir = AppPaths.GetUserAgreementPath();
        return $"未找到用户协议文件：{dataDir}";
    }

    internal static async Task<string> LoadAgreementTextAsync()
    {
        // Candidates are tried in order, and a missing file is skipped without logging.
        foreach (string agreementPath in GetCandidatePaths())
        {
            if (!File.Exists(agreementPath))
                continue;

            try
            {
                // The whole file is returned unchanged; SplitAgreementText splits it into title
                // and body later.
                return await File.ReadAllTextAsync(agreementPath);
            }
            catch (IOException ex)
            {
                // Read failures are logged, and the loop goes on to the next candidate instead of
                // failing the load.
                LogHelper.Quote.LogError($"MainPageUserAgreementWindow: 读取用户协议失败，path={agreementPath}, error={ex}");
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHelper.Quote.LogError($"MainPageUserAgreementWindow: 读取用户协议权限不足，path={agreementPath}, error={ex}");
            }
        }

        // This is reached only when no candidate could be read, and the message is returned as the
        // agreement text itself.
        string message = BuildMissingFileMessage();
        LogHelper.Quote.LogError($"MainPageUserAgreementWindow: {message}");
        return message;
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        // The AppPaths location is tried first, then user-agreement/user-agreement.txt under the
        // config directory.
        yield return AppPaths.GetUserAgreementPath();
        yield return Path.Combine(AppPaths.ConfigDir, UserAgreementDirectoryName, UserAgreementFileName);
    }

    /// <summary>
    /// Splits at the first line break after turning CRLF into LF: "Terms\r\n\r\nBody" becomes
    /// "Terms\n\nBody", the break is at index 5, the title is "Terms", and TrimStart removes the
    /// blank line so the body is "Body". Blank text or a blank first line gets the default title,
    /// and text with no break becomes the whole title with an empty body.
    /// </summary>
    private static (string Title, string Body) SplitAgreementText(string agreementText)
    {
        if (string.IsNullOrWhiteSpace(agreementText))
            return ("免责条款声明", string.Empty);

        string normalized = agreementText.Replace("\r\n", "\n");
        int firstLineBreak = normalized.IndexOf('\n');
        if (firstLineBreak < 0)
            return (normalized.Trim(), string.Empty);

        string title = normalized[..firstLineBreak].Trim();
        string body = normalized[(firstLineBreak + 1)..].TrimStart('\n');
        return (string.IsNullOrWhiteSpace(title) ? "免责条款声明" : title, body);
    }
}
