/*
 * Defines the JSON shapes for saved DIY pages: a file holds page tabs, each page holds a tree of
 * NodeDto joined through First and Second, and a node lists its widget tabs as TabEntryDto.
 * Initialised values act as defaults when System.Text.Json finds a property missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Product.DiyPage;

/// <summary>JSON 持久化用 DTO。</summary>
internal class LayoutFileDto
{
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
    /// Null thumbnails are left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ThumbnailDataBase64 { get; set; }

    public NodeDto Root { get; set; }
}

internal class NodeDto
{
    public DiyLayoutNode.NodeType Type { get; set; }
    public Guid PanelId { get; set; }
    public DiyLayoutNode.SplitDirection Direction { get; set; }
    /// <summary>
    /// Missing ratios read back as an even split.
    /// </summary>
    public double SplitRatio { get; set; } = 0.5;
    public string WidgetKey { get; set; }
    public string Title { get; set; }
    public int ActiveTabIndex { get; set; }
    public List<TabEntryDto> Tabs { get; set; }
    public string GroupName { get; set; }
    public GalvaRia.Interface.DiyPage.WidgetGroupType GroupType { get; set; }
    /// <summary>
    /// Missing flags read back with security linking on and time linking off.
    /// </summary>
    public bool IsLinkSecurity { get; set; } = true;
    public bool IsLinkTime { get; set; }
    public NodeDto First { get; set; }
    public NodeDto Second { get; set; }
}

internal class TabEntryDto
{
    public string WidgetKey { get; set; }
    public string Title { get; set; }
    public string GroupName { get; set; }
    public GalvaRia.Interface.DiyPage.WidgetGroupType GroupType { get; set; }
    public bool IsLinkSecurity { get; set; } = true;
    public bool IsLinkTime { get; set; }
    /// <summary>
    /// Tabs from files without these flags read back as closable and movable.
    /// </summary>
    public bool CanClose { get; set; } = true;
    public bool CanMove { get; set; } = true;
    public DiyPanelTabHeaderPresentation HeaderPresentation { get; set; }
    public string WidgetConfigJson { get; set; }
}
