/*
 * Covers AiShellPages' page-id rules and workspace-key mapping, and AiNavHistory's back and
 * forward moves, where a filter passed in marks which entries are available.
 */
using GalvaRia.Product.Shell;
using GalvaRia.Product.Shell.Navigation;
using Xunit;

namespace GalvaRia.Tests.Product;

public class AiShellPagesTests
{
    [Fact]
    public void PluginPagesAreShortLowerCaseSlugsAndWebPagesAreEnabledOnlyOnceDeclared()
    {
        // A plugin page is the case-sensitive prefix "plugin:" plus a slug of 1 to 32 characters;
        // lower-case letters, digits and inner hyphens pass, while a leading hyphen, upper case,
        // an underscore or a newline fail.
        Assert.True(AiShellPages.IsPluginPage("plugin:a-1"));
        Assert.True(AiShellPages.IsPluginPage("plugin:" + new string('a', 32)));
        foreach (var page in new[] { null, "plugin:", "plugin:-a", "plugin:Ab", "plugin:a_b", "plugin:a\n", "Plugin:a", "plugin:" + new string('a', 33) })
            Assert.False(AiShellPages.IsPluginPage(page), page);

        // A non-plugin page is enabled even with an empty declared list, but a plugin page needs
        // its own id declared.
        Assert.True(AiShellPages.IsEnabled("market", []));
        Assert.False(AiShellPages.IsEnabled("plugin:x", []));
        Assert.True(AiShellPages.IsEnabled("plugin:x", ["plugin:x"]));
    }

    [Fact]
    public void WorkspaceKeysMapToNativePagesAndOnlyTradeOrDiscoveryLightTheirOwnRailItem()
    {
        Assert.Equal(("trade", "native-custom", "market", "market"),
            (AiShellPages.NativePageForKey("账户"), AiShellPages.NativePageForKey("发现"),
             AiShellPages.NativePageForKey("自选"), AiShellPages.NativePageForKey(null)));

        // The workspace key wins over the current page: "账户" gives trade even while market is
        // shown.
        Assert.Equal("trade", AiShellPages.ResolveNativeWorkspaceRailItem("market", "账户"));
        Assert.Equal("native-custom", AiShellPages.ResolveNativeWorkspaceRailItem("native-custom", null));
        Assert.Null(AiShellPages.ResolveNativeWorkspaceRailItem("trade", "自选"));
    }

    /// <summary>
    /// Entries differ only by page; every other field is fixed.
    /// </summary>
    private static AiNavEntry Entry(string page) => new(page, null, null, null, null, null, "aiExpanded", null);

    [Fact]
    public void HistoryPeekLeavesTheCursorCommitMovesItAndUnavailableEntriesAreSkipped()
    {
        var history = new AiNavHistory();
        var a = Entry("a");
        var b = Entry("b");
        history.Record(a);
        history.Record(b);
        Func<AiNavEntry, bool> withoutA = entry => entry.Page != "a";

        // With "a" unavailable, going back from b skips it and lands on "home", an entry the
        // history holds without it being recorded.
        Assert.True(history.TryPeek(back: true, withoutA, out var target));
        Assert.Equal("home", target!.Page);
        Assert.Same(b, history.Current);

        history.Commit(target);
        Assert.Same(target, history.Current);
        // Home is the first entry, so nothing lies behind it.
        Assert.False(history.CanGoBack(_ => true));

        // Only the history's own instances move the cursor, not an equal copy.
        history.Commit(Entry("b"));
        Assert.Same(target, history.Current);

        Assert.True(history.TryGoForward(withoutA, out var forward));
        Assert.Same(b, forward);
        Assert.Same(b, history.Current);
    }
}
