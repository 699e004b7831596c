/*
 * Tracks an ordered tab strip and its selected tab, starting with one dashboard tab. Opening a
 * document replaces the dashboard or reuses the file's tab, closing the last tab recreates a
 * dashboard so the list never empties, and Step wraps around both ends.
 */
namespace GalvaRia.Product.Pages.Workbench;

/// <summary>工作台文档列表一行——布局状态另存。</summary>
public sealed record AiWorkbenchFile(string Id, string Title, DateTime SavedAt);

/// <summary>一个标签。仪表盘没有文档外壳。</summary>
public sealed record AiWorkbenchPageTab(string Id, string Title, bool Dashboard);

/// <summary>文档内页签。语言、菜单、列宽等都不属于本模型。空间仍然保持非空——仪表盘是所有文件消失后的着陆页。</summary>
public sealed class AiWorkbenchTabsModel
{
    public const string DashboardTitle = "新工作台";
    private readonly List<AiWorkbenchPageTab> _tabs = new();
    /// <summary>
    /// Pre-incremented, so generated dashboard ids start at dashboard-2.
    /// </summary>
    private int _sequence = 1;

    public AiWorkbenchTabsModel()
    {
        _tabs.Add(new AiWorkbenchPageTab("dashboard-1", DashboardTitle, true));
        SelectedId = "dashboard-1";
    }

    public IReadOnlyList<AiWorkbenchPageTab> Tabs => _tabs;
    public string SelectedId { get; private set; }

    public bool Choose(string id)
    {
        if (_tabs.All(t => t.Id != id))
        {
            return false;
        }
        SelectedId = id;
        return true;
    }

    public void Add()
    {
        // An existing dashboard is selected instead of adding a second one.
        var dashboard = _tabs.FirstOrDefault(t => t.Dashboard);
        if (dashboard == null)
        {
            dashboard = new AiWorkbenchPageTab($"dashboard-{++_sequence}", DashboardTitle, true);
            _tabs.Add(dashboard);
        }
        SelectedId = dashboard.Id;
    }

    public void Close(string id)
    {
        var index = _tabs.FindIndex(t => t.Id == id);
        if (index < 0)
        {
            return;
        }
        _tabs.RemoveAt(index);
        if (_tabs.Count == 0)
        {
            _tabs.Add(new AiWorkbenchPageTab($"dashboard-{++_sequence}", DashboardTitle, true));
        }
        if (SelectedId == id)
        {
            // Selection moves one tab left, or to the first tab when index 0 closed; closing the
            // selected tab at index 2 selects the tab now at index 1.
            SelectedId = _tabs[Math.Max(0, index - 1)].Id;
        }
    }

    public void OpenDocument(AiWorkbenchFile file)
    {
        // Tab ids equal file ids, so reopening a file selects its existing tab; either way the
        // first dashboard tab, if any, is replaced or removed.
        var tab = _tabs.FirstOrDefault(t => t.Id == file.Id);
        var dashboard = _tabs.FindIndex(t => t.Dashboard);
        if (tab == null)
        {
            tab = new AiWorkbenchPageTab(file.Id, file.Title, false);
            if (dashboard >= 0)
            {
                _tabs[dashboard] = tab;
            }
            else
            {
                _tabs.Add(tab);
            }
        }
        else if (dashboard >= 0)
        {
            _tabs.RemoveAt(dashboard);
        }
        SelectedId = tab.Id;
    }

    public void Rename(string id, string title)
    {
        var index = _tabs.FindIndex(t => t.Id == id);
        if (index >= 0)
        {
            _tabs[index] = _tabs[index] with { Title = title };
        }
    }

    public string Step(int delta)
    {
        var index = _tabs.FindIndex(t => t.Id == SelectedId);
        // The second modulo keeps negative deltas in range: with 3 tabs, index 0 and delta -1 give
        // ((-1 % 3) + 3) % 3 = 2.
        return _tabs[((index + delta) % _tabs.Count + _tabs.Count) % _tabs.Count].Id;
    }
}
