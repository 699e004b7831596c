/*
 * Exercises KeyboardElf in a headless session with a stub provider that returns one item for any
 * keyword and no history. One test passes external search text before any Show. The other shows
 * results in an owned window, hides and releases that window, shows again, and checks that the new
 * window lists the item.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class KeyboardElfTests
{
    /// <summary>
    /// Ignores keyword and maxCount and returns the same single item every time, so any search
    /// yields exactly one row to look for.
    /// </summary>
    private sealed class OneItemProvider : IKeyboardElfDataProvider
    {
        public Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20) =>
            Task.FromResult(new List<KeyboardElfItem> { new() { Name = "螺纹钢", DisplayCode = "rb2510" } });

        public Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10) => Task.FromResult(new List<KeyboardElfItem>());
    }

    /// <summary>An external input may pass its text on before the popup was ever shown.</summary>
    [Fact]
    public void ExternalSearchTextBeforeTheFirstShowIsAccepted()
    {
        // Passes as long as UpdateExternalSearch returns without throwing while no popup exists
        // yet.
        HeadlessSession.Run(() => new KeyboardElf().UpdateExternalSearch("rb"));
    }

    /// <summary>After the host window is released, the next search shows its rows in the new popup.</summary>
    [Fact]
    public void ResultsShowAgainAfterTheHostWindowIsReleased()
    {
        HeadlessSession.Run(() =>
        {
            ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            var searchBox = new TextBox();
            var owner = new Window { Content = searchBox };
            owner.Show();
            // UseOwnedWindow puts the results in a detached window, which
            // GetVisibleDetachedModelessWindows can then find below.
            var elf = new KeyboardElf { UseOwnedWindow = true };
            elf.SetDataProvider(new OneItemProvider());

            elf.Show(searchBox, "rb");
            // RunJobs drains the dispatcher queue so the search result reaches the popup before
            // the test hides it.
            Dispatcher.UIThread.RunJobs();
            elf.Hide();
            // After this release, the next Show must build a fresh host window, and the check
            // below is that this window still fills with rows.
            elf.ReleaseHostWindow();
            elf.Show(searchBox, "rb");
            Dispatcher.UIThread.RunJobs();

            // Single also proves that the released window is no longer among the visible detached
            // windows.
            var window = GalvaRiaWindow.GetVisibleDetachedModelessWindows().Single();
            // A row's TextBlock may hold its text in Inlines rather than Text, so both are read.
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(),
                block => (block.Inlines?.Text ?? block.Text)?.Contains("螺纹钢") == true);
            elf.Hide();
            owner.Close();
        });
    }
}
