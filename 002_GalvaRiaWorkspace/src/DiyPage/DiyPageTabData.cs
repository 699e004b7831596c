/*
 * Holds the live state of a DIY page and the records persisted for its panels. DiyPageTabData ties
 * a page's name, kind, current layout root, render grid and layout surface together, and derives
 * flags from its kind, fixed-tab key and bound template. DiyPageTabMenuContext carries a context
 * menu with page details and forwards Select, Rename, Close and SaveAsTemplate to the delegates it
 * was built with. DiyPanelTabEntry describes one panel tab: its members without JsonIgnore form
 * the serialized record, and the JsonIgnore members hold runtime-only display state.
 */
using Avalonia.Controls;
using System.Text.Json.Serialization;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 页签的实时结构和渲染区。<see cref="Root"/> 是页签当前拓扑；<see cref="RenderArea"/> 承载该拓扑的可视化树。
/// </summary>
internal sealed class DiyPageTabData(string name, DiyPageTabKind kind, DiyLayoutNode root, Grid renderArea, DiyLayoutSurface layoutSurface, Guid? workspacePageId = null)
{
    /// <summary>
    /// Keeps an id supplied by the caller; otherwise a new Guid is generated once, at construction,
    /// and never changes afterwards.
    /// </summary>
    public Guid WorkspacePageId { get; } = workspacePageId ?? Guid.NewGuid();
    public string Name { get; set; } = name;
    public DiyPageTabKind Kind { get; set; } = kind;
    public DiyLayoutNode Root { get; set; } = root;
    public Grid RenderArea { get; } = renderArea;
    public DiyLayoutSurface LayoutSurface { get; set; } = layoutSurface;
    public string? FixedTabKey { get; set; }
    public bool IsTopologyInitialized { get; set; }
    public string? BoundTemplateName { get; set; }
    public DiyPageTemplateSource? BoundTemplateSource { get; set; }
    public bool IsTemplateSelector => Kind == DiyPageTabKind.TemplateSelector;
    public bool IsContentHostTab => Kind == DiyPageTabKind.ContentHost;
    /// <summary>
    /// Both null and empty keys mean the tab is not fixed; unlike IsBoundToUserTemplate, a
    /// whitespace-only key still counts.
    /// </summary>
    public bool IsFixedTab => !string.IsNullOrEmpty(FixedTabKey);
    public bool WorkbenchInitializationConsumed { get; set; }
    /// <summary>
    /// All three must hold: a workspace tab, a User template source and a non-blank name. A
    /// whitespace-only name does not count as bound.
    /// </summary>
    public bool IsBoundToUserTemplate => Kind == DiyPageTabKind.Workspace
        && BoundTemplateSource == DiyPageTemplateSource.User
        && !string.IsNullOrWhiteSpace(BoundTemplateName);
    /// <summary>
    /// Derived from a fresh Guid per instance, so each DiyPageTabData gets its own value even if
    /// two share a WorkspacePageId; the value is fixed for the object's lifetime.
    /// </summary>
    public int LayoutScopeHashCode { get; } = LinkageIdentityHelper.ToDeterministicInt(Guid.NewGuid());
}

/// <summary>页签标题右键菜单的派发目标，避免菜单执行器反向依赖页签视图。</summary>
public sealed class DiyPageTabMenuContext
{
    private readonly Action _select;
    private readonly Action _rename;
    private readonly Action _close;
    private readonly Action _saveAsTemplate;

    /// <summary>
    /// Internal, so only this assembly builds contexts. Each of the four delegates is stored and
    /// invoked every time its matching public method is called.
    /// </summary>
    internal DiyPageTabMenuContext(
        FxContextMenu menu,
        string pageName,
        DiyLayoutNode root,
        bool isTemplateSelector,
        Action select,
        Action rename,
        Action close,
        Action saveAsTemplate)
    {
        Menu = menu;
        PageName = pageName;
        Root = root;
        IsTemplateSelector = isTemplateSelector;
        _select = select;
        _rename = rename;
        _close = close;
        _saveAsTemplate = saveAsTemplate;
    }

    public FxContextMenu Menu { get; }
    public string PageName { get; }
    public DiyLayoutNode Root { get; }
    public bool IsTemplateSelector { get; }

    public void Select() => _select();
    public void Rename() => _rename();
    public void Close() => _close();
    public void SaveAsTemplate() => _saveAsTemplate();
}

/// <summary>
/// 单个页签内面板位的持久化数据。
/// </summary>
public sealed class DiyPanelTabEntry
{
    public DiyPanelContentKind ContentKind { get; set; }
    public string WidgetKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    [JsonIgnore]
    internal bool DisplayRuntimeTitle { get; set; }
    [JsonIgnore]
    public string RuntimeTitle { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public GalvaRia.Interface.DiyPage.WidgetGroupType GroupType { get; set; }
    /// <summary>
    /// A new entry defaults to linking security, being closable and being movable; time linking is
    /// off.
    /// </summary>
    public bool IsLinkSecurity { get; set; } = true;
    public bool IsLinkTime { get; set; }
    public bool CanClose { get; set; } = true;
    public bool CanMove { get; set; } = true;
    public DiyPanelTabHeaderPresentation HeaderPresentation { get; set; }
    /// <summary>
    /// WidgetConfigJson and HtmlContentHash have no initializer, so they stay null unless they are
    /// assigned or deserialized.
    /// </summary>
    public string WidgetConfigJson { get; set; }
    public string HtmlContentHash { get; set; }
    public long ContentRevision { get; set; }
    public string? ContentUpdatedAt { get; set; }
    public string? WebComponentKey { get; set; }
    public string? WebComponentPropsJson { get; set; }
    public string? AutomationBindingId { get; set; }
    public string? AutomationBindingToken { get; set; }
    public bool CanRegenerate { get; set; }
    /// <summary>Runtime identity of this entry, used as the key when its content is attached.</summary>
    [JsonIgnore]
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// The badge fields are runtime display state. They are excluded from JSON, and
    /// DiyLayoutCloneHelper does not copy them.
    /// </summary>
    [JsonIgnore]
    public string BadgeText { get; set; } = string.Empty;
    [JsonIgnore]
    public string BadgeBrushKey { get; set; } = string.Empty;

    /// <summary>
    /// With two public constructors and none marked as the JSON constructor, System.Text.Json uses
    /// this parameterless one.
    /// </summary>
    public DiyPanelTabEntry()
    {
    }

    /// <summary>
    /// Sets only the widget key and title; every other member keeps its default.
    /// </summary>
    public DiyPanelTabEntry(string widgetKey, string title)
    {
        WidgetKey = widgetKey;
        Title = title;
    }
}
