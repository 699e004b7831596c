/*
 * Renders a horizontal pager of previous/next buttons around numbered page buttons and ellipsis
 * markers, and rebuilds every child whenever PageCount, CurrentPage or WindowSize changes.
 * RefreshItems first normalizes the count and the current page. It then gets the visible sequence
 * from BuildPageSequence, updates pseudo-classes and automation text, and creates the buttons.
 * Each click goes through ChangePage, which clamps the target and writes CurrentPage. That write
 * triggers the class handler and a full rebuild before CurrentPageChanged is raised.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Lightweight pagination built from existing GalvaRia buttons.
/// 使用现有 GalvaRia 按钮构建的轻量分页组件。
/// </summary>
public class FxPagination : StackPanel
{
    /// <summary>
    /// Style selector states, recomputed on every rebuild by UpdatePseudoClasses.
    /// </summary>
    private const string PseudoSinglePage = ":single-page";
    private const string PseudoMultiPage = ":multi-page";
    private const string PseudoFirstPage = ":first-page";
    private const string PseudoLastPage = ":last-page";
    private const string PseudoHasEllipsis = ":has-ellipsis";

    /// <summary>
    /// Values below 1 are read as 1 when rendering, but the property itself is left as set.
    /// </summary>
    public static readonly StyledProperty<int> PageCountProperty = AvaloniaProperty.Register<FxPagination, int>(
        nameof(PageCount),
        defaultValue: 1);

    /// <summary>
    /// One-based; values outside 1..PageCount are written back clamped by RefreshItems.
    /// </summary>
    public static readonly StyledProperty<int> CurrentPageProperty = AvaloniaProperty.Register<FxPagination, int>(
        nameof(CurrentPage),
        defaultValue: 1);

    /// <summary>
    /// Number of consecutive page buttons around the current page; anything below 3 renders as 3.
    /// </summary>
    public static readonly StyledProperty<int> WindowSizeProperty = AvaloniaProperty.Register<FxPagination, int>(
        nameof(WindowSize),
        defaultValue: 5);

    /// <summary>
    /// Raised only by user clicks through ChangePage, after CurrentPage has been updated and the
    /// children rebuilt; direct assignments to CurrentPage do not raise it.
    /// </summary>
    public event EventHandler<int>? CurrentPageChanged;

    static FxPagination()
    {
        // Any of the three inputs changing discards and recreates all buttons, so no child state
        // survives a change.
        PageCountProperty.Changed.AddClassHandler<FxPagination>((pagination, _) => pagination.RefreshItems());
        CurrentPageProperty.Changed.AddClassHandler<FxPagination>((pagination, _) => pagination.RefreshItems());
        WindowSizeProperty.Changed.AddClassHandler<FxPagination>((pagination, _) => pagination.RefreshItems());
    }

    public int PageCount
    {
        get => GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    public int CurrentPage
    {
        get => GetValue(CurrentPageProperty);
        set => SetValue(CurrentPageProperty, value);
    }

    public int WindowSize
    {
        get => GetValue(WindowSizeProperty);
        set => SetValue(WindowSizeProperty, value);
    }

    public FxPagination()
    {
        Classes.Set("galvaria-pagination", true);
        FxComponentThemeBinder.Bind(this, "avalonia.navigation.pagination");
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        VerticalAlignment = VerticalAlignment.Center;
        // Builds the initial one-page layout, because the defaults alone raise no Changed
        // notification.
        RefreshItems();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
    }

    private void RefreshItems()
    {
        // Children are cleared before the early return below, so the nested rebuild started by
        // SetCurrentValue produces the only visible set.
        Children.Clear();

        var pageCount = Math.Max(1, PageCount);
        var currentPage = Math.Clamp(CurrentPage, 1, pageCount);
        // Writing the clamped page fires CurrentPageProperty.Changed, which re-enters RefreshItems
        // with a valid value; returning here avoids building twice. Example: PageCount drops from
        // 10 to 4 while on page 9, so the page is rewritten to 4.
        if (currentPage != CurrentPage)
        {
            SetCurrentValue(CurrentPageProperty, currentPage);
            return;
        }

        // A window of 1 or 2 would leave no neighbours around the current page, so 3 is the floor.
        var effectiveWindowSize = Math.Max(3, WindowSize);
        var pageSequence = new List<int?>(BuildPageSequence(pageCount, currentPage, effectiveWindowSize));

        UpdatePseudoClasses(pageCount, currentPage, pageSequence);
        UpdateAutomationMetadata(pageCount, currentPage);

        Children.Add(CreateNavigationButton(
            text: "上一页",
            iconKey: FigmaIconKeys.CommonArrowLeft24,
            isPrevious: true,
            isEnabled: currentPage > 1));

        foreach (var page in pageSequence)
        {
            Children.Add(page.HasValue
                ? CreatePageButton(page.Value, currentPage)
                : CreateEllipsis());
        }

        Children.Add(CreateNavigationButton(
            text: "下一页",
            iconKey: FigmaIconKeys.CommonArrowRight24,
            isPrevious: false,
            isEnabled: currentPage < pageCount));
    }

    private void UpdatePseudoClasses(int pageCount, int currentPage, IReadOnlyCollection<int?> pageSequence)
    {
        // PageCount is already at least 1 here, so single-page means exactly one page; in that
        // case first-page and last-page are both set as well.
        PseudoClasses.Set(PseudoSinglePage, pageCount <= 1);
        PseudoClasses.Set(PseudoMultiPage, pageCount > 1);
        PseudoClasses.Set(PseudoFirstPage, currentPage <= 1);
        PseudoClasses.Set(PseudoLastPage, currentPage >= pageCount);
        PseudoClasses.Set(PseudoHasEllipsis, pageSequence.Contains(null));
    }

    private void UpdateAutomationMetadata(int pageCount, int currentPage)
    {
        AutomationProperties.SetName(this, "分页");
        AutomationProperties.SetHelpText(this, $"共 {pageCount} 页，当前第 {currentPage} 页");
    }

    /// <summary>
    /// Always includes page 1 and the last page plus a window of WindowSize consecutive pages, and
    /// inserts null wherever neighbouring numbers skip. Example: 10 pages, current 5, window 5
    /// gives start 3 and end 7, yielding 1, null, 3, 4, 5, 6, 7, null, 10.
    /// </summary>
    private IEnumerable<int?> BuildPageSequence(int pageCount, int currentPage, int windowSize)
    {
        var pages = new SortedSet<int>();
        pages.Add(1);
        pages.Add(pageCount);

        var halfWindow = windowSize / 2;
        var start = Math.Max(1, currentPage - halfWindow);
        // Near the end the window is slid back to keep its full width. Example: 10 pages, current
        // 9, window 5 gives start 7 and end 10, then start 6, so 6 through 10 are shown.
        var end = Math.Min(pageCount, start + windowSize - 1);
        start = Math.Max(1, end - windowSize + 1);

        for (var page = start; page <= end; page++)
        {
            pages.Add(page);
        }

        int? previous = null;
        // SortedSet removes duplicates such as page 1 being both an endpoint and in the window,
        // and yields pages in ascending order.
        foreach (var page in pages)
        {
            // A gap of even one hidden page, such as 1 then 3, produces an ellipsis rather than
            // the missing number.
            if (previous is int previousPage && page - previousPage > 1)
            {
                yield return null;
            }

            yield return page;
            previous = page;
        }
    }

    private Control CreateNavigationButton(string text, string iconKey, bool isPrevious, bool isEnabled)
    {
        var button = new FxButton
        {
            Classes = { "galvaria-pagination-nav" },
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Content = text,
            IsEnabled = isEnabled
        };

        if (isPrevious)
        {
            button.LeadingIconKey = iconKey;
            AutomationProperties.SetHelpText(button, isEnabled ? "跳转到上一页" : "已经是第一页");
        }
        else
        {
            button.TrailingIconKey = iconKey;
            AutomationProperties.SetHelpText(button, isEnabled ? "跳转到下一页" : "已经是最后一页");
        }

        // Reads CurrentPage at click time rather than capturing it; ChangePage clamps, so stepping
        // past either end does nothing.
        button.Click += (_, _) => ChangePage(isPrevious ? CurrentPage - 1 : CurrentPage + 1);
        return button;
    }

    private Control CreatePageButton(int page, int currentPage)
    {
        var button = new FxButton
        {
            Classes = { "galvaria-pagination-page" },
            Variant = page == currentPage
                ? GalvaRiaButtonVariant.Primary
                : GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Content = page.ToString(),
            MinWidth = 36
        };

        AutomationProperties.SetName(button, $"第 {page} 页");
        AutomationProperties.SetHelpText(button, page == currentPage ? "当前页" : $"跳转到第 {page} 页");
        // The page number is captured per button, so each button jumps to its own page.
        button.Click += (_, _) => ChangePage(page);
        return button;
    }

    private static Control CreateEllipsis()
    {
        var ellipsis = new TextBlock
        {
            Classes = { "galvaria-pagination-ellipsis" },
            Text = "...",
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(ellipsis, "省略页码");
        return ellipsis;
    }

    private void ChangePage(int page)
    {
        // Clamps against the raw PageCount with a floor of 1, matching RefreshItems, and ignores
        // clicks on the page already shown.
        var nextPage = Math.Clamp(page, 1, Math.Max(1, PageCount));
        if (nextPage == CurrentPage)
        {
            return;
        }

        // SetCurrentValue leaves any binding on CurrentPage in place while still triggering the
        // rebuild handler.
        SetCurrentValue(CurrentPageProperty, nextPage);
        CurrentPageChanged?.Invoke(this, nextPage);
    }
}
