/*
 * Saves a section order for a throwaway account, loads it back, then overwrites the stored list
 * and checks that loading falls back to the default order.
 */
using System.Text.RegularExpressions;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Product.Pages;
using Xunit;

namespace GalvaRia.Tests.Product;

[Collection(nameof(CurrentUser))]
public class HushenjingSectionOrderStoreTests
{
    [Fact]
    public void LoadKeepsTheStoredOrderOfKnownTitlesAndAppendsTheMissingDefaults()
    {
        var defaults = HushenjingNavModel.Sections.Select(section => section.Title).ToArray();
        var before = CurrentUser.Account;
        // A fresh account gets its own user folder; the finally block restores the previous
        // account and deletes that folder.
        var account = "tests-" + Guid.NewGuid().ToString("N");
        CurrentUser.Account = account;
        try
        {
            // Unknown and repeated titles are dropped; the rest follow in their default order.
            HushenjingSectionOrderStore.Save([defaults[2], "不存在的页签", defaults[0], defaults[2]]);
            // With default titles d0, d1, d2, d3 and so on, saving [d2, unknown, d0, d2] loads as
            // [d2, d0, d1, d3, ...].
            Assert.Equal([defaults[2], defaults[0], .. defaults.Where((_, i) => i is not 0 and not 2)],
                HushenjingSectionOrderStore.Load());

            var path = AppPaths.GetHushenjingSectionOrderPath(account);
            // Every bracketed list in the file is replaced with null, so no stored order remains.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"\[[^\]]*\]", "null"));
            Assert.Equal(defaults, HushenjingSectionOrderStore.Load());
        }
        finally
        {
            CurrentUser.Account = before;
            Directory.Delete(AppPaths.GetUserRootDir(account), recursive: true);
        }
    }
}
