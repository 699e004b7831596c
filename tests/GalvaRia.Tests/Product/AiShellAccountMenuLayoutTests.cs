/*
 * Opens the shell window's account menu headlessly and checks that every menu row has height and
 * lies horizontally within the menu's bounds.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Product.Shell;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class AiShellAccountMenuLayoutTests
{
    [Fact]
    public void AccountMenuRowsLieInsideTheMenu()
    {
        HeadlessSession.Run(() =>
        {
            var shell = new AiShellWindow(new Border());
            shell.Show();
            Dispatcher.UIThread.RunJobs();
            shell.OpenAccountMenuForDiagnostics(null);
            Dispatcher.UIThread.RunJobs();
            // The menu is read from the private _accountMenu field, so renaming that field breaks
            // this test.
            var menu = (ContextMenu)typeof(AiShellWindow)
                .GetField("_accountMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(shell)!;

            var rows = menu.GetVisualDescendants().OfType<MenuItem>().ToArray();
            Assert.NotEmpty(rows);
            foreach (var row in rows)
            {
                // TranslatePoint maps the row's top-left corner into the menu's coordinates.
                var left = row.TranslatePoint(default, menu)!.Value.X;
                Assert.True(row.Bounds.Height > 0);
                Assert.InRange(left, 0, menu.Bounds.Width);
                // The right edge must be at least 1, so a zero-width row at the left edge fails.
                Assert.InRange(left + row.Bounds.Width, 1, menu.Bounds.Width);
            }
            shell.Close();
        });
    }
}
