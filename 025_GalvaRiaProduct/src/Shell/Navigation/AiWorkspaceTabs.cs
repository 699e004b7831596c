/*
 * Tracks the AI workspace's open tabs, the active tab key, a most-recent-first list of closed tabs
 * capped at 30, and the Copilot and home conversation titles. Open turns an AiNavEntry into a tab
 * key and replaces the tab with that key in place or appends a new one. Close moves the tab to the
 * front of the closed list, picks a neighbour to activate, and returns the entry to navigate to.
 * ReopenRecentlyClosed sends a closed tab back through Open. Layout splits tabs into visible and
 * overflow groups for a strip width, and VisibleTabWidth sizes the visible ones.
 */
namespace GalvaRia.Product.Shell.Navigation;

public sealed class AiWorkspaceTabs
{
    public const double TabWidth = 150;

    public const double TabSpacing = 4;

    public const int RecentlyClosedCapacity = 30;

    public const string NewConversationTitle = "新对话";

    private readonly List<AiWorkspaceTab> _tabs = [];

    private readonly List<AiWorkspaceTab> _recentlyClosed = [];

    public IReadOnlyList<AiWorkspaceTab> Tabs => _tabs;

    public IReadOnlyList<AiWorkspaceTab> RecentlyClosed => _recentlyClosed;

    public string? ActiveKey { get; private set; }

    public string CopilotConversationTitle { get; private set; } = NewConversationTitle;

    public string? HomeConversationTitle { get; private set; }

    /// <summary>
    /// A null or blank title falls back to NewConversationTitle; any other title is trimmed.
    /// </summary>
    public void SetCopilotConversation(string? title) =>
        CopilotConversationTitle = string.IsNullOrWhiteSpace(title)
            ? NewConversationTitle
            : title.Trim();

    /// <summary>
    /// Unlike the Copilot title, a blank home title becomes null rather than a default.
    /// </summary>
    public void SetHomeConversation(string? title) =>
        HomeConversationTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();

    public static bool HasTab(AiNavEntry entry) => true;

    public static AiNavEntry HomeEntry() =>
        new AiNavEntry("home", null, null, null, null, null, "aiExpanded", null, null);

    public void Open(AiNavEntry entry, string title)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Home entries are replaced by the canonical HomeEntry, so every home tab carries the same
        // entry shape.
        entry = entry.Page == "home" ? HomeEntry() : NormalizeContentRoute(entry);
        if (!HasTab(entry))
        {
            ActiveKey = null;
            return;
        }

        // Tabs are keyed by page, so each page has at most one tab. The market page opened with
        // the feedback native key gets its own "feedback" key. Feedback and trade tabs always get
        // fixed titles, whatever title the caller passes.
        var key = entry.Page == "market" && entry.NativePageKey == "反馈"
            ? "feedback"
            : entry.Page;
        if (key == "feedback") title = "反馈";
        else if (key == "trade") title = "交易";
        var tab = new AiWorkspaceTab(key, title, entry);
        var index = _tabs.FindIndex(t => t.Key == key);
        // Reopening an existing key swaps in the new entry and title but keeps the tab's position.
        if (index >= 0)
        {
            _tabs[index] = tab;
        }
        else
        {
            _tabs.Add(tab);
        }

        // Clearing the key from the closed list means a tab is never both open and listed as
        // recently closed.
        _recentlyClosed.RemoveAll(t => t.Key == key);
        ActiveKey = key;
    }

    /// <summary>
    /// Account requests on the market page are routed to the trade page.
    /// </summary>
    private static AiNavEntry NormalizeContentRoute(AiNavEntry entry) =>
        entry.Page == "market" && entry.NativePageKey == "账户"
            ? entry with { Page = "trade", MarketItem = null }
            : entry;

    public bool Activate(string key)
    {
        // An unknown key returns false and leaves the active tab unchanged.
        if (!_tabs.Any(t => t.Key == key)) return false;
        ActiveKey = key;
        return true;
    }

    public void ShowHome()
    {
        // This sets "home" even when no home tab exists; CurrentTarget then still resolves to
        // HomeEntry.
        ActiveKey = "home";
    }

    public AiNavEntry Close(string key, bool remember = true)
    {
        // The home tab cannot be closed, and an unknown key changes nothing. Both return the
        // current target.
        if (key == "home") return CurrentTarget();
        var index = _tabs.FindIndex(t => t.Key == key);
        if (index < 0) return CurrentTarget();

        var tab = _tabs[index];
        _tabs.RemoveAt(index);
        // Older copies are removed even when remember is false. The closed list then keeps its 30
        // newest entries and drops the oldest from the end.
        _recentlyClosed.RemoveAll(t => t.Key == key);
        if (remember) _recentlyClosed.Insert(0, tab);
        if (_recentlyClosed.Count > RecentlyClosedCapacity)
            _recentlyClosed.RemoveRange(RecentlyClosedCapacity, _recentlyClosed.Count - RecentlyClosedCapacity);

        if (ActiveKey == key)
        {
            // Activates the tab that shifted into the closed slot, or the new last tab. With tabs
            // A, B, C and B active, closing B activates C; closing C while it is active then
            // activates B.
            ActiveKey = _tabs.Count == 0 ? null : _tabs[Math.Min(index, _tabs.Count - 1)].Key;
        }

        return CurrentTarget();
    }

    public AiNavEntry? ReopenRecentlyClosed(int index)
    {
        // Index 0 is the most recently closed tab. Open removes the reopened tab from this list.
        if (index < 0 || index >= _recentlyClosed.Count) return null;
        var tab = _recentlyClosed[index];
        Open(tab.Entry, tab.Title);
        return tab.Entry;
    }

    private AiNavEntry CurrentTarget() =>
        ActiveKey is null || !_tabs.Any(t => t.Key == ActiveKey)
            ? HomeEntry()
            : _tabs.First(t => t.Key == ActiveKey).Entry;

    public AiWorkspaceTabLayout Layout(double availableWidth, double menuButtonWidth, double minTabWidth)
    {
        // Counts how many tabs of minTabWidth fit, with spacing between them. A width of 470 with
        // a minimum of 100 gives floor(474 / 104) = 4.
        int VisibleCount(double width) =>
            width < minTabWidth ? 0 : (int)Math.Floor((width + TabSpacing) / (minTabWidth + TabSpacing));

        // The menu button is skipped only when every tab fits and there are no closed tabs to
        // reach through it.
        if (VisibleCount(availableWidth) >= _tabs.Count && _recentlyClosed.Count == 0)
        {
            return new AiWorkspaceTabLayout(_tabs.ToArray(), [], false);
        }

        // Recounts after reserving room for the menu button. For example, 470 - 32 - 4 = 434,
        // which still fits 4 tabs.
        var count = VisibleCount(availableWidth - menuButtonWidth - TabSpacing);
        if (count >= _tabs.Count)
        {
            return new AiWorkspaceTabLayout(_tabs.ToArray(), [], true);
        }

        var activeIndex = ActiveKey is null ? -1 : _tabs.FindIndex(t => t.Key == ActiveKey);
        var visible = new List<AiWorkspaceTab>();
        var collapsed = new List<AiWorkspaceTab>();
        for (var i = 0; i < _tabs.Count; i++)
        {
            // If the active tab is among the first count tabs, those first count tabs are shown.
            // Otherwise the first count-1 tabs are shown plus the active tab, so the active tab
            // stays visible whenever count > 0. For example, count 3 with tab 4 active shows tabs
            // 0, 1 and 4.
            var show = count > 0 && (
                activeIndex < count ? i < count : i == activeIndex || i < count - 1);
            (show ? visible : collapsed).Add(_tabs[i]);
        }

        return new AiWorkspaceTabLayout(visible, collapsed, true);
    }

    /// <summary>
    /// Splits the remaining width evenly after the menu button and the gaps, capped at TabWidth and
    /// floored at 0. For example, 470 with a 32 menu button and 4 tabs gives (470 - 36 - 12) / 4 =
    /// 105.5.
    /// </summary>
    public static double VisibleTabWidth(double availableWidth, AiWorkspaceTabLayout layout, double menuButtonWidth)
    {
        if (layout.Visible.Count == 0) return 0;
        var reserved = layout.ShowMenuButton ? menuButtonWidth + TabSpacing : 0;

        return Math.Clamp(
            (availableWidth - reserved - (layout.Visible.Count - 1) * TabSpacing) / layout.Visible.Count,
            0,
            TabWidth);
    }
}

public sealed record AiWorkspaceTabLayout(
    IReadOnlyList<AiWorkspaceTab> Visible,
    IReadOnlyList<AiWorkspaceTab> Collapsed,
    bool ShowMenuButton);
