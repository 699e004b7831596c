/*
 * Shows a centred, non-interactive placeholder made of an icon stacked above a line of text,
 * filling the space it is given. The public properties read and write the icon and label directly,
 * so changes take effect on those child controls immediately.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 空状态提示面板：图标 + 文本，居中显示。
/// </summary>
public sealed class GalvaRiaEmptyStatePanel : Border
{
    private const double IconSize = 120;
    private const double LabelSpacing = 8;

    private readonly FxTextBlock _label;
    private readonly GalvaRiaIcon _icon;

    /// <summary>
    /// Starts with empty text, which can be set later through Text.
    /// </summary>
    public GalvaRiaEmptyStatePanel() : this(string.Empty)
    {
    }

    public GalvaRiaEmptyStatePanel(string text)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        // 空状态纯展示，禁止命中以免阻断背景交互
        IsHitTestVisible = false;

        var stack = new FxStackPanel
        {
            Spacing = LabelSpacing,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The icon is drawn at IconSize whatever size its key suggests.
        _icon = new GalvaRiaIcon(FigmaIconKeys.SpecialSearchHistoryEmptyState80)
        {
            Width = IconSize,
            Height = IconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(_icon);

        _label = new FxTextBlock
        {
            Text = text,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Colour and font size are set through resource keys rather than literal values.
        TextBlockExtension.SetForegroundKey(_label, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(_label, FontKeys.Normal);
        stack.Children.Add(_label);

        Child = stack;
    }

    /// <summary>提示文本。</summary>
    public string Text
    {
        // A null label text is reported as an empty string.
        get => _label.Text ?? string.Empty;
        set => _label.Text = value;
    }

    /// <summary>是否显示图标（Figma 空状态图标）。</summary>
    public bool IsIconVisible
    {
        get => _icon.IsVisible;
        set => _icon.IsVisible = value;
    }

    /// <summary>图标密钥（默认为搜索记录空状态图标）。</summary>
    public string IconKey
    {
        get => _icon.IconKey;
        set => _icon.IconKey = value;
    }
}
