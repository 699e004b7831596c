/*
 * Saves and loads a page's tab layouts as one JSON file per storage key. The service gets the path
 * from the configuration, and when PersistWorkspacePageIds is off it clears WorkspacePageId both
 * before writing and after reading. The codec turns PersistenceTab records into LayoutFileDto,
 * TabDto and NodeDto and back, recursing through the split tree. Decoding drops tabs without a
 * root, rebuilds a split that lacks a child as a container, and turns node-level widget settings
 * into a tab. Load and Delete only log their failures, while TrySave also returns the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 页签布局的读写：一个存储键对应 <see cref="WorkspaceConfiguration.GetLayoutPath"/> 给出的一个 JSON 文件。
/// </summary>
internal sealed class DiyLayoutPersistenceService
{
    private readonly string _storageKey;
    private readonly WorkspaceConfiguration _configuration;

    public DiyLayoutPersistenceService(string storageKey, WorkspaceConfiguration configuration)
    {
        _storageKey = storageKey;
        _configuration = configuration;
    }

    /// <summary>
    /// 一个持久化页签。Kind 缺省为 Workspace，模板库只保存这一类。
    /// </summary>
    internal sealed record PersistenceTab(
        string Name,
        DiyLayoutNode Root,
        DiyPageTabKind Kind = DiyPageTabKind.Workspace,
        string? BoundTemplateName = null,
        DiyPageTemplateSource? BoundTemplateSource = null,
        string? ThumbnailDataBase64 = null,
        Guid? WorkspacePageId = null,
        string? FixedTabKey = null,
        bool WorkbenchInitializationConsumed = false);

    /// <summary>
    /// ActiveTabIndex is carried as given and is not checked against Tabs here; the shared Empty
    /// instance has no tabs and index 0.
    /// </summary>
    internal sealed record PersistenceState(IReadOnlyList<PersistenceTab> Tabs, int ActiveTabIndex)
    {
        public static PersistenceState Empty { get; } = new(Array.Empty<PersistenceTab>(), 0);
    }

    /// <summary>
    /// Evaluated on every access, so each Load, TrySave and Delete asks the configuration for the
    /// path afresh.
    /// </summary>
    private string LayoutPath => _configuration.GetLayoutPath(_storageKey);

    /// <summary>
    /// A missing, empty or unreadable file gives an empty state, so the page falls back to its default layout.
    /// </summary>
    public PersistenceState Load()
    {
        try
        {
            var path = LayoutPath;
            // A missing file gives the empty state without being logged.
            if (!File.Exists(path))
            {
                return PersistenceState.Empty;
            }

            // Whitespace-only text decodes to the empty state; malformed JSON throws and ends up
            // in the catch below.
            var state = DiyLayoutPersistenceCodec.Decode(File.ReadAllText(path));
            // With page ids not persisted, any ids already in the file are cleared, so the loaded
            // state matches what TrySave would have written.
            return _configuration.PersistWorkspacePageIds
                ? state
                : state with { Tabs = state.Tabs.Select(tab => tab with { WorkspacePageId = null }).ToArray() };
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[DiyLayoutPersistence] Load failed, storageKey={_storageKey}: {exception.Message}");
            return PersistenceState.Empty;
        }
    }

    public bool TrySave(IReadOnlyList<PersistenceTab> tabs, int activeTabIndex, out string failure)
    {
        try
        {
            // The same clearing as in Load, done before encoding so that no page id is written.
            var saved = _configuration.PersistWorkspacePageIds
                ? tabs
                : tabs.Select(tab => tab with { WorkspacePageId = null }).ToArray();
            // activeTabIndex is written as given, without clamping.
            JsonHelper.SaveJsonFileAllType(
                DiyLayoutPersistenceCodec.ToDto(saved, activeTabIndex),
                LayoutPath,
                DiyLayoutPersistenceCodec.JsonOptions);
            failure = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[DiyLayoutPersistence] Save failed, storageKey={_storageKey}: {exception.Message}");
            // The log line and the returned failure carry the same exception message.
            failure = "保存布局失败：" + exception.Message;
            return false;
        }
    }

    public void Delete()
    {
        try
        {
            var path = LayoutPath;
            if (File.Exists(path))
            {
                // Once the file is gone, the next Load returns the empty state.
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[DiyLayoutPersistence] Delete failed, storageKey={_storageKey}: {exception.Message}");
        }
    }
}

/// <summary>
/// 布局文件与 <see cref="DiyLayoutNode"/> 树之间的转换；面板页签（<see cref="DiyPanelTabEntry"/>）按原样序列化。
/// </summary>
internal static class DiyLayoutPersistenceCodec
{
    /// <summary>
    /// Case-insensitive matching lets files with differently cased property names still load;
    /// indentation only affects how the file reads.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// WorkbenchInitializationConsumed is stored under the JSON name WorkbenchInitialized, and
    /// activeTabIndex is 0 when not passed.
    /// </summary>
    public static LayoutFileDto ToDto(IEnumerable<DiyLayoutPersistenceService.PersistenceTab> tabs, int activeTabIndex = 0)
    {
        return new LayoutFileDto
        {
            Tabs = tabs.Select(tab => new TabDto
            {
                Name = tab.Name,
                Kind = tab.Kind,
                BoundTemplateName = tab.BoundTemplateName,
                BoundTemplateSource = tab.BoundTemplateSource,
                ThumbnailDataBase64 = tab.ThumbnailDataBase64,
                WorkspacePageId = tab.WorkspacePageId,
                FixedTabKey = tab.FixedTabKey,
                WorkbenchInitialized = tab.WorkbenchInitializationConsumed,
                Root = ToDto(tab.Root)
            }).ToList(),
            ActiveTabIndex = activeTabIndex
        };
    }

    public static DiyLayoutPersistenceService.PersistenceState Decode(string json)
    {
        // Deserialize returns null for the JSON literal null, which the check below turns into the
        // empty state, as it does for a missing Tabs array.
        var file = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<LayoutFileDto>(json, JsonOptions);
        if (file?.Tabs is null)
        {
            return DiyLayoutPersistenceService.PersistenceState.Empty;
        }

        // Tabs without a root are dropped; the stored active index stays as written and callers clamp it.
        var tabs = file.Tabs
            .Where(tab => tab?.Root is not null)
            .Select(tab => new DiyLayoutPersistenceService.PersistenceTab(
                tab.Name ?? string.Empty,
                FromDto(tab.Root),
                tab.Kind,
                tab.BoundTemplateName,
                tab.BoundTemplateSource,
                tab.ThumbnailDataBase64,
                tab.WorkspacePageId,
                tab.FixedTabKey,
                tab.WorkbenchInitialized))
            .ToArray();
        // Example: a file with three tabs, the second without Root, and ActiveTabIndex 2 gives two
        // tabs with index 2, one past the end.
        return new DiyLayoutPersistenceService.PersistenceState(tabs, file.ActiveTabIndex);
    }

    /// <summary>
    /// Only the tabs are returned; the stored active index is discarded.
    /// </summary>
    public static IReadOnlyList<DiyLayoutPersistenceService.PersistenceTab> DecodeTabs(string json) => Decode(json).Tabs;

    /// <summary>
    /// Tabs are written only for containers and are null on splits, whose children recurse into
    /// First and Second; WidgetKey, Title and the group fields are still written for every node.
    /// </summary>
    private static NodeDto ToDto(DiyLayoutNode node)
    {
        return new NodeDto
        {
            Type = node.Type,
            PanelId = node.PanelId,
            Direction = node.Direction,
            SplitRatio = node.SplitRatio,
            WidgetKey = node.WidgetKey,
            Title = node.Title,
            ActiveTabIndex = node.ActiveTabIndex,
            Tabs = node.Type == DiyLayoutNode.NodeType.Container ? node.Tabs.ToList() : null,
            GroupName = node.GroupName,
            GroupType = node.GroupType,
            IsLinkSecurity = node.IsLinkSecurity,
            IsLinkTime = node.IsLinkTime,
            First = node.FirstChild is null ? null : ToDto(node.FirstChild),
            Second = node.SecondChild is null ? null : ToDto(node.SecondChild)
        };
    }

    private static DiyLayoutNode FromDto(NodeDto dto)
    {
        DiyLayoutNode node;
        // A split missing either child is read as a container, as the clone helper does.
        if (dto.Type == DiyLayoutNode.NodeType.Split && dto.First is not null && dto.Second is not null)
        {
            // Both children are decoded depth-first and then joined with the stored ratio.
            node = DiyLayoutNode.CreateSplitFromChildren(dto.Direction, FromDto(dto.First), FromDto(dto.Second), dto.SplitRatio);
        }
        else
        {
            // A new container; its PanelId is replaced below when the file has one.
            node = DiyLayoutNode.CreateContainer();
            if (dto.Tabs is { Count: > 0 })
            {
                // Null entries in the stored tabs array are skipped.
                node.Tabs.AddRange(dto.Tabs.Where(tab => tab is not null));
            }
            else
            {
                // Layouts saved before panels had tabs keep the widget and group settings on the node itself.
                if (!string.IsNullOrEmpty(dto.WidgetKey))
                {
                    // Title falls back to empty text; a blank WidgetKey adds no tab and leaves the
                    // container empty.
                    node.Tabs.Add(new DiyPanelTabEntry(dto.WidgetKey, dto.Title ?? string.Empty));
                }

                // Group fields missing from the file arrive with the NodeDto defaults: an empty
                // name, IsLinkSecurity true and IsLinkTime false.
                node.ApplyGroupSettingsToAllTabs(dto.GroupName ?? string.Empty, dto.GroupType, dto.IsLinkSecurity, dto.IsLinkTime);
            }

            // Keeps the index within the tabs that were read; a stored 5 with 2 tabs gives 1, and
            // with 0 tabs gives 0, because Math.Max stops the upper bound from falling below the
            // lower.
            node.ActiveTabIndex = Math.Clamp(dto.ActiveTabIndex, 0, Math.Max(0, node.Tabs.Count - 1));
        }

        // Guid.Empty means the file had no id, so the node keeps the PanelId it was created with.
        if (dto.PanelId != Guid.Empty)
        {
            node.PanelId = dto.PanelId;
        }

        return node;
    }
}

/// <summary>JSON 持久化用 DTO。</summary>
internal class LayoutFileDto
{
    /// <summary>
    /// The empty list applies only when the property is absent; an explicit null still reaches
    /// Decode as null.
    /// </summary>
    public List<TabDto> Tabs { get; set; } = new();
    public int ActiveTabIndex { get; set; }
}

internal class TabDto
{
    public string Name { get; set; }
    public DiyPageTabKind Kind { get; set; }
    public string BoundTemplateName { get; set; }
    public DiyPageTemplateSource? BoundTemplateSource { get; set; }

    /// <summary>
    /// The three properties below are left out of the file when null; the other null strings are
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ThumbnailDataBase64 { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? WorkspacePageId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FixedTabKey { get; set; }

    public bool WorkbenchInitialized { get; set; }

    /// <summary>
    /// A tab whose Root is null or missing is dropped by Decode.
    /// </summary>
    public NodeDto Root { get; set; }
}

internal class NodeDto
{
    public DiyLayoutNode.NodeType Type { get; set; }
    public Guid PanelId { get; set; }
    public DiyLayoutNode.SplitDirection Direction { get; set; }
    /// <summary>
    /// These initializers are the values a file that omits the properties gets: SplitRatio 0.5 and
    /// IsLinkSecurity true.
    /// </summary>
    public double SplitRatio { get; set; } = 0.5;
    public string WidgetKey { get; set; }
    public string Title { get; set; }
    public int ActiveTabIndex { get; set; }
    /// <summary>
    /// Null on split nodes; when it is null or empty on a container, FromDto builds the tab from
    /// WidgetKey and Title instead.
    /// </summary>
    public List<DiyPanelTabEntry> Tabs { get; set; }
    public string GroupName { get; set; }
    public WidgetGroupType GroupType { get; set; }
    public bool IsLinkSecurity { get; set; } = true;
    public bool IsLinkTime { get; set; }
    /// <summary>
    /// Read back only when Type is Split and both First and Second are present.
    /// </summary>
    public NodeDto First { get; set; }
    public NodeDto Second { get; set; }
}
