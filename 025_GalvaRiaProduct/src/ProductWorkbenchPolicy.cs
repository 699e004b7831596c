/*
 * Builds the workbench policy: a single layout-host tab that is also the default tab, a template
 * name, and a 30-second content release delay.
 */
using GalvaRia.Workspace.DiyPage;
namespace GalvaRia.Product;

internal static class ProductWorkbenchPolicy
{
    internal const string WorkbenchKey = "portal-workbench";
    internal const string WorkbenchTitle = "个人工作台";
    internal const int MaxWorkbenchComponents = 5;
    internal const string WorkbenchTemplateName = "普通交易";

    internal static WorkspaceWorkbenchPolicy Create()
    {
        var tabs = new List<WorkspaceFixedTabDefinition> { new(WorkbenchKey, WorkbenchTitle, WorkspaceFixedTabKind.LayoutHost) };
        return new WorkspaceWorkbenchPolicy
        {
            Tabs = tabs,
            DefaultTabKey = WorkbenchKey, WorkbenchTemplateName = WorkbenchTemplateName,
            SelectExistingPage = static pages => pages.Count > 0 ? pages[0].WorkspacePageId : null,
            ContentReleaseDelay = TimeSpan.FromSeconds(30),
        };
    }
}
