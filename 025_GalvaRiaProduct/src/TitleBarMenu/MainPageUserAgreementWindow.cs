/*
 * Shows the user agreement in a fixed-size dialog and loads its text from disk.
 * LoadAgreementTextAsync tries the candidate paths in order and returns the first file it can
 * read. If none can be read, it returns an error message naming the expected path, so the dialog
 * always has text. The constructor passes that text to BuildContent, which uses SplitAgreementText
 * to take the first line as a centered title. The rest becomes selectable, wrapping body text
 * inside a vertical scroll viewer.
 */
using System.IO;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.TitleBarMenu;

/// <summary>
/// 用户协议弹窗。
/// </summary>
internal sealed class MainPageUserAgreementWindow : GalvaRiaWindow
{
    /// <summary>
    /// These values also serve as both the minimum and maximum size, which pins the window size.
    /// </summary>
    private const double DialogWidth = 760;
    private const double DialogHeight = 500;
    /// <summary>
    /// These names are used only for the fallback path under the config directory.
    /// </summary>
    private const string UserAgreementDirectoryName = "user-agreement";
    private const string UserAgreementFileName = "user-agreement.txt";

    /// <summary>
    /// 初始化用户协议弹窗。
    /// </summary>
    public MainPageUserAgreementWindow(string agreementText)
        : base(
            "用户协议",
            null,
            DialogWidth,
            DialogHeight,
            false,
            default,
            true,
            true,
            null)
    {
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        ShowInTaskbar = true;

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Because the minimum and maximum are equal, the window cannot be resized.
        MinWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxWidth = DialogWidth;
        MaxHeight = DialogHeight;
        WindowContent = BuildContent(agreementText);
    }

    private static Control BuildContent(string agreementText)
    {
        var (title, content) = SplitAgreementText(agreementText);
        var titleText = new FxTextBlock
        {
            Text = title,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            FontWeight = FontWeight.SemiBold,
        };
        titleText.SetForegroundKey("Brush.TextPrimary");
        titleText.SetFontSizeKey(FontKeys.Bigger);

        var bodyText = new FxSelectableTextBlock
        {
            Text = string.IsNullOrWhiteSpace(content) ? string.Empty : $"{Environment.NewLine}{Environment.NewLine}{content}",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        bodyText.SetForegroundKey("Brush.TextSecondary");
        bodyText.SetFontSizeKey(FontKeys.Normal);

        var contentPanel = new FxStackPanel
        {
            Margin = new Thickness(32, 20, 32, 24),
            Children =
            {
                titleText,
                bodyText,
            },
        };

        var scrollViewer = new FxScrollViewer
        {
            Content = contentPanel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        scrollViewer.SetBackgroundKey("Brush.SurfaceTertiary");
        var border = new FxBorder
        {
            Child = scrollViewer,
        };
        border.SetBackgroundKey("Brush.SurfaceTertiary");
        return border;
    }

    private static string BuildMissingFileMessage()
    {
        // The message reports only the primary path, even though a second candidate is also tried.
        var expectedPath = AppPaths.GetUserAgreementPath();
        return $"未找到用户协议文件：{expectedPath}";
    }

    /// <summary>
    /// 尝试读取用户协议文本。
    /// </summary>
    internal static async Task<string> LoadAgreementTextAsync()
    {
        // Missing files are skipped silently; read errors are logged and the loop moves on to the
        // next candidate.
        foreach (var agreementPath in GetCandidatePaths())
        {
            if (!File.Exists(agreementPath))
            {
                continue;
            }

            try
            {
                // The first successful read wins. An empty file still counts as a success, and
                // SplitAgreementText then supplies the default title.
                return await File.ReadAllTextAsync(agreementPath);
            }
            catch (IOException exception)
            {
                LogHelper.Quote.LogError($"{nameof(MainPageUserAgreementWindow)}: 读取用户协议失败，path={agreementPath}, error={exception}");
            }
            catch (UnauthorizedAccessException exception)
            {
                LogHelper.Quote.LogError($"{nameof(MainPageUserAgreementWindow)}: 读取用户协议权限不足，path={agreementPath}, error={exception}");
            }
        }

        // This is reached when no candidate exists or every read failed.
        var message = BuildMissingFileMessage();
        LogHelper.Quote.LogError($"{nameof(MainPageUserAgreementWindow)}: {message}");
        // The message has no newline, so when shown in the dialog it becomes the title with an
        // empty body.
        return message;
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        // The primary location comes first, followed by the fallback under the config directory.
        yield return AppPaths.GetUserAgreementPath();
        yield return Path.Combine(AppPaths.ConfigDir, UserAgreementDirectoryName, UserAgreementFileName);
    }

    private static (string Title, string Content) SplitAgreementText(string agreementText)
    {
        // Empty or whitespace-only text gives the default title and no body.
        if (string.IsNullOrWhiteSpace(agreementText))
        {
            return ("免责条款声明", string.Empty);
        }

        // Converting CRLF to LF first lets the '\n' search and TrimStart below handle Windows line
        // endings too.
        var normalized = agreementText.Replace("\r\n", "\n");
        var lineBreakIndex = normalized.IndexOf('\n');
        if (lineBreakIndex < 0)
        {
            // With a single line, the whole trimmed text becomes the title.
            return (normalized.Trim(), string.Empty);
        }

        var title = normalized[..lineBreakIndex].Trim();
        // Blank lines between title and body are dropped, so "Terms\n\nBody" gives title "Terms"
        // and content "Body".
        var content = normalized[(lineBreakIndex + 1)..].TrimStart('\n');
        // A blank first line falls back to the default title.
        return (string.IsNullOrWhiteSpace(title) ? "免责条款声明" : title, content);
    }
}
