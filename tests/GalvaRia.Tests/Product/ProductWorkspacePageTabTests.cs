/*
 * Drives a workspace's page tabs for a throwaway signed-in account inside a headless session: it
 * creates two blank pages, activates and closes one, and checks what remains.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.Selection;
using GalvaRia.Product;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Product;

// Tests that sign a user in through CurrentUser, or set the process-wide ServiceLocator, run apart.
[Collection(nameof(CurrentUser))]
public class ProductWorkspacePageTabTests
{
    [Fact]
    public void AWorkspacePageAddsSelectsAndClosesPageTabs()
    {
        // The page looks its search-controller factory up as both programs register it.
        ServiceLocator.SetServiceProvider(new ServiceCollection()
            .AddSingleton<IPanelSecuritySearchControllerFactory, PanelSecuritySearchControllerFactory>()
            .BuildServiceProvider());
        // The finally block restores the previous account and deletes the new account's folder.
        var before = CurrentUser.Account;
        var account = "tests-" + Guid.NewGuid().ToString("N");
        CurrentUser.Account = account;
        try
        {
            HeadlessSession.Run(() =>
            {
                // The workspace is disposed at the end of the session callback.
                using var page = ProductWorkspace.Create("tests-diy");
                Assert.True(page.TryCreateBlankWorkspacePage("页一", out var first, out _));
                Assert.True(page.TryCreateBlankWorkspacePage("页二", out var second, out _));
                Assert.Equal(["页一", "页二"], page.GetWorkspacePages().Select(p => p.Title));

                Assert.True(page.TryActivateWorkspacePage(first, out _));
                Assert.True(page.TryCloseWorkspacePage(first, out _));
                // Pages come back as (id, title) pairs, so the remaining page is compared as a
                // tuple.
                Assert.Equal([(second, "页二")], page.GetWorkspacePages());
                // A closed page's id can no longer be activated.
                Assert.False(page.TryActivateWorkspacePage(first, out _));
            });
        }
        finally
        {
            CurrentUser.Account = before;
            Directory.Delete(AppPaths.GetUserRootDir(account), recursive: true);
        }
    }
}

/// <summary>
/// Tests in this collection run with parallelization disabled, so they never run at the same time
/// as any other test.
/// </summary>
[CollectionDefinition(nameof(CurrentUser), DisableParallelization = true)]
public class CurrentUserCollection;
