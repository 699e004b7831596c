using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;

/// <summary>
/// 登录提示窗：左侧图标，右侧消息与补充说明；调用方可再往 <see cref="text_dock_panel"/> 追加行（错误码、帮助链接）。
/// </summary>
public sealed class LoginMessageWindow : GalvaRiaWindow
{
    /// <summary>消息文字所在的纵向面板，追加的控件排在消息下方。</summary>
    public readonly FxStackPanel text_dock_panel = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The window has an empty title and is disposed when closed.
    /// </summary>
    public LoginMessageWindow(string message, string iconKey, string detail)
        : base(string.Empty, null, closeMode: GalvaRiaWindowCloseMode.Dispose)
    {
        var messageText = new FxTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        text_dock_panel.Children.Add(messageText);
        // A null, empty or whitespace-only detail adds no second line.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            var detailText = new FxTextBlock { Text = detail, Margin = new Thickness(0, 2, 0, 0) };
            detailText.SetFontSizeKey(FontKeys.Small);
            text_dock_panel.Children.Add(detailText);
        }

        var icon = new GalvaRiaIcon(iconKey) { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
        var body = new FxDockPanel { Margin = new Thickness(20, 16, 20, 20) };
        // The icon is docked left first. The text panel, added after it, takes the space to its
        // right.
        body.AddChild(icon, Dock.Left);
        body.Children.Add(text_dock_panel);
        WindowContent = body;
    }
}
