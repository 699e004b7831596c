using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.QuoteMark;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.QuoteMark;

/// <summary>
/// Builds the "标记" sub-menu of the quote list context menus (006 security grid, 021 futures list):
/// nine number marks, nine colour marks, the sticky text mark and clearing. Mark indices are
/// zero-based; -1 means no mark. Every click runs its action and then <c>onMenuClosed</c>.
/// </summary>
public static class QuoteMarkMenuBuilder
{
    /// <summary>Number of number marks and of colour marks (indices 0 to 8).</summary>
    public const int MarkCount = 9;

    public static FxMenuItem Build(
        int currentNumberMarkIndex,
        int currentColorMarkIndex,
        string? stickyMarkTitle,
        Action<int> onNumberMark,
        Action<int> onColorMark,
        Action? onStickyMark,
        Action onClearStickyMark,
        Action onClearMarks,
        Action? onMenuClosed = null)
    {
        ArgumentNullException.ThrowIfNull(onNumberMark);
        ArgumentNullException.ThrowIfNull(onColorMark);

        void Run(Action action)
        {
            action();
            onMenuClosed?.Invoke();
        }

        var numberMenu = new FxMenuItem { Header = "数字标记" };
        var colorMenu = new FxMenuItem { Header = "颜色标记" };
        for (int index = 0; index < MarkCount; index++)
        {
            int markIndex = index;
            var numberItem = new FxMenuItem
            {
                Header = CreateMarkHeader((markIndex + 1).ToString(), ColorMarkHelper.GetNumberBrushKey(markIndex), markIndex == currentNumberMarkIndex)
            };
            numberItem.Click += (_, _) => Run(() => onNumberMark(markIndex));
            numberMenu.Items.Add(numberItem);

            var colorItem = new FxMenuItem
            {
                Header = CreateMarkHeader(string.Empty, ColorMarkHelper.GetTextBrushKey(markIndex), markIndex == currentColorMarkIndex)
            };
            colorItem.Click += (_, _) => Run(() => onColorMark(markIndex));
            colorMenu.Items.Add(colorItem);
        }

        var root = new FxMenuItem { Header = "标记" };
        root.Items.Add(numberMenu);
        root.Items.Add(colorMenu);

        bool hasStickyTitle = !string.IsNullOrWhiteSpace(stickyMarkTitle);
        // Without an action (for example with several rows selected) the text mark is left out.
        if (onStickyMark is not null)
        {
            var stickyItem = new FxMenuItem { Header = hasStickyTitle ? $"文字标记（{stickyMarkTitle}）" : "文字标记" };
            stickyItem.Click += (_, _) => Run(onStickyMark);
            root.Items.Add(stickyItem);
        }

        var clearStickyItem = new FxMenuItem { Header = "删除文字标记", IsEnabled = hasStickyTitle };
        clearStickyItem.Click += (_, _) => Run(onClearStickyMark);
        root.Items.Add(clearStickyItem);

        var clearItem = new FxMenuItem
        {
            Header = "取消标记",
            IsEnabled = currentNumberMarkIndex >= 0 || currentColorMarkIndex >= 0 || hasStickyTitle
        };
        clearItem.Click += (_, _) => Run(onClearMarks);
        root.Items.Add(clearItem);
        return root;
    }

    /// <summary>
    /// A small coloured badge (with the number for number marks) and a check for the current mark.
    /// </summary>
    private static Control CreateMarkHeader(string text, string brushKey, bool isCurrent)
    {
        var badgeText = new FxTextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.SetForegroundKey("Brush.TextOnColor");
        badgeText.SetFontSizeKey(FontKeys.Smaller);
        var badge = new FxBorder
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            Child = badgeText
        };
        badge.SetBackgroundKey(brushKey);

        var check = new FxTextBlock
        {
            Text = isCurrent ? "✓" : string.Empty,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        check.SetForegroundKey("Brush.TextPrimary");
        return new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { check, badge }
        };
    }
}
