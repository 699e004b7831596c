/*
 * Checks that resetting a DIY page keeps a template's ungrouped layout when the template asks for
 * it. The test installs the desktop service container in the ServiceLocator. It builds a page
 * whose layout and template files live in a fresh temp folder and binds the template to the
 * selected tab through private methods called by reflection. After ResetToDefaultLayout, every
 * container in the layout must have a blank group name.
 */
using System.Reflection;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.Workspace.DiyPage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Workspace;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class DiyPageResetTests
{
    /// <summary>Resetting a page bound to a template that keeps its ungrouped panels gives the layout the template first gave.</summary>
    [Fact]
    public void ResetKeepsTheUngroupedPanelsOfATemplateThatAsksForThem()
    {
        // A new GUID folder per run keeps saved layouts away from real config and other runs. The
        // folder may never be created, hence the existence check on cleanup.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        HeadlessSession.Run(() =>
        {
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            try
            {
                // The root is a plain container with no group name, and
                // preserveUngroupedContainers is the setting under test.
                var template = new DiyPageTemplateDefinition("Plain", DiyPageTemplateSource.System, DiyLayoutNode.CreateContainer(), preserveUngroupedContainers: true);
                // The rename, save and delete-confirmation callbacks return null results
                // immediately, so nothing waits on a dialog.
                var page = new DiyPage(new DiyPageOptions(), new WorkspaceConfiguration
                {
                    GetLayoutPath = key => Path.Combine(folder, key + ".json"),
                    GetTemplatePath = () => Path.Combine(folder, "templates.json"),
                    SystemTemplates = [template],
                    RenameAsync = (_, _, _) => Task.FromResult<string?>(null),
                    SaveTemplateAsync = (_, _, _) => Task.FromResult<string?>(null),
                    ConfirmDeleteTemplateAsync = _ => Task.FromResult<bool?>(null)
                });
                // The selected tab object must be fetched first, because ApplyTemplateToTab takes
                // it as its first argument.
                var tab = typeof(DiyPage).GetMethod("GetSelectedTabData", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, null);
                typeof(DiyPage).GetMethod("ApplyTemplateToTab", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, [tab, template]);

                page.ResetToDefaultLayout();

                Assert.True(page.MatchesCurrentLayout(root => root.EnumerateContainers().All(node => string.IsNullOrWhiteSpace(node.GroupName))));
            }
            finally
            {
                // An empty provider replaces the app container before the using declaration
                // disposes it.
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        });
    }
}
