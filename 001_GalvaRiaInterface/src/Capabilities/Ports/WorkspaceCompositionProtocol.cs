using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Typed C# client view of the
/// <c>workspace-composition.v1</c> JSON protocol.
/// </summary>
/// <param name="Schema">Protocol schema identifier.</param>
/// <param name="DocumentId">Stable composition id.</param>
/// <param name="Revision">Composition revision.</param>
/// <param name="PageName">Workspace page name.</param>
/// <param name="Root">Composition tree root.</param>
/// <param name="TemplateName">Optional template name.</param>
/// <param name="WorkspacePageId">Optional workspace identity for the same page.</param>
/// <param name="ExpectedBaseHash">Optional optimistic-concurrency hash.</param>
/// <param name="ResponsiveLayout">Optional responsive layout preset.</param>
public sealed record WorkspaceCompositionDocument(
    string Schema,
    string DocumentId,
    long Revision,
    string PageName,
    WorkspaceCompositionNode Root,
    string? TemplateName = null,
    Guid? WorkspacePageId = null,
    string? ExpectedBaseHash = null,
    string? ResponsiveLayout = null);

/// <summary>
/// Node in the workspace/panel composition tree.
/// Raw HTML is absent: HTML content is represented by
/// panel identity, content hash, and revision.
/// </summary>
public sealed record WorkspaceCompositionNode
{
    /// <summary>
    /// Defaults to an empty string, so an unset kind is never null.
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    public string? Direction { get; init; }

    public double? Ratio { get; init; }

    public WorkspaceCompositionNode? First { get; init; }

    public WorkspaceCompositionNode? Second { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two nodes whose children are equal but
    /// held in separate list instances are not equal; compare trees element by element when content
    /// matters.
    /// </summary>
    public IReadOnlyList<WorkspaceCompositionNode>? Children { get; init; }

    public string? PanelId { get; init; }

    public string? Title { get; init; }

    public string? ComponentKey { get; init; }

    public string? ComponentConfigJson { get; init; }

    public string? HtmlContentHash { get; init; }

    /// <summary>
    /// Not nullable, so a node that never sets it reads as revision 0, which cannot be told apart
    /// from an explicit revision 0.
    /// </summary>
    public long ContentRevision { get; init; }

    public string? WebComponentKey { get; init; }

    public string? WebComponentPropsJson { get; init; }

    public string? LinkageGroup { get; init; }

    public string? AutomationBindingId { get; init; }

    /// <summary>
    /// Both flags default to false when left unset.
    /// </summary>
    public bool CanRegenerate { get; init; }

    public bool ResetContent { get; init; }

    public int? ResponsiveOrder { get; init; }

    public double? MinimumHeight { get; init; }
}

/// <summary>
/// HTML update request for a bound panel, identified by its automation
/// binding id and token, with the expected content revision.
/// </summary>
public sealed record WorkspaceCompositionHtmlPublishRequest(
    string AutomationBindingId,
    string BindingToken,
    long ExpectedContentRevision,
    string ContentHash,
    string Html);
